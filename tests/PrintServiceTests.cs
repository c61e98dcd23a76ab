/*
 * Tests the print service's tray application, folder watcher, health monitor, spooler restart and
 * settings form under Mono on Linux. A CUPS queue named AnhangExporter_PDF is used, and completed
 * jobs are counted with lpstat. Subfolders of a base directory name printers, and PDFs moved into
 * them are printed and then removed. Private fields and methods of ImprovedTrayApplicationContext
 * are reached by reflection, so their names are part of what these tests depend on. The current
 * directory, PATH and XDG_DATA_HOME are changed per test and restored in finally blocks.
 */
using System.Diagnostics;
using System.Reflection;
using AnhangExporter.PrintService;
using Serilog;
using Xunit;

namespace AnhangExporter.Tests;

/// <summary>Needs the CUPS queue from stubs/cups/start-cups.sh (tests/run.sh starts it).</summary>
public class PrintServiceTests
{
    /// <summary>
    /// Must match the queue created by the CUPS start script; it also serves as a folder name.
    /// </summary>
    private const string Queue = "AnhangExporter_PDF";

    /// <summary>
    /// Lists completed jobs one per line; the tests compare line counts before and after, never the
    /// contents.
    /// </summary>
    private static string Lpstat() =>
        Process.Start(new ProcessStartInfo("lpstat", "-W completed -o") { UseShellExecute = false, RedirectStandardOutput = true })!
            .StandardOutput.ReadToEnd();

    [Fact]
    public void Tray_app_prints_pdfs_from_printer_folders_and_retries_one_without_printer()
    {
        var sink = new CoreTests.ListSink();
        // Serilog's global logger is replaced, so the tray application's log lines land in
        // sink.Messages.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var workDir = DavidMail.TempDir();
        var oldDir = Environment.CurrentDirectory;
        Environment.CurrentDirectory = workDir;
        // On Unix a path starting with C:\ is not rooted, so Path.Combine yields one folder named
        // C:\AnhangExporter-Print inside workDir, the folder this relative name reaches from the
        // current directory set above.
        var baseDir = Path.Combine(workDir, @"C:\AnhangExporter-Print");
        var context = new ImprovedTrayApplicationContext();
        try
        {
            var printerDir = Directory.CreateDirectory(Path.Combine(baseDir, Queue)).FullName;
            Thread.Sleep(500); // Mono's printer list is not safe to load from two watcher threads at once
            var unknownDir = Directory.CreateDirectory(Path.Combine(baseDir, "Kein_Drucker")).FullName;
            // Gives the watchers time to register both folders before any file arrives.
            Thread.Sleep(1500);
            // Baseline count of completed jobs, so exactly one new print can be detected.
            var printed = Lpstat().Split('\n').Length;
            File.WriteAllText(Path.Combine(workDir, "a.pdf"), "%PDF-1.4 a"); // finished files arrive by move: a file still open when the watcher sees it is skipped
            File.WriteAllText(Path.Combine(workDir, "b.pdf"), "%PDF-1.4 b");
            File.Move(Path.Combine(workDir, "a.pdf"), Path.Combine(printerDir, "a.pdf"));
            File.Move(Path.Combine(workDir, "b.pdf"), Path.Combine(unknownDir, "b.pdf"));

            // Printing removes a.pdf from its folder; if that does not happen within 60 seconds,
            // the log lines are shown.
            Assert.True(RunningProcess.WaitFor(() => !File.Exists(Path.Combine(printerDir, "a.pdf")), 60), string.Join("\n", sink.Messages));
            Assert.Equal(printed + 1, Lpstat().Split('\n').Length);
            // At least two failures for b.pdf show that a file whose printer is missing is
            // retried, not dropped, and the file stays in its folder.
            Assert.True(RunningProcess.WaitFor(() => sink.Messages.Count(m => m.StartsWith("Failed to print: \"b.pdf\"")) >= 2, 60), string.Join("\n", sink.Messages));
            Assert.Contains("Printer not available: \"Kein Drucker\"", sink.Messages);
            Assert.True(File.Exists(Path.Combine(unknownDir, "b.pdf")));
        }
        finally
        {
            Stop(context);
            Environment.CurrentDirectory = oldDir;
        }
    }

