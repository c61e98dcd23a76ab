/*
 * Runs the install sequence on a background thread. It stops the running service and processes,
 * creates the target folders and extracts the payload ZIP found beside the setup program. It then
 * re-registers the Windows service, writes registry keys, optionally creates shortcuts, copies the
 * setup program into the install folder and registers the uninstaller. The steps run in a fixed
 * order and report fixed percentages through the injected progress sink, with extraction filling
 * 25 to 50. An exception that a step does not catch stops the sequence and surfaces from the
 * awaited InstallAsync task.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace AnhangExporter.Setup.Logic;

public class InstallLogic
{
    /// <summary>
    /// Looked up in AppContext.BaseDirectory, that is, next to the running setup program.
    /// </summary>
    private const string PayloadZipName = "AnhangExporter_payload.zip";

    private readonly string _installDir;
    private readonly bool _createDesktopShortcut;
    private readonly bool _createStartMenuEntries;
    private readonly bool _printServiceAutostart;
    /// <summary>
    /// Reports are made from the worker thread inside InstallAsync, so the sink must cope with
    /// cross-thread calls.
    /// </summary>
    private readonly IProgress<(int Percent, string Message)> _progress;

    public InstallLogic(string installDir, bool createDesktopShortcut, bool createStartMenuEntries,
        bool printServiceAutostart, IProgress<(int, string)> progress)
    {
        _installDir = installDir;
        _createDesktopShortcut = createDesktopShortcut;
        _createStartMenuEntries = createStartMenuEntries;
        _printServiceAutostart = printServiceAutostart;
        _progress = progress;
    }

    public async Task InstallAsync()
    {
        // Task.Run keeps the blocking file, process and sleep calls off the caller's thread.
        await Task.Run(() =>
        {
            // Schritt 1: Laufende Prozesse stoppen
            Report(5, "Laufende Prozesse werden gestoppt...");
            // Runs first, so no running executable holds the files that extraction overwrites.
            StopProcesses();

            // Schritt 2: Verzeichnisse anlegen
            Report(15, "Installationsverzeichnis wird vorbereitet...");
            PrepareDirectory();

            // Schritt 3: ZIP entpacken (25% - 50%)
            Report(25, "Dateien werden entpackt...");
            ExtractPayload();

            // Schritt 4: Dienst registrieren
            Report(55, "Windows-Dienst wird registriert...");
            RegisterService();

            // Schritt 5: Registry-Einträge
            Report(65, "Registry-Einträge werden erstellt...");
            CreateRegistryEntries();

            // Schritt 6: Verknüpfungen
            if (_createStartMenuEntries)
            {
                Report(72, "Startmenü-Einträge werden erstellt...");
                ShortcutManager.CreateStartMenuEntries(_installDir);
            }

            if (_createDesktopShortcut)
            {
                Report(78, "Desktop-Verknüpfung wird erstellt...");
                ShortcutManager.CreateDesktopShortcut(_installDir);
            }

            // Schritt 7: Setup-EXE kopieren + Uninstaller registrieren
            Report(85, "Setup wird in Installationsverzeichnis kopiert...");
            CopySetupExe();

            Report(92, "Uninstaller wird registriert...");
            RegistryManager.RegisterUninstaller(_installDir);

            Report(100, "Installation erfolgreich abgeschlossen.");
        });
    }

    private void StopProcesses()
    {
        // Dienst stoppen, falls läuft
        if (ServiceManager.IsServiceInstalled())
            ServiceManager.StopService();

        // Prozesse beenden, die evtl. noch laufen
        string[] processNames = { "AnhangExporter.Service", "AnhangExporter.PrintService", "AnhangExporterManager", "AnhangExporter-Nacharchivierung" };
        // Each process name is handled on its own; errors while listing, killing or waiting are
        // swallowed, so one process that cannot be stopped does not abort setup.
        foreach (var name in processNames)
        {
            try
            {
                var processes = Process.GetProcessesByName(name);
                foreach (var p in processes)
                {
                    try
                    {
                        // Kills the whole process tree and waits up to 5 seconds for each process
                        // to exit.
                        p.Kill(entireProcessTree: true);
                        p.WaitForExit(5000);
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }

        Thread.Sleep(1500);
    }

    private void PrepareDirectory()
    {
        // CreateDirectory does nothing for folders that already exist, so installing over an
        // earlier install succeeds here.
        Directory.CreateDirectory(_installDir);
        Directory.CreateDirectory(Path.Combine(_installDir, "AnhangExporter"));
        Directory.CreateDirectory(Path.Combine(_installDir, "AnhangExporterManager"));
        Directory.CreateDirectory(Path.Combine(_installDir, "AnhangExporter.PrintService"));
    }

    private void ExtractPayload()
    {
        var zipPath = Path.Combine(AppContext.BaseDirectory, PayloadZipName);
        if (!File.Exists(zipPath))
            throw new FileNotFoundException($"Die Installationsdatei '{PayloadZipName}' wurde nicht gefunden.\n" +
                $"Erwartet in: {AppContext.BaseDirectory}", zipPath);

        using var archive = ZipFile.OpenRead(zipPath);
        int totalEntries = archive.Entries.Count;
        int processed = 0;

        foreach (var entry in archive.Entries)
        {
            processed++;
            // Entries fill 25–50 percent: the 10th of 40 entries gives 25 + (int)(0.25*25) = 31.
            // An empty archive never enters the loop, so the zero count is never divided by.
            int percent = 25 + (int)((processed / (double)totalEntries) * 25);
            Report(percent, $"Extrahiere: {entry.Name}");

            // Zip-Pfade absichern (Path Traversal verhindern)
            var fullTargetPath = Path.GetFullPath(Path.Combine(_installDir, entry.FullName));
            // Appending the separator stops a sibling folder such as C:\App2 from passing as
            // inside C:\App, and the Equals branch admits the install root itself. Any entry that
            // resolves elsewhere aborts the whole install.
            if (!fullTargetPath.StartsWith(Path.GetFullPath(_installDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !fullTargetPath.Equals(Path.GetFullPath(_installDir), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Ungültiger ZIP-Pfad erkannt: {entry.FullName}");
            }

            // Directory entries have an empty Name because their path ends in a slash; for them,
            // only the folder is created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(fullTargetPath);
                continue;
            }

            var dir = Path.GetDirectoryName(fullTargetPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Existing files are overwritten, which lets a reinstall replace earlier binaries.
            entry.ExtractToFile(fullTargetPath, overwrite: true);
        }
    }

    private void RegisterService()
    {
        // An existing service is uninstalled first, with a one-second pause before InstallService
        // runs with the current install directory.
        if (ServiceManager.IsServiceInstalled())
        {
            ServiceManager.UninstallService();
            Thread.Sleep(1000);
        }
        ServiceManager.InstallService(_installDir);
    }

    private void CreateRegistryEntries()
    {
        RegistryManager.CreateKeys(_installDir);
        RegistryManager.SetPrintServiceAutostart(_installDir, _printServiceAutostart);
    }

    private void CopySetupExe()
    {
        // Location can be empty, for example in a single-file published app, which is why the
        // check below exists.
        var currentPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        // Skipped when the program path is unavailable; copy errors below are ignored as well.
        if (string.IsNullOrEmpty(currentPath) || !File.Exists(currentPath)) return;

        var destPath = Path.Combine(_installDir, "AnhangExporter.Setup.exe");
        try
        {
            File.Copy(currentPath, destPath, overwrite: true);
        }
        catch
        {
            // Nicht kritisch
        }
    }

    /// <summary>
    /// Routes every step's report through the single progress sink given to the constructor.
    /// </summary>
    private void Report(int percent, string message)
    {
        _progress.Report((percent, message));
    }
}
