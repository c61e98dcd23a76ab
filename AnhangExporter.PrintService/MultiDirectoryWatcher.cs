/*
 * Watches a base folder and gives each immediate subfolder its own FileSystemWatcher for PDFs. The
 * subfolder's name is resolved to an installed printer name. A base watcher limited to directory
 * names adds watchers for new or renamed folders, and PDFs already in a folder are reported when
 * watching starts. Every candidate path passes a lock check and a deduplication window before
 * FileDetected is raised with the path and printer name. The event comes from watcher threads, and
 * runs synchronously inside Start for files already present.
 */
using Serilog;
using System.Drawing.Printing;
using System.IO;

namespace AnhangExporter.PrintService;

public class MultiDirectoryWatcher : IDisposable
{
    private readonly string basePath;
    /// <summary>
    /// Keyed by full directory path; directoryToPrinter uses the same keys.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> watchers;
    private readonly Dictionary<string, string> directoryToPrinter;
    /// <summary>
    /// Guarded by locking processedFiles; fileLastProcessed holds when each path was last accepted.
    /// </summary>
    protected readonly HashSet<string> processedFiles;
    protected readonly Dictionary<string, DateTime> fileLastProcessed;
    private FileSystemWatcher? baseWatcher;

    public event EventHandler<PrintFileEventArgs>? FileDetected;

    /// <summary>
    /// The constructor does no I/O; nothing is watched until Start.
    /// </summary>
    public string BasePath => basePath; public MultiDirectoryWatcher(string basePath)
    {
        this.basePath = basePath;
        watchers = new Dictionary<string, FileSystemWatcher>();
        directoryToPrinter = new Dictionary<string, string>();
        processedFiles = new HashSet<string>();
        fileLastProcessed = new Dictionary<string, DateTime>();
    }

    /// <summary>
    /// The base watcher starts before existing folders are listed, so a folder created in between
    /// is still caught; if it is seen twice, StartWatchingDirectory skips the known path. Errors
    /// are logged and rethrown to the caller.
    /// </summary>
    public void Start()
    {
        try
        {
            // Create basis directory if it doesn't exist
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
                Log.Information("Basis-Druckverzeichnis erstellt: {Path}", basePath);
            }

            // Monitor the base directory for new subdirectories
            baseWatcher = new FileSystemWatcher(basePath)
            {
                NotifyFilter = NotifyFilters.DirectoryName
            };
            baseWatcher.Created += OnSubdirectoryCreated;
            baseWatcher.Renamed += OnSubdirectoryRenamed;
            baseWatcher.EnableRaisingEvents = true;

            Log.Information("Überwachung des Basis-Verzeichnisses gestartet: {Path}", basePath);

            // Check for existing subdirectories and monitor them
            var existingDirectories = Directory.GetDirectories(basePath);
            foreach (var directory in existingDirectories)
            {
                StartWatchingDirectory(directory);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Fehler beim Starten der Multi-Verzeichnis-Überwachung");
            throw;
        }
    }

    /// <summary>
    /// Disables each watcher before disposing it and clears both maps; the processed-file history
    /// is kept. A second call finds nothing left and only logs.
    /// </summary>
    public void Stop()
    {
        // Stop watching base directory
        if (baseWatcher != null)
        {
            baseWatcher.EnableRaisingEvents = false;
            baseWatcher.Dispose();
            baseWatcher = null;
        }

        // Stop all subdirectory watchers
        foreach (var watcher in watchers.Values)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        watchers.Clear();
        directoryToPrinter.Clear();

        Log.Information("Multi-Verzeichnis-Überwachung gestoppt");
    }

    private void OnSubdirectoryCreated(object sender, FileSystemEventArgs e)
    {
        // Skips paths that are not, or are no longer, folders.
        if (Directory.Exists(e.FullPath))
        {
            Log.Information("Neues Druckerverzeichnis erkannt: {Directory}", e.Name);
            StartWatchingDirectory(e.FullPath);
        }
    }

