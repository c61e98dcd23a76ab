/*
 * Exercises AnhangExporter.Core on temp folders and a throwaway HKCU key. It covers settings kept
 * in the registry, David mails built by DavidMail and read back, copying that picks free names,
 * zip unpacking during export and SMTP validation. It also covers the async file processor's
 * events, the XML export history, printing fallbacks, and the error handler's retries and
 * statistics. Each test makes its own GUID-named folders, so runs do not see each other's files.
 */
using AnhangExporter.Core;
using AnhangExporter.Core.Configuration;
using AnhangExporter.Core.ErrorHandling;
using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace AnhangExporter.Tests;

public class CoreTests
{
    /// <summary>
    /// Keeps every log event in memory so a test can compare the rendered messages in order.
    /// </summary>
    internal class ListSink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        public IEnumerable<string> Messages => Events.Select(e => e.RenderMessage());
    }

    [Fact]
    public void Settings_save_and_load_through_the_registry()
    {
        // Settings go through RegistryData.BaseKey, so the test points it at a fresh GUID subkey
        // under HKCU and restores the old key in finally.
        var old = RegistryData.BaseKey;
        RegistryData.BaseKey = Registry.CurrentUser.CreateSubKey($@"Software\AnhangExporter.Tests\{Guid.NewGuid():N}");
        try
        {
            // Nothing is saved under the new key yet, so Load reports failure.
            Assert.False(AnhangExporterSettings.Load().Success);
            var settings = new AnhangExporterSettings
            {
                MailEmpfänger = "büro@muster.example",
                ExportFileTypes = [".pdf", ".txt"],
                Pfade = [new CheckPfad("/srv/in", "/srv/out") { Print = true, Printer = "PDF", NetworkCredentials = new NetworkCredentialSettings { Username = "u", Password = "p", Domain = "d" } }],
            };
            Assert.True(AnhangExporterSettings.Save(settings).Success);
            Assert.True(AnhangExporterSettings.Exists());

            var (success, loaded, _) = AnhangExporterSettings.Load();
            Assert.True(success);
            Assert.Equal("büro@muster.example", loaded.MailEmpfänger);
            Assert.Equal([".pdf", ".txt"], loaded.ExportFileTypes);
            var pfad = Assert.Single(loaded.Pfade);
            Assert.Equal(("/srv/in", "/srv/out", true, "PDF"), (pfad.Import, pfad.Export, pfad.Print, pfad.Printer));
            Assert.Equal(@"d\u", pfad.NetworkCredentials!.FullUsername);
            Assert.True(pfad.NetworkCredentials.HasCredentials);
        }
        finally
        {
            RegistryData.BaseKey = old;
        }
    }

    [Fact]
    public async Task David_mail_names_and_types_stay_right_after_an_umlaut()
    {
        var dir = DavidMail.TempDir();
        // The first name holds an umlaut; the test expects it dropped (Bcher.pdf) while the later
        // attachments keep their names, types and stored files in order.
        DavidMail.Write(dir, "4711", ("Bücher.pdf", "eins"), ("weiter.pdf", "zwei"), ("notiz.txt", "drei"));

        var mail = new DavidEmailFile("4711", dir);
        // One mail loads in its constructor, the other later through GetFileAttachments; both must
        // give the same three attachments.
        var loaded = await new DavidEmailFile("4711", dir, load: false).GetFileAttachments(1, 10);
        foreach (var list in new[] { mail.Attachements, loaded })
        {
            var byIndex = list.OrderBy(a => a.AttachementIndex).ToList();
            Assert.Equal(["Bcher.pdf", "weiter.pdf", "notiz.txt"], byIndex.Select(a => a.OriginalName));
            Assert.Equal([".pdf", ".pdf", ".txt"], byIndex.Select(a => a.OriginalFileType));
            Assert.Equal(["4711.$01", "4711.$02", "4711.$03"], byIndex.Select(a => a.FileInfo.Name));
            Assert.Equal("zwei", System.Text.Encoding.UTF8.GetString(byIndex[1].Content));
        }
        // For an id with no index file, the first tuple element of GetFileAttachements is false.
        Assert.False(new DavidEmailFile("0815", dir, load: false).GetFileAttachements().Item1);
    }

    [Fact]
    public async Task Fax_parts_get_generated_names()
    {
        var dir = DavidMail.TempDir();
        // With only these two files present, one attachment comes back, named from the id as
        // FAX_99_1.tiff.
        File.WriteAllText(Path.Combine(dir, "99.$0tn"), "");
        File.WriteAllText(Path.Combine(dir, "99.001"), "seite");

        var fax = await new DavidEmailFile("99", dir, load: false).GetFileAttachments(1, 10);
        Assert.Equal("FAX_99_1.tiff", Assert.Single(fax).OriginalName);
    }

    [Fact]
    public void Copy_picks_a_free_name_and_CopyRecursive_filters_by_type()
    {
        var from = DavidMail.TempDir();
        var to = DavidMail.TempDir();
        File.WriteAllText(Path.Combine(from, "a.pdf"), "neu");
        File.WriteAllText(Path.Combine(to, "a.pdf"), "alt");

        // a.pdf already exists in the target, so Copy writes and returns a_1.pdf.
        Assert.Equal(Path.Combine(to, "a_1.pdf"), FileErweiterung.Copy(Path.Combine(from, "a.pdf"), Path.Combine(to, "a.pdf")));
        Assert.Equal("neu", File.ReadAllText(Path.Combine(to, "a_1.pdf")));

        Directory.CreateDirectory(Path.Combine(from, "sub"));
        File.WriteAllText(Path.Combine(from, "sub", "b.PDF"), "b");
        File.WriteAllText(Path.Combine(from, "c.txt"), "c");
        // Only .pdf files are copied, matched regardless of case (b.PDF), and the subfolder file
        // lands flat in the target; a.pdf becomes a_2.pdf because a.pdf and a_1.pdf are taken. The
        // returned map's values are the target paths.
        var copied = FileErweiterung.CopyRecursive(from, to, [".pdf"]);
        Assert.Equal(new[] { Path.Combine(to, "a_2.pdf"), Path.Combine(to, "b.PDF") }, copied.Values.OrderBy(x => x));
        Assert.False(File.Exists(Path.Combine(to, "c.txt")));

        var temp = FileErweiterung.CreateTempDir();
        Assert.True(Directory.Exists(temp) && Directory.GetFileSystemEntries(temp).Length == 0);
    }

    [Fact]
    public void Zip_attachment_is_unpacked_by_type_from_every_subfolder()
    {
        var source = DavidMail.TempDir();
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        foreach (var name in new[] { "a.pdf", "sub/b.pdf", "sub/c.txt" }) File.WriteAllText(Path.Combine(source, name), name);
        var zip = Path.Combine(DavidMail.TempDir(), "archiv.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(source, zip);
        var import = DavidMail.TempDir();
        // The index is written with an empty attachment first, then the real zip is copied over
        // .$01, so the mail lists it as Archiv.zip.
        DavidMail.Write(import, "6001", ("Archiv.zip", ""));
        File.Copy(zip, Path.Combine(import, "6001.$01"), true);
        var service = new ExportService(new LoggerConfiguration().CreateLogger());

        var export = DavidMail.TempDir();
        // With UnpackZip on and only .pdf allowed, exporting the zip attachment puts a.pdf and
        // sub/b.pdf flat into the export folder and leaves c.txt out.
        var settings = new AnhangExporterSettings { UnpackZip = true, ExportFileTypes = [".pdf"], XmlDir = DavidMail.TempDir() };
        Assert.True(service.Export(new DavidEmailFile("6001", import).Attachements.Single(), settings, new CheckPfad(import, export)).moveon);
        Assert.Equal(["a.pdf", "b.pdf"], Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(x => x));

        var target = DavidMail.TempDir();
        // UnpackZip also works on its own, returning success and the moved target paths.
        var (worked, moved, _) = service.UnpackZip(zip, target, [".pdf"]);
        Assert.True(worked);
        Assert.Equal(new[] { Path.Combine(target, "a.pdf"), Path.Combine(target, "b.pdf") }, moved.OrderBy(x => x));
    }

    [Fact]
    public void Configuration_accepts_a_smtp_host_name()
    {
        // Only results for SmtpServer are checked; failures on other members do not fail this
        // test.
        var configuration = new AnhangExporterConfiguration { Email = { SmtpServer = "smtp.muster.example" } };
        var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        ValidationExtensions.TryValidateObjectRecursively(configuration, new System.ComponentModel.DataAnnotations.ValidationContext(configuration), results);
        Assert.DoesNotContain(results, r => r.MemberNames.Contains("SmtpServer"));
    }

    [Fact]
    public async Task File_processor_reports_each_outcome_once_with_its_own_file()
    {
        var processor = new AnhangExporter.Core.Services.AsyncFileProcessor(NullLogger<AnhangExporter.Core.Services.AsyncFileProcessor>.Instance,
            new IntelligentErrorHandler(NullLogger<IntelligentErrorHandler>.Instance), new AnhangExporterConfiguration());
        int started = 0;
        var completed = new List<AnhangExporter.Core.Services.FileProcessingResult>();
        // The counter and the list are guarded because the events may be raised from concurrent
        // work.
        processor.ProcessingStarted += (_, _) => Interlocked.Increment(ref started);
        processor.ProcessingCompleted += (_, e) =>
        {
            lock (completed) completed.Add(e.Result);
            // The subscriber throws for b.pdf; the processor must still return both results.
            if (e.Result.SourcePath.EndsWith("b.pdf")) throw new InvalidOperationException("Abonnent");
        };
        var dir = DavidMail.TempDir();
        string a = Path.Combine(dir, "a.pdf"), b = Path.Combine(dir, "b.pdf"); // both missing, so both fail validation

        // Both files are missing and fail validation, yet the results keep the input order a, then
        // b.
        var results = (await processor.ProcessFilesAsync([a, b], new ProcessingPath())).ToList();
        Assert.Equal(2, started);
        Assert.All(completed, r => Assert.Equal(AnhangExporter.Core.Services.ProcessingStatus.Failed, r.Status));
        Assert.Equal([a, b], results.Select(r => r.SourcePath));
    }

    [Fact]
    public void Xml_history_round_trips_and_rules_the_duplicate_window()
    {
        var dir = DavidMail.TempDir();
        // GetLogName turns /srv/in into _srv_in, which names the history file.
        var xml = Path.Combine(dir, new CheckPfad("/srv/in", "/srv/out").GetLogName() + ".xml");
        Assert.Equal(Path.Combine(dir, "_srv_in.xml"), xml);
        File.WriteAllText(xml, "");
        // An empty file reads as an empty history.
        Assert.Empty(WrittenFile.ReadFromFile(xml));

        DavidMail.Write(dir, "1", ("a.pdf", "x"));
        var attachment = new DavidEmailFile("1", dir).Attachements.Single();
        // The second tuple element tells whether the attachment is already in the history.
        Assert.False(WrittenFile.HasBeenExported(attachment, xml, 14).Item2);
        Assert.True(XMLWriter.ListAppend(WrittenFile.FromDavidAttachement(attachment, "/srv/out/1.pdf"), xml).success);
        // A second entry with an old export time is appended; entries come back in append order
        // with their stored file names.
        XMLWriter.ListAppend(new WrittenFile("2", "f", "t", new DateTime(2020, 1, 1), ".pdf", "2.$01"), xml);

        var read = WrittenFile.ReadFromFile(xml);
        Assert.Equal(["1.$01", "2.$01"], read.Select(w => w.FileName));
        Assert.Equal(("1", "/srv/out/1.pdf", ".pdf"), (read[0].TobitId, read[0].To, read[0].FileType));
        // The fresh entry counts as exported with a window of 14 and also of 0.
        Assert.True(WrittenFile.HasBeenExported(attachment, xml, 14).Item2);
        Assert.True(WrittenFile.HasBeenExported(attachment, xml, 0).Item2);

        var old = new DavidAttachementFile { FileInfo = new FileInfo(Path.Combine(dir, "2.$01")) };
        // With window 14, the old entry with the matching file name does not count as exported.
        Assert.False(WrittenFile.HasBeenExported(old, xml, 14).Item2);
        // For a missing history file the first tuple element is false.
        Assert.False(WrittenFile.HasBeenExported(attachment, Path.Combine(dir, "fehlt.xml"), 14).Item1);
    }

    [Fact]
    public void Printing_is_handed_off_only_on_windows_and_says_why_not()
    {
        var dir = DavidMail.TempDir();
        var pdf = Path.Combine(dir, "r.pdf");
        File.WriteAllText(pdf, "%PDF");
        var sink = new ListSink();
        var log = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        // The first call has print settings and the second has none; the test expects exactly one
        // message each, in this order, and no print folder on C:.
        FileErweiterung.DateiDrucken(new CheckPfad(dir, dir) { Print = true, Printer = "PDF" }, pdf, log);
        FileErweiterung.DateiDrucken(new CheckPfad(dir, dir), pdf, log);

        Assert.Equal([$"Die Datei \"{pdf}\" konnte nicht gedruckt werden!",
            $"Die Datei \"{pdf}\" konnte nicht gedruckt werden, da keine Druckereinstellungen vorhanden sind!"], sink.Messages);
        Assert.False(Directory.Exists("C:\\AnhangExporter-Print"));
    }

    [Fact]
    public async Task ExecuteWithHandling_retries_then_fails_with_OperationFailedException()
    {
        IErrorHandler handler = new IntelligentErrorHandler(NullLogger<IntelligentErrorHandler>.Instance);
        int calls = 0;
        // The first call throws and the second returns calls = 2, so one retry within maxAttempts
        // 2 succeeds.
        Assert.Equal(2, await handler.ExecuteWithHandlingAsync(() => ++calls < 2 ? throw new InvalidOperationException("bad state") : calls, "op", maxAttempts: 2));

        calls = 0;
        var ex = await Assert.ThrowsAsync<OperationFailedException>(() =>
            handler.ExecuteWithHandlingAsync(() => { calls++; throw new InvalidOperationException("bad state"); }, "op", maxAttempts: 2));
        Assert.Equal(2, calls);
        Assert.IsType<InvalidOperationException>(ex.InnerException);

        calls = 0;
        await Assert.ThrowsAsync<OperationFailedException>(() =>
            handler.ExecuteWithHandlingAsync(() => { calls++; throw new System.Security.SecurityException("nein"); }, "op"));
        Assert.Equal(1, calls);
        var stats = handler.GetStatistics();
        // Four errors in all (one, two and one per block), three of them recovered and one fatal.
        Assert.Equal((4, 3, 1), (stats.TotalErrors, stats.RecoveredErrors, stats.FatalErrors));
    }

    /// <summary>
    /// An exception type with only a message constructor, counted in the statistics by its own
    /// type.
    /// </summary>
    private class OnlyWithMessageException(string message) : Exception(message);

    [Fact]
    public async Task Handler_stops_retrying_access_and_missing_folder_errors_and_names_the_most_common_type()
    {
        var handler = new IntelligentErrorHandler(NullLogger<IntelligentErrorHandler>.Instance);
        var readable = Path.Combine(DavidMail.TempDir(), "lesbar.pdf");
        File.WriteAllText(readable, "x");
        // Access denied on a readable file may still continue at attempt 1, but not at attempt 3.
        Assert.True((await handler.HandleErrorAsync(new UnauthorizedAccessException("nein"), new ErrorContext("op", readable, 1))).CanContinue);
        Assert.False((await handler.HandleErrorAsync(new UnauthorizedAccessException("nein"), new ErrorContext("op", readable, 3))).CanContinue);
        // The folder neu is never created, so a missing-directory error at attempt 3 cannot
        // continue.
        var missing = Path.Combine(DavidMail.TempDir(), "neu", "x.pdf");
        Assert.False((await handler.HandleErrorAsync(new DirectoryNotFoundException("weg"), new ErrorContext("op", missing, 3))).CanContinue);

        for (int i = 0; i < 2; i++)
            await handler.HandleErrorAsync(new OnlyWithMessageException("eigen"), new ErrorContext("op", null, 2));
        Assert.Equal(typeof(OnlyWithMessageException), handler.GetStatistics().MostCommonExceptionType);
    }
}