    /// <summary>
    /// Reads a private instance field by name; a renamed field makes this throw.
    /// </summary>
    private static T Field<T>(ImprovedTrayApplicationContext context, string name) =>
        (T)typeof(ImprovedTrayApplicationContext).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(context)!;

    private static void Stop(ImprovedTrayApplicationContext context)
    {
        // Cancels the context's token before disposing it, so its background work is asked to stop
        // first.
        Field<CancellationTokenSource>(context, "cancellationTokenSource").Cancel();
        context.Dispose();
    }

    [Fact]
    public void Autostart_turned_off_in_the_menu_stays_off_and_a_long_health_issue_still_shows()
    {
        var oldDir = Environment.CurrentDirectory;
        Environment.CurrentDirectory = DavidMail.TempDir();
        try
        {
            var context = new ImprovedTrayApplicationContext();
            Field<System.Windows.Forms.ToolStripMenuItem>(context, "autostartMenuItem").Checked = false; // the user unticks Autostart
            // UpdateHealthStatus is private, so it is invoked directly with a Degraded result that
            // holds one long issue.
            typeof(ImprovedTrayApplicationContext).GetMethod("UpdateHealthStatus", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(context, [new HealthCheckResult { Status = HealthStatus.Degraded, Issues = ["12 PDF(s) waiting longer than 10 minutes in every printer folder"] }]);
            // The menu shows only the number of issues, "(1 issues)", not the long text.
            Assert.Equal("Status: Degraded (1 issues)", Field<System.Windows.Forms.ToolStripMenuItem>(context, "healthStatusMenuItem").Text);
            Stop(context);

            // A second context reads the stored autostart choice back, so the unticked state must
            // persist across instances.
            context = new ImprovedTrayApplicationContext();
            Assert.False(Field<System.Windows.Forms.ToolStripMenuItem>(context, "autostartMenuItem").Checked);
            Stop(context);
            // With autostart off, no AnhangExporterPrintService value may be left under the Run
            // key.
            Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")?.GetValue("AnhangExporterPrintService"));
        }
        finally
        {
            Environment.CurrentDirectory = oldDir;
        }
    }

    [Fact]
    public async Task Spooler_restart_starts_the_spooler_even_when_the_stop_command_is_slow()
    {
        var bin = DavidMail.TempDir();
        var started = Path.Combine(bin, "gestartet");
        // Writes a net script in which "stop" sleeps 12 seconds and "start" creates the gestartet
        // file, so the test can see whether start ran after a slow stop.
        File.WriteAllText(Path.Combine(bin, "net"), $"#!/bin/sh\ncase \"$1\" in stop) sleep 12 ;; start) touch '{started}' ;; esac\n");
        Process.Start("chmod", $"+x {Path.Combine(bin, "net")}")!.WaitForExit();
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first on PATH makes this script the net that the monitor runs.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
        try
        {
            // Passes only if the restart reports true and still reaches start, although stop takes
            // 12 seconds.
            Assert.True(await new PrintServiceHealthMonitor(bin).TryRestartPrintSpoolerAsync());
            Assert.True(File.Exists(started));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
        }
    }

    [Fact]
    public void Watcher_maps_folder_names_back_to_installed_printers()
    {
        var baseDir = DavidMail.TempDir();
        Directory.CreateDirectory(Path.Combine(baseDir, Queue));
        File.WriteAllText(Path.Combine(baseDir, Queue, "x.pdf"), "%PDF");
        Directory.CreateDirectory(Path.Combine(baseDir, "Kein_Drucker"));
        File.WriteAllText(Path.Combine(baseDir, "Kein_Drucker", "y.pdf"), "%PDF");
        // A .txt file beside the PDFs must never be reported.
        File.WriteAllText(Path.Combine(baseDir, "Kein_Drucker", "z.txt"), "");
        var detected = new System.Collections.Concurrent.ConcurrentQueue<PrintFileEventArgs>();
        using var watcher = new ImprovedMultiDirectoryWatcher(baseDir, null);
        watcher.FileDetected += (_, e) => detected.Enqueue(e);

        // The assertion right after Start expects the files already present to be reported by the
        // time Start returns, with no wait.
        watcher.Start();
        // AnhangExporter_PDF keeps its underscore because it names an installed queue, while
        // Kein_Drucker, naming none, is reported as "Kein Drucker"; z.txt is absent.
        Assert.Equal(new[] { (Queue, "x.pdf"), ("Kein Drucker", "y.pdf") },
            detected.Select(d => (d.PrinterName, Path.GetFileName(d.FilePath))).OrderBy(d => d.Item1));

        // A new folder renamed to its printer's name prints on that printer.
        Directory.CreateDirectory(Path.Combine(baseDir, "Neuer_Ordner"));
        // The pauses let the watcher notice the new folder and then its rename before the file
        // arrives.
        Thread.Sleep(1000);
        Directory.Move(Path.Combine(baseDir, "Neuer_Ordner"), Path.Combine(baseDir, "Drucker_Zwei"));
        Thread.Sleep(1000);
        var pdf = Path.Combine(DavidMail.TempDir(), "r.pdf");
        File.WriteAllText(pdf, "%PDF");
        File.Move(pdf, Path.Combine(baseDir, "Drucker_Zwei", "r.pdf"));
        // Waits up to 10 seconds for r.pdf to be reported with printer "Drucker Zwei", the renamed
        // folder's underscore turned into a space.
        Assert.True(RunningProcess.WaitFor(() => detected.ToArray().Any(d => d.PrinterName == "Drucker Zwei" && d.FilePath == Path.Combine(baseDir, "Drucker_Zwei", "r.pdf")), 10),
            string.Join(", ", detected.ToArray().Select(d => d.PrinterName + " " + d.FilePath)));
    }

    [Fact]
    public async Task Health_reflects_printers_waiting_files_and_cleanup()
    {
        var baseDir = DavidMail.TempDir();
        var monitor = new PrintServiceHealthMonitor(baseDir);
        // An empty base directory is Healthy, and printing is possible.
        Assert.Equal(HealthStatus.Healthy, (await monitor.CheckHealthAsync()).Status);
        Assert.True(await monitor.CanPrintAsync());

        var old = Path.Combine(Directory.CreateDirectory(Path.Combine(baseDir, Queue)).FullName, "alt.pdf");
        File.WriteAllText(old, "%PDF");
        File.SetLastWriteTime(old, DateTime.Now.AddHours(-3)); // Mono reads it as the creation time
        var health = await monitor.CheckHealthAsync();
        Assert.Equal(HealthStatus.Degraded, health.Status);
        // A PDF waiting longer than 10 minutes, here 3 hours, makes the status Degraded with one
        // issue that gives the count.
        Assert.Equal("1 PDF(s) waiting longer than 10 minutes", Assert.Single(health.Issues));

        // The file is 3 hours old: a 4-hour limit keeps it, and a 1-hour limit deletes it.
        monitor.CleanupOrphanedFiles(TimeSpan.FromHours(4));
        Assert.True(File.Exists(old));
        monitor.CleanupOrphanedFiles(TimeSpan.FromHours(1));
        Assert.False(File.Exists(old));

        // A base directory that does not exist also counts as Degraded.
        Assert.Equal(HealthStatus.Degraded, (await new PrintServiceHealthMonitor(Path.Combine(baseDir, "fehlt")).CheckHealthAsync()).Status);
    }

    [Fact]
    public void Settings_form_saves_and_reports_the_change()
    {
        var oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The test relies on settings being stored under XDG_DATA_HOME, here a fresh folder, so
        // that earlier settings do not leak in.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DavidMail.TempDir());
        try
        {
            var settings = PrintServiceSettings.Load();
            settings.PrinterName = Queue;
            settings.PrintDelaySeconds = 7;
            using var form = new PrintServiceForm(settings);
            int changed = 0;
            form.SettingsChanged += (_, _) => changed++;

            // OnSave is called without a button click; it must raise SettingsChanged exactly once
            // and persist both values, checked by loading them again.
            Ui.Click(form, "OnSave");
            Assert.Equal(1, changed);
            var loaded = PrintServiceSettings.Load();
            Assert.Equal((Queue, 7), (loaded.PrinterName, loaded.PrintDelaySeconds));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
        }
    }
}