    /// <summary>
    /// A renamed folder stands for another printer: its watcher is dropped and the folder is
    /// watched again under the new name.
    /// </summary>
    private void OnSubdirectoryRenamed(object sender, RenamedEventArgs e)
    {
        if (watchers.TryGetValue(e.OldFullPath, out var oldWatcher))
        {
            oldWatcher.Dispose();
            watchers.Remove(e.OldFullPath);
            directoryToPrinter.Remove(e.OldFullPath);
        }
        // RenamedEventArgs carries the new path in FullPath, so the folder is watched under its
        // new name and printer.
        OnSubdirectoryCreated(sender, e);
    }

    /// <summary>
    /// The lambdas capture printerName, so a folder's printer is fixed for the watcher's life; a
    /// printer installed later is picked up only after a rename or restart.
    /// </summary>
    private void StartWatchingDirectory(string directory)
    {
        try
        {
            var directoryName = Path.GetFileName(directory);

            // The directory name IS the printer name (with underscores instead of spaces)
            var printerName = UnsanitizePrinterName(directoryName);

            if (!watchers.ContainsKey(directory))
            {
                // FileName reports creations; LastWrite and CreationTime feed Changed, which
                // catches files that were still locked when created.
                var watcher = new FileSystemWatcher(directory)
                {
                    Filter = "*.pdf",
                    NotifyFilter = NotifyFilters.FileName |
                                  NotifyFilters.LastWrite |
                                  NotifyFilters.CreationTime
                };

                watcher.Created += (s, e) => OnFileCreated(printerName, e);
                watcher.Changed += (s, e) => OnFileChanged(printerName, e);
                watcher.Error += OnError;
                watcher.EnableRaisingEvents = true;

                watchers[directory] = watcher;
                directoryToPrinter[directory] = printerName;

                Log.Information("Überwachung gestartet für Drucker: {Printer} (Verzeichnis: {Directory})",
                    printerName, directoryName);

                // Check for existing files
                CheckExistingFiles(directory, printerName);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Fehler beim Starten der Überwachung für Verzeichnis: {Directory}", directory);
        }
    }

    private void CheckExistingFiles(string directory, string printerName)
    {
        try
        {
            var existingFiles = Directory.GetFiles(directory, "*.pdf");
            foreach (var file in existingFiles)
            {
                // Locked files are skipped here and rely on a later Changed event.
                if (!IsFileLocked(file) && ShouldProcessFile(file))
                {
                    Log.Information("Vorhandene PDF gefunden: {File} für Drucker: {Printer}",
                        Path.GetFileName(file), printerName);

                    FileDetected?.Invoke(this, new PrintFileEventArgs
                    {
                        FilePath = file,
                        PrinterName = printerName
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Fehler beim Prüfen vorhandener Dateien in: {Directory}", directory);
        }
    }

    private void OnFileCreated(string printerName, FileSystemEventArgs e)
    {
        // The lock test comes first because ShouldProcessFile stamps the path; a file still being
        // written is not stamped, so its later Changed event is not suppressed.
        if (!IsFileLocked(e.FullPath) && ShouldProcessFile(e.FullPath))
        {
            Log.Information("Neue PDF erkannt: {File} für Drucker: {Printer}",
                e.Name, printerName);

            FileDetected?.Invoke(this, new PrintFileEventArgs
            {
                FilePath = e.FullPath,
                PrinterName = printerName
            });
        }
        else if (IsFileLocked(e.FullPath))
        {
            Log.Debug("Datei wird noch geschrieben: {File}", e.Name);
        }
    }

    private void OnFileChanged(string printerName, FileSystemEventArgs e)
    {
        // Changed can arrive after the file was printed and deleted, hence the existence check.
        if (File.Exists(e.FullPath) && !IsFileLocked(e.FullPath) && ShouldProcessFile(e.FullPath))
        {
            Log.Debug("PDF-Datei bereit: {File} für Drucker: {Printer}",
                e.Name, printerName);

            FileDetected?.Invoke(this, new PrintFileEventArgs
            {
                FilePath = e.FullPath,
                PrinterName = printerName
            });
        }
    }

    /// <summary>
    /// Toggles EnableRaisingEvents with a 1 s pause, blocking the event thread; events missed
    /// during the outage are not replayed and the folder is not rescanned.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        Log.Error(e.GetException(), "FileSystemWatcher Fehler");

        // Try to restart watcher
        if (sender is FileSystemWatcher watcher && watcher.Path != null)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                Thread.Sleep(1000);
                watcher.EnableRaisingEvents = true;
                Log.Information("Watcher neu gestartet für: {Path}", watcher.Path);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Neustart des Watchers für: {Path}", watcher.Path);
            }
        }
    }

    /// <summary>
    /// Each call first prunes entries older than 5 minutes, then rejects a path accepted less than
    /// 10 s ago. Example: accepted at t = 0 s, a Changed event at t = 3 s returns false; one at t =
    /// 15 s returns true and restamps the path. Uses local DateTime.Now.
    /// </summary>
    private bool ShouldProcessFile(string filePath)
    {
        lock (processedFiles)
        {
            // Remove old entries (longer than 5 minutes)
            var cutoffTime = DateTime.Now.AddMinutes(-5);

            var keysToRemove = fileLastProcessed
                .Where(kvp => kvp.Value < cutoffTime)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                processedFiles.Remove(key);
                fileLastProcessed.Remove(key);
            }

            // Check if file was recently processed
            if (fileLastProcessed.TryGetValue(filePath, out var lastProcessed))
            {
                if ((DateTime.Now - lastProcessed).TotalSeconds < 10)
                {
                    Log.Debug("Datei wurde kürzlich verarbeitet, wird übersprungen: {File}",
                        Path.GetFileName(filePath));
                    return false;
                }
            }

            // Mark file as being processed
            processedFiles.Add(filePath);
            fileLastProcessed[filePath] = DateTime.Now;
            return true;
        }
    }

    private bool IsFileLocked(string filePath)
    {
        try
        {
            // An exclusive read open fails while another process has the file open.
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            stream.Close();
            return false;
        }
        catch (IOException)
        {
            // FileNotFoundException derives from IOException, so a vanished file also counts as
            // locked.
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Fehler beim Prüfen der Dateisperre: {File}", filePath);
            // Any other failure, such as denied access, is treated as locked and logged.
            return true;
        }
    }

    /// <summary>
    /// Tries three ways in turn: the underscore-to-space form exactly, then ignoring case, then
    /// installed names run through SanitizePrinterName. Example: for an installed "Printer_A",
    /// folder "Printer_A" becomes "Printer A" and fails the first two steps; the reverse step
    /// matches it. Without any match, the space form is returned anyway.
    /// </summary>
    private string UnsanitizePrinterName(string directoryName)
    {
        // Directory name = printer name with underscores
        var unsanitized = directoryName.Replace("_", " ");

        // With underscores, the printer name should match exactly
        var installedPrinters = PrinterSettings.InstalledPrinters.Cast<string>();
        if (installedPrinters.Contains(unsanitized))
        {
            return unsanitized;
        }

        // Backup: case-insensitive search
        var exactMatch = installedPrinters.FirstOrDefault(p =>
            string.Equals(p, unsanitized, StringComparison.OrdinalIgnoreCase));

        if (exactMatch != null)
        {
            return exactMatch;
        }

        // Last backup: reverse search
        foreach (var printer in installedPrinters)
        {
            if (SanitizePrinterName(printer) == directoryName)
            {
                return printer;
            }
        }

        Log.Warning("Konnte keinen passenden Drucker für Verzeichnis '{Directory}' finden, verwende: {Printer}", directoryName, unsanitized);
        return unsanitized;
    }
    /// <summary>
    /// Invalid file-name characters, spaces, dots and commas all become '_', so different names can
    /// map to one folder; the reverse lookup returns the first installed printer that matches.
    /// </summary>
    private string SanitizePrinterName(string printerName)
    {
        // Remove invalid characters for file paths
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = printerName;
        foreach (var c in invalidChars)
        {
            sanitized = sanitized.Replace(c, '_');
        }

        // Replace spaces with underscores
        sanitized = sanitized.Replace(" ", "_");

        // Additionally replace dots and commas (for network printers)
        sanitized = sanitized.Replace(".", "_");
        sanitized = sanitized.Replace(",", "_");

        return sanitized;
    }

    /// <summary>
    /// Only stops the watchers; the dedup history stays until the object is dropped.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
