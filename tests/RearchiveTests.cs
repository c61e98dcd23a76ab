/*
 * Tests the re-archiving program AnhangExporter-Nacharchivierung.exe in two ways. It is started
 * under mono as a separate process, or loaded into the test process so that its static Program
 * members can be set and its export methods run by reflection. Folder builds the import, export
 * and history folders each test starts from, with mail 5003 already in the history. The tests
 * check that only missing attachments are copied, that a repeated run copies nothing, and that
 * failures raise the static errorAmount. Program's state is static, so tests that set it share it
 * within the loaded assembly.
 */
using System.IO.Compression;
using System.Reflection;
using AnhangExporter.Core;
using Serilog;
using Xunit;

namespace AnhangExporter.Tests;

public class RearchiveTests
{
    private static readonly Type Program =
        Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnhangExporter-Nacharchivierung.exe")).GetType("AnhangExporter_Nacharchivierung.Program")!;

    private static object? Static(string name) =>
        (object?)Program.GetProperty(name)?.GetValue(null) ?? Program.GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);

    /// <summary>
    /// Invokes a public static method without parameters, such as ExportierenFile.
    /// </summary>
    private static void Run(string method) => Program.GetMethod(method)!.Invoke(null, null);

    /// <summary>Three mails (one name with umlauts, a TXT, a ZIP) and a history that already holds one of them.</summary>
    private static (string Import, string Export, string Xml, AnhangExporterSettings Settings) Folder()
    {
        string import = DavidMail.TempDir(), export = DavidMail.TempDir(), xml = DavidMail.TempDir();
        // 5001 has a PDF with an umlaut and a TXT, 5002 a PDF and a ZIP, and 5003 one PDF.
        DavidMail.Write(import, "5001", ("Bücher.pdf", "b"), ("notiz.txt", "n"));
        DavidMail.Write(import, "5002", ("Angebot.pdf", "a"), ("Archiv.zip", ""));
        DavidMail.Write(import, "5003", ("Rechnung.pdf", "r"));
        var zipSource = DavidMail.TempDir();
        File.WriteAllText(Path.Combine(zipSource, "x.pdf"), "x");
        // The empty Archiv.zip written for 5002 is replaced by a real ZIP holding x.pdf, under the
        // same stored name 5002.$02.
        File.Delete(Path.Combine(import, "5002.$02"));
        ZipFile.CreateFromDirectory(zipSource, Path.Combine(import, "5002.$02"));
        // Only .pdf and .zip are exported, and ZIPs are unpacked, so notiz.txt is skipped and
        // Archiv.zip yields x.pdf.
        var settings = new AnhangExporterSettings { Pfade = [new CheckPfad(import, export)], XmlDir = xml, ExportFileTypes = [".pdf", ".zip"], UnpackZip = true };
        // Seeds the history with 5003.$01, so 5003 counts as already exported.
        Core.Serialization.XMLWriter.WriteList([new WrittenFile("5003", Path.Combine(import, "5003.$01"), Path.Combine(export, "5003.pdf"), DateTime.Now, ".pdf", "5003.$01")],
            Path.Combine(xml, settings.Pfade[0].GetLogName() + ".xml"));
        return (import, export, Path.Combine(xml, settings.Pfade[0].GetLogName() + ".xml"), settings);
    }

    private static string[] Files(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x).ToArray()!;

    [Fact]
    public void File_mode_copies_the_missing_attachments_and_mails_the_result()
    {
        var (import, export, xml, settings) = Folder();
        int smtpPort = LicenseServer.FreePort();
        settings.SendEmails = true; settings.MailServer = "127.0.0.1"; settings.MailPort = smtpPort; settings.UseSSL = false;
        settings.FromEmail = "exporter@muster.example"; settings.MailEmpfänger = "it@muster.example"; settings.MailOnFail = 2;
        Assert.True(AnhangExporterSettings.Save(settings).Success);
        using var smtp = RunningProcess.Smtp(smtpPort);
        Thread.Sleep(1000);

        // The second run must leave the export folder unchanged, showing that the history prevents
        // copying again.
        for (int run = 1; run <= 2; run++)
        {
            using var tool = new RunningProcess("mono", "AnhangExporter-Nacharchivierung.exe", AppDomain.CurrentDomain.BaseDirectory, ("LANG", "de_DE.UTF-8"));
            Assert.True(tool.WaitForExit(60000), tool.Output);
            // 5001.pdf and 5002.pdf come from the PDFs and x.pdf from the ZIP; 5003 is absent
            // because of the history.
            Assert.Equal(["5001.pdf", "5002.pdf", "x.pdf"], Files(export));
        }
        // One seeded entry plus three new ones gives 4, still after the second run.
        Assert.Equal(4, WrittenFile.ReadFromFile(xml).Count);
        // Splitting on the subject gives 3 parts exactly when two mails arrived, one per run.
        Assert.True(RunningProcess.WaitFor(() => smtp.Output.Split(["Subject: AnhangExporter Nacharchivierung"], StringSplitOptions.None).Length == 3), smtp.Output);
    }

    [Fact]
    public void Missing_settings_end_with_their_message()
    {
        using var tool = new RunningProcess("mono", "AnhangExporter-Nacharchivierung.exe", AppDomain.CurrentDomain.BaseDirectory,
            ("LANG", "de_DE.UTF-8"), ("MONO_REGISTRY_PATH", DavidMail.TempDir()));
        Assert.True(tool.WaitForExit(60000));
        Assert.Contains("nicht geladen werden! Grund: Der Registry Pfad konnte nicht gefunden werden", tool.Output);
    }

    [Fact]
    public void Tobit_mode_copies_through_the_David_API_and_a_second_run_copies_nothing()
    {
        var (import, export, xml, settings) = Folder();
        Program.GetProperty("AnhangExporterSettings")!.SetValue(null, settings);
        Program.GetProperty("Log")!.SetValue(null, new LoggerConfiguration().CreateLogger());
        // LoginDavid's result is stored as TobitAccount before any export runs.
        Program.GetProperty("TobitAccount")!.SetValue(null, Program.GetMethod("LoginDavid")!.Invoke(null, null));

        Run("ExportierenTobit");
        Assert.Equal(["5001.pdf", "5002.pdf", "x.pdf"], Files(export));
        // Baseline of the static error counter, which keeps counting across all runs in this
        // process.
        var errors = (int)Static("errorAmount")!;
        Run("ExportierenTobit");
        // The second run copies nothing and adds no error.
        Assert.Equal(3, Files(export).Length);
        Assert.Equal(errors, (int)Static("errorAmount")!);
        Assert.Equal(4, WrittenFile.ReadFromFile(xml).Count);

        DavidMail.Write(import, "5004", ("Neu.pdf", "n"));
        settings.Pfade[0].Export = Path.Combine(export, "fehlt"); // the copy fails
        Run("ExportierenTobit");
        // A failed copy adds exactly one error and no history entry, so 5004 stays due for the
        // next run.
        Assert.Equal(errors + 1, (int)Static("errorAmount")!);
        Assert.Equal(4, WrittenFile.ReadFromFile(xml).Count);

        // Printing hands on the exported copy, not the archive's own file.
        settings.Pfade[0].Export = export;
        // The print is expected to fail, and its message must name the exported 5004.pdf, not the
        // file in the import folder.
        settings.Pfade[0].Print = true; settings.Pfade[0].Printer = "PDF";
        var sink = new CoreTests.ListSink();
        Program.GetProperty("Log")!.SetValue(null, new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger());
        Run("ExportierenTobit");
        Assert.Contains($"Die Datei \"{Path.Combine(export, "5004.pdf")}\" konnte nicht gedruckt werden!", sink.Messages);
    }

    [Fact]
    public void File_mode_stops_at_an_unreadable_history_and_reads_an_index_with_a_short_tail()
    {
        var (import, export, xml, settings) = Folder();
        Program.GetProperty("AnhangExporterSettings")!.SetValue(null, settings);
        Program.GetProperty("Log")!.SetValue(null, new LoggerConfiguration().CreateLogger());
        var history = File.ReadAllText(xml);
        // A broken history stops the file mode before it copies anything and counts one error.
        File.WriteAllText(xml, "<kaputt");
        var errors = (int)Static("errorAmount")!;
        Run("ExportierenFile");
        Assert.Empty(Directory.GetFiles(export));
        Assert.Equal(errors + 1, (int)Static("errorAmount")!);

        File.WriteAllText(xml, history);
        // Appends ten zero bytes as a short tail to 5001's index file; reading it must still find
        // all three mails' attachments.
        using (var index = File.Open(Path.Combine(import, "5001.$00"), FileMode.Append)) index.Write(new byte[10], 0, 10);
        Run("ExportierenFile");
        Assert.Equal(["5001.pdf", "5002.pdf", "x.pdf"], Files(export));
    }

    [Fact]
    public void File_mode_with_original_names_unpacks_the_zip_it_finds_under_its_stored_name()
    {
        var (_, export, _, settings) = Folder();
        // With original names, Bücher.pdf is written as Bcher.pdf with the umlaut dropped, and the
        // ZIP is found under its stored name and unpacked to x.pdf.
        settings.OriginalNamen = true;
        Program.GetProperty("AnhangExporterSettings")!.SetValue(null, settings);
        Program.GetProperty("Log")!.SetValue(null, new LoggerConfiguration().CreateLogger());

        Run("ExportierenFile");
        Assert.Equal(["Angebot.pdf", "Bcher.pdf", "x.pdf"], Files(export));
    }
}
