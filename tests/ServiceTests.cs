/*
 * Runs the built service under mono from a folder of its own, with a settings.json per test, an
 * SMTP server and the LicenseServer fixture, and checks its console output and per-path logs.
 * Other tests call private methods of AnhangExporterWorker and Worker by reflection. Because the
 * licence server refuses, the tests pin what the free scope allows: one export type, no original
 * names, no ZIP unpacking and no printing. One test calls Export directly, with those features on,
 * and checks the duplicate window kept in the XML history. Mails arrive by move, and every wait
 * polls the output or the logs.
 */
using System.IO.Compression;
using System.Reflection;
using AnhangExporter.Core;
using AnhangExporter.Core.ErrorHandling;
using AnhangExporter.Service;
using License.Library;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Serilog;
using Xunit;

namespace AnhangExporter.Tests;

public class ServiceTests : IClassFixture<LicenseServer>
{
    /// <summary>
    /// Shared by all tests of the class; its Url reaches the service as LICENSE_API_URL.
    /// </summary>
    private readonly LicenseServer _server;

    public ServiceTests(LicenseServer server) => _server = server;

    /// <summary>Copies the built service into a folder of its own, beside its settings.json.</summary>
    private static string InstallService(string root, string settingsJson)
    {
        // The parent of the test binaries' folder is named after the build configuration, such as
        // Debug, so the service build from the same configuration under bin/<config>/net48 is
        // copied.
        var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name;
        var built = Path.Combine(LicenseServer.RepoRoot, "AnhangExporter.Service", "bin", config, "net48");
        var app = Path.Combine(root, "app");
        Directory.CreateDirectory(app);
        // The build's settings.json is left out, so only the test's own file is used.
        foreach (var file in Directory.GetFiles(built).Where(f => !f.EndsWith("settings.json")))
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(app, "settings.json"), settingsJson);
        File.WriteAllText(Path.Combine(app, "appsettings.json"), "{ \"ServiceConfig\": { \"WatcherPollIntervalMs\": 200 } }");
        return app;
    }

    /// <summary>Starts the service in a terminal (script), as a user would, so Ctrl+C stops it.</summary>
    private RunningProcess StartService(string app, string root) =>
        new("script", "-qfec \"mono AnhangExporter.Service.exe\" /dev/null", app,
            ("MONO_REGISTRY_PATH", Path.Combine(root, "registry")), ("LANG", "de_DE.UTF-8"), ("LICENSE_API_URL", _server.Url));

    private static void Drop(string importDir, string id, params (string Name, string Content)[] attachments)
    {
        // Writes the mail files in a staging folder and moves them in, so the service never sees
        // half-written files.
        var stage = DavidMail.TempDir();
        DavidMail.Write(stage, id, attachments);
        // Descending name order moves the attachments ($02, $01) before the $00 file, so they are
        // already present when $00 appears.
        foreach (var file in Directory.GetFiles(stage).OrderByDescending(f => f))
            File.Move(file, Path.Combine(importDir, Path.GetFileName(file)));
    }

    private static string PathLog(string app, string import) =>
        Directory.Exists(Path.Combine(app, "logs", new CheckPfad(import, "").GetLogName()))
            ? string.Join("\n", Directory.GetFiles(Path.Combine(app, "logs", new CheckPfad(import, "").GetLogName()))
                .Select(f => new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()))
            : "";

    [Fact]
    public void Service_exports_new_mails_in_the_free_scope_skips_repeats_mails_and_stops_on_ctrl_c()
    {
        var root = DavidMail.TempDir();
        string in1 = Path.Combine(root, "in1"), in2 = Path.Combine(root, "in2"), out1 = Path.Combine(root, "out1"), out2 = Path.Combine(root, "out2");
        foreach (var dir in new[] { in1, in2, out1, out2 }) Directory.CreateDirectory(dir);
        int smtpPort = LicenseServer.FreePort();
        // The $$ raw string keeps single braces as literal JSON, while {{...}} interpolates
        // values.
        var app = InstallService(root, $$"""
            { "Pfade": [ { "Import": "{{in1}}", "Export": "{{out1}}" }, { "Import": "{{in2}}", "Export": "{{out2}}" } ],
              "ExportFileTypes": [ ".pdf", ".txt" ], "OriginalNamen": true, "XmlDir": "{{Path.Combine(root, "xml")}}",
              "SendEmails": true, "MailServer": "127.0.0.1", "MailPort": {{smtpPort}}, "UseSSL": false,
              "FromEmail": "exporter@muster.example", "MailEmpfänger": "it@muster.example", "MailOnSuccess": true, "MailOnStop": true }
            """);
        using var smtp = RunningProcess.Smtp(smtpPort);
        using var service = StartService(app, root);

        // At startup the licence check still finishes after the 403, logging an unreachable API
        // and a licence violation.
        Assert.True(RunningProcess.WaitFor(() => service.Output.Contains("Lizenz Pruefung erfolgreich abgeschlossen")), service.Output);
        Assert.Contains("API nicht erreichbar: [403]", service.Output);
        Assert.Contains("Lizenzverstoss", service.Output);
        // Gives the watchers time to start before mails arrive.
        Thread.Sleep(1000);

        Drop(in1, "2001", ("Rechnung.pdf", "pdf"), ("notiz.txt", "txt"));
        Drop(in2, "2002", ("Anderer.pdf", "pdf"));
        Assert.True(RunningProcess.WaitFor(() => PathLog(app, in1).Contains("Prüfung abgeschlossen 2001")), service.Output);
        // Only 2001.pdf: the free scope keeps just the first export type, .pdf, so notiz.txt is
        // dropped, and with original names off the file is named after the mail id.
        Assert.Equal(["2001.pdf"], Directory.GetFiles(out1).Select(Path.GetFileName));
        Assert.Contains("Queueing: 2001", PathLog(app, in1));
        Assert.Contains("Es wird nur der erste Export Typ exportiert: .pdf", service.Output);
        // The path's history XML records the source name 2001.$01.
        Assert.Contains("2001.$01", File.ReadAllText(Path.Combine(root, "xml", new CheckPfad(in1, "").GetLogName() + ".xml")));

        // Emptying the import folder and dropping 2001 again checks that the history, not leftover
        // files, stops a second export.
        foreach (var file in Directory.GetFiles(in1)) File.Delete(file);
        Thread.Sleep(5500); // the same mail queued again within 5 s is taken for a repeated event
        Drop(in1, "2001", ("Rechnung.pdf", "pdf"), ("notiz.txt", "txt"));
        Assert.True(RunningProcess.WaitFor(() => PathLog(app, in1).Contains("bereits exportiert wurde")), PathLog(app, in1));
        Assert.Single(Directory.GetFiles(out1));
        Assert.Empty(Directory.GetFiles(out2));
        // MailOnSuccess is set, so a success mail is expected.
        Assert.True(RunningProcess.WaitFor(() => smtp.Output.Contains("Erfolgreicher Export")), smtp.Output);

        // Writing the Ctrl+C character into the pseudo-terminal makes the terminal send SIGINT to
        // the service, as when a user presses Ctrl+C.
        service.Process.StandardInput.Write('\u0003');
        service.Process.StandardInput.Flush();
        Assert.True(service.WaitForExit(30000), service.Output);
        Assert.Contains("AnhangExporter wird gestoppt!", service.Output);
        // MailOnStop is set, so stopping also sends a mail.
        Assert.True(RunningProcess.WaitFor(() => smtp.Output.Contains("Subject: AnhangExporter wurde gestoppt")), smtp.Output);
        Assert.True(File.Exists(Path.Combine(app, "logs", "startup.log")));
    }

    [Fact]
    public void Service_without_paths_stops_with_its_message()
    {
        var root = DavidMail.TempDir();
        // An empty Pfade list makes the service exit by itself with this message.
        var app = InstallService(root, $$"""{ "Pfade": [], "XmlDir": "{{Path.Combine(root, "xml")}}" }""");
        using var service = StartService(app, root);
        Assert.True(service.WaitForExit(60000), service.Output);
        Assert.Contains("Keine Import/Export-Pfade konfiguriert", service.Output);
    }

    private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>The worker as Worker.SpawnWorkers creates it.</summary>
    private static (AnhangExporterWorker Worker, CoreTests.ListSink Log) NewWorker()
    {
        var sink = new CoreTests.ListSink();
        var log = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var worker = new AnhangExporterWorker(1, Options.Create(new ServiceConfig()), new MultiThreadQueue<AnhangExporterJob>(), log,
            CancellationToken.None, new IntelligentErrorHandler(NullLogger<IntelligentErrorHandler>.Instance));
        return (worker, sink);
    }

    private static T Call<T>(object target, string method, params object[] args) =>
        (T)target.GetType().GetMethod(method, Private)!.Invoke(target, args)!;

    private static (AnhangExporterJob Job, AnhangExporterSettings Settings, string Export) NewJob(string id, params (string, string)[] attachments)
    {
        var import = DavidMail.TempDir();
        var export = DavidMail.TempDir();
        DavidMail.Write(import, id, attachments);
        var settings = new AnhangExporterSettings { XmlDir = DavidMail.TempDir(), ExportFileTypes = [".pdf"] };
        // The job is built from the mail's $00 file; its own logger writes nowhere.
        var job = AnhangExporterJob.FromFile(Path.Combine(import, id + ".$00"), new CheckPfad(import, export), new LoggerConfiguration().CreateLogger(), settings);
        return (job, settings, export);
    }

    /// <summary>
    /// Each entry's content is its own name; the ZIP's bytes are returned so they can overwrite an
    /// attachment file.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        var dir = DavidMail.TempDir();
        foreach (var name in names) File.WriteAllText(Path.Combine(dir, name), name);
        var zip = Path.Combine(DavidMail.TempDir(), "a.zip");
        ZipFile.CreateFromDirectory(dir, zip);
        return File.ReadAllBytes(zip);
    }

    [Fact]
    public async Task Free_scope_keeps_one_type_no_original_names_no_zip_no_print()
    {
        // A Manager with a fresh name, under which no licence is stored, gives the service no
        // licence, so CheckSettings applies the free scope.
        typeof(Program).GetField("_manager", BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, new Manager($"Test-{Guid.NewGuid():N}", "Software", "AnhangExporter.Tests"));
        var (worker, log) = NewWorker();
        var (job, settings, export) = NewJob("3001", ("Rechnung.pdf", "pdf"), ("Archiv.zip", ""));
        // Overwrites the empty Archiv.zip attachment with a real ZIP.
        File.WriteAllBytes(Path.Combine(job.Pfade.Import, "3001.$02"), Zip("x.pdf"));
        // .zip is listed first, so it is the one type the free scope keeps.
        settings.ExportFileTypes = [".zip", ".pdf"];
        settings.OriginalNamen = settings.UnpackZip = job.Pfade.Print = true;
        job.Pfade.Printer = "PDF";

        // The returned settings are the limited ones; the last log message explains the ZIP
        // restriction.
        var checkedSettings = Call<AnhangExporterSettings>(worker, "CheckSettings", new LoggerConfiguration().WriteTo.Sink(log).CreateLogger(), settings);
        var checkedJob = Call<AnhangExporterJob>(worker, "CheckJob", job, checkedSettings);
        Assert.Equal([".zip"], checkedSettings.ExportFileTypes);
        Assert.False(checkedSettings.OriginalNamen || checkedSettings.UnpackZip || checkedJob.Pfade.Print);
        // The printer name is cleared to "" as well as the Print flag.
        Assert.Equal("", checkedJob.Pfade.Printer);
        Assert.Contains("ZIP Dateien dürfen nur in der PRO Version entpackt werden", log.Messages.Last());

        var results = await Call<Task<List<ExportResult>>>(worker, "Export", checkedJob, checkedSettings);
        Assert.True(Assert.Single(results).Success);
        // Only 3001.zip is exported, not unpacked and named after the mail id.
        Assert.Equal(["3001.zip"], Directory.GetFiles(export).Select(Path.GetFileName));
    }

    [Fact]
    public void Blank_export_path_or_UseDefaultPath_uses_StandardExportPfad()
    {
        var (worker, _) = NewWorker();
        var settings = new AnhangExporterSettings { StandardExportPfad = "/srv/standard" };
        // Both an empty Export path and UseDefaultPath set to true fall back to
        // StandardExportPfad; a set path without the flag is kept.
        foreach (var pfad in new[] { new CheckPfad("/srv/in", ""), new CheckPfad("/srv/in", "/srv/out") { UseDefaultPath = true } })
            Assert.Equal("/srv/standard", Call<AnhangExporterJob>(worker, "CheckJob", new AnhangExporterJob { Pfade = pfad }, settings).Pfade.Export);
        Assert.Equal("/srv/out", Call<AnhangExporterJob>(worker, "CheckJob", new AnhangExporterJob { Pfade = new CheckPfad("/srv/in", "/srv/out") }, settings).Pfade.Export);
    }

    [Fact]
    public async Task Pro_export_unpacks_zips_uses_original_names_and_respects_the_duplicate_window()
    {
        var (worker, _) = NewWorker();
        // The umlaut in "Bericht März.pdf" is dropped in the exported name, giving "Bericht
        // Mrz.pdf".
        var (job, settings, export) = NewJob("3002", ("Bericht März.pdf", "pdf"), ("Archiv.zip", ""), ("notiz.txt", "txt"));
        File.WriteAllBytes(Path.Combine(job.Pfade.Import, "3002.$02"), Zip("a.pdf", "b.txt", "c.pdf"));
        settings.UnpackZip = settings.OriginalNamen = true;
        // With a window of 7 days, a file counts as a duplicate only while its history entry is
        // younger than 7 days.
        settings.ZeitraumZeitBeschränkung = 7;

        var results = await Call<Task<List<ExportResult>>>(worker, "Export", job, settings);
        Assert.All(results, r => Assert.True(r.Success, r.Message));
        // a.pdf and c.pdf come from the ZIP, beside the renamed PDF; b.txt and notiz.txt are
        // skipped because only .pdf is exported.
        Assert.Equal(["a.pdf", "Bericht Mrz.pdf", "c.pdf"], Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(x => x));
        var xml = Path.Combine(settings.XmlDir, job.Pfade.GetLogName() + ".xml");
        Assert.Equal(3, WrittenFile.ReadFromFile(xml).Count);

        // A second run within the window exports nothing.
        Assert.Empty(await Call<Task<List<ExportResult>>>(worker, "Export", job, settings));
        Assert.Equal(3, Directory.GetFiles(export).Length);

        var aged = WrittenFile.ReadFromFile(xml);
        // Dating every entry 8 days back, past the 7-day window, makes the same three files export
        // again; the folder then holds 6 files, so the new copies get other names instead of
        // overwriting.
        aged.ForEach(w => w.Date = DateTime.Now.AddDays(-8));
        Core.Serialization.XMLWriter.WriteList(aged, xml);
        Assert.Equal(3, (await Call<Task<List<ExportResult>>>(worker, "Export", job, settings)).Count);
        Assert.Equal(6, Directory.GetFiles(export).Length);
    }

    [Fact]
    public void Cleanup_deletes_by_type_time_and_size()
    {
        var worker = new Worker(Options.Create(new ServiceConfig()), null!, NullLogger<Worker>.Instance,
            new IntelligentErrorHandler(NullLogger<IntelligentErrorHandler>.Instance));
        var export = DavidMail.TempDir();
        var settings = new AnhangExporterSettings { Pfade = [new CheckPfad("/srv/in", export)], CleanupTypes = [".tmp"], CleanupTime = 60, CleanupSize = 1 };
        // The cleanup methods read _settings and the logger kept under the import path, so both
        // are set by hand.
        typeof(Worker).GetField("_settings", Private)!.SetValue(worker, settings);
        worker.PfadLogger["/srv/in"] = new LoggerConfiguration().CreateLogger();
        string Make(string name, int bytes, int ageMinutes)
        {
            var file = Path.Combine(export, name);
            File.WriteAllBytes(file, new byte[bytes]);
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-ageMinutes)); // Mono reads it as the creation time
            return name;
        }

        // TypeCleanup removes only files whose extension is exactly .tmp, so c.tmpx stays.
        Make("a.tmp", 4000, 0); Make("b.pdf", 4000, 0); Make("c.tmpx", 4000, 0);
        Call<object>(worker, "TypeCleanup");
        Assert.Equal(["b.pdf", "c.tmpx"], Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(x => x));

        // With CleanupTime 60, the 120-minute-old file is removed, while the new files stay.
        Make("old.pdf", 4000, 120);
        Call<object>(worker, "TimeCleanup");
        Assert.Equal(["b.pdf", "c.tmpx"], Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(x => x));

        // With CleanupSize 1, the 500-byte file is removed, while the 4000-byte files stay.
        Make("small.pdf", 500, 0);
        Call<object>(worker, "SizeCleanup");
        Assert.Equal(["b.pdf", "c.tmpx"], Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(x => x));
    }
}
