using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnhangExporter.Core.Configuration;
using AnhangExporter.Core.Services;
using Serilog.Core;

namespace AnhangExporter.Core;

/// <summary>
/// Static file helpers; the tuple-returning "Old" variants report errors as (false, "", message)
/// instead of throwing, the simple variants let exceptions through.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class FileErweiterung
{
    /// <summary>
    /// Checks the directory part against the invalid path characters and the name part against the
    /// invalid file name characters separately, because characters such as '\' and ':' are allowed
    /// in the directory part but not in the name.
    /// </summary>
    private static bool IsFileNameValid(string file)
    {
        if (string.IsNullOrWhiteSpace(file))
            return false;

        var invalidPath = Path.GetInvalidPathChars();
        foreach (var c in invalidPath)
            if (Path.GetDirectoryName(file)?.Contains(c) ?? false)
                return false;

        var invalidName = Path.GetInvalidFileNameChars();
        foreach (var c in invalidName)
            if (Path.GetFileName(file)?.Contains(c) ?? false)
                return false;

        return true;
    }

    /// <summary>
    /// Gets a suitable filename that doesnt exist
    /// </summary>
    /// <returns>Returns true if a usable filename was found, the suitable filename and a status message</returns>
    public static (bool, string, string) FindSuitableFileNameOld(this string file)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(file))
                return (false, "", "Dateiname ist leer oder null");

            // Existence is checked before validity, so a free name is returned unchecked and the
            // character test only runs when a suffix has to be added.
            if (!File.Exists(file))
                return (true, file, "Die Datei war noch nicht vorhanden und kann so geschrieben werden");

            if (!IsFileNameValid(file))
                return (false, "", "Der Dateiname enthält verbotene Zeichen");

            var extension = Path.GetExtension(file);
            // The bound is effectively unlimited, so the loop ends at the first free number and
            // the final failure return is practically never reached.
            for (long i = 1; i < long.MaxValue; i++)
            {
                // Inserts the counter before the extension, e.g. "C:\out\a.pdf" becomes
                // "C:\out\a_1.pdf", then "a_2.pdf"; a name without extension such as "report"
                // becomes "report_1".
                var newfile  = file.Substring(0, file.Length - extension.Length) + $"_{i}{extension}";
                if(!File.Exists(newfile))
                    return (true, newfile, "Passenden Dateinamen gefunden");
            }

            return (false, "",  "Es konnte kein passender Dateiname gefunden werden");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Gets a suitable filename that does not exist (Simple version without tuple return).
    /// </summary>
    /// <param name="file">The desired filename.</param>
    /// <returns>A suitable filename or the original if it doesn't exist.</returns>
    public static string FindSuitableFileName(string file)
    {
        // Blank or null input is returned unchanged (null as empty string) without touching the
        // file system.
        if (string.IsNullOrWhiteSpace(file))
            return file ?? string.Empty;

        if (!File.Exists(file))
            return file;

        var extension = Path.GetExtension(file);
        for (long i = 1; i < long.MaxValue; i++)
        {
            // Same suffix scheme as the tuple version: "a.pdf" becomes "a_1.pdf", "a_2.pdf" and so
            // on until a name is free.
            var newfile = file.Substring(0, file.Length - extension.Length) + $"_{i}{extension}";
            if (!File.Exists(newfile))
                return newfile;
        }

        return file;
    }

    /// <summary>
    /// Moves all files from a directory recursive
    /// </summary>
    /// <param name="from">Source directory</param>
    /// <param name="to">Destination directory</param>
    /// <param name="typeFilter">Only filenames need to stick to</param>
    /// <returns>Returns true, the moved files and a status message</returns>
    public static (bool, List<string>, string) MoveRecursiveOld(string from, string to, List<string>? typeFilter = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                return (false, new List<string>(),  "Quell- oder Zielpfad ist leer oder null");

            if (!Directory.Exists(from))
                return (false, new List<string>(),  "Quellverzeichnis existiert nicht");

            var moved = new List<string>();

            //Move files into this directory
            var files = Directory.GetFiles(from);
            foreach (var file in files)
            {
                var info = new FileInfo(file);
                if (typeFilter == null || typeFilter.Any(x => x.Equals(Path.GetExtension(info.FullName), StringComparison.OrdinalIgnoreCase)))
                {
                    // All files, including those from subfolders, are moved into the single target
                    // folder, and clashing names get a numeric suffix.
                    var (found, suitableName, _) = FindSuitableFileNameOld(Path.Combine(to, info.Name));
                    if (found)
                    {
                        var newFile = Path.Combine(to, Path.GetFileName(suitableName) ?? string.Empty);
                        File.Move(info.FullName, newFile);
                        moved.Add(newFile);
                        continue;
                    }
                    return (false, new List<string>(),  "Es konnte kein passender Dateiname zum verschieben gefunden werden");
                }
            }


            //Move files from folder
            var subfolderResults = new List<(bool, List<string>, string)>();
            var folder = Directory.GetDirectories(from);
            foreach (var dir in folder)
            {
                var info = new DirectoryInfo(Path.Combine(from, dir));
                var status = MoveRecursiveOld(info.FullName, to, typeFilter);

                moved.AddRange(status.Item2);
                subfolderResults.Add(status);
            }

            // A failing subfolder makes the whole call report failure, but files already moved
            // stay in the target folder.
            if (subfolderResults.Any(x => x.Item1 == false))
                return (false, new List<string>(), "Fehler beim rekursiven kopieren der Dateien");

            return (true, moved, "Dateien erfolgreich verschoben");
        }
        catch (Exception ex)
        {
            return (false, new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Copies a file safely to a naming convention that doesnt exist
    /// </summary>
    public static string Copy(string from, string to)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            return to ?? string.Empty;

        var name = FindSuitableFileName(to);
        // When the source does not exist, the free target name is still returned although no file
        // was written.
        if (File.Exists(from)) File.Copy(from, name);

        return name;
    }

    /// <summary>
    /// Asynchronously copies a file to a available naming convention. 
    /// Supports UNC paths via NetworkFileOperations.
    /// </summary>
    public static async Task<string> CopyAsync(string from, string to, NetworkCredentialSettings? credentials = null)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            return to ?? string.Empty;

        var suitableName = FindSuitableFileName(to);

        // Use NetworkFileOperations for UNC paths if credentials are available
        if (NetworkFileOperations.IsUncPath(from) || NetworkFileOperations.IsUncPath(to))
        {
            if (credentials != null)
            {
                var networkOps = new NetworkFileOperations();
                // Overwrite is requested, but suitableName was free when it was chosen.
                var result = await networkOps.CopyFileAsync(from, suitableName, true, credentials);
                if (!result.success)
                {
                    // Network copy failures are thrown as IOException, while a missing local
                    // source only skips the copy.
                    throw new IOException($"Failed to copy file: {result.error}");
                }
                return suitableName;
            }
        }

        // Fallback to local file copy
        if (File.Exists(from))
        {
            File.Copy(from, suitableName);
        }

        return suitableName;
    }

    /// <summary>
    /// Copies recursive from one to another directory
    /// </summary>
    /// <param name="fromDir">Source directory</param>
    /// <param name="toDir">Destination directory</param>
    /// <param name="typeFilter">Only filenames need to stick to</param>
    /// <returns>List of pairs: Old files with new files</returns>
    public static Dictionary<string, string> CopyRecursive(string fromDir, string toDir, List<string>? typeFilter = null)
    {
        var result = new Dictionary<string, string>();

        if (string.IsNullOrWhiteSpace(fromDir) || string.IsNullOrWhiteSpace(toDir))
            return result;
            
        if (!Directory.Exists(fromDir)) return result;

        if (typeFilter == null)
            typeFilter = new List<string>();

        //Copy only selected files to new naming convention
        var files = Directory.GetFiles(fromDir);
        foreach (var file in files)
        {
            //Allow only the filetypes specified from the filter
            if (typeFilter.Any(x => x.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase)))
            {
                var newFileName = FindSuitableFileName(Path.Combine(toDir, Path.GetFileName(file) ?? string.Empty));
                // Copy looks for a free name again; newFileName is already free, so it is normally
                // kept as is.
                result.Add(file, Copy(file, newFileName));
            }
        }


        //Copy files from subfolders
        var dirs = Directory.GetDirectories(fromDir);
        foreach (var dir in dirs)
        {
            // Subfolder files land flat in toDir, and clashing names are resolved by the numeric
            // suffix rather than by recreating the folder structure.
            var dirResult = CopyRecursive(dir, toDir, typeFilter);
            foreach (var pair in dirResult)
            {
                // Keys are source paths, so an entry that already exists keeps its first target.
                if (!result.ContainsKey(pair.Key))
                    result.Add(pair.Key, pair.Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Asynchronously copies recursive from one to another directory.
    /// Supports UNC paths via NetworkFileOperations with proper credential handling.
    /// </summary>
    /// <param name="fromDir">Source directory (can be UNC path)</param>
    /// <param name="toDir">Destination directory (can be UNC path)</param>
    /// <param name="typeFilter">Only filenames need to stick to</param>
    /// <param name="credentials">Network credentials for UNC paths</param>
    /// <returns>List of pairs: Old files with new files</returns>
    public static async Task<Dictionary<string, string>> CopyRecursiveAsync(
        string fromDir, 
        string toDir, 
        List<string>? typeFilter = null,
        NetworkCredentialSettings? credentials = null)
    {
        var result = new Dictionary<string, string>();

        if (string.IsNullOrWhiteSpace(fromDir) || string.IsNullOrWhiteSpace(toDir))
            return result;

        // Validate source directory exists
        if (NetworkFileOperations.IsUncPath(fromDir) && credentials != null)
        {
            var networkOps = new NetworkFileOperations();
            if (!await networkOps.DirectoryExistsAsync(fromDir, credentials))
                return result;
        }
        else if (!Directory.Exists(fromDir))
            return result;

        // Create destination directory if needed
        if (NetworkFileOperations.IsUncPath(toDir) && credentials != null)
        {
            var networkOps = new NetworkFileOperations();
            await networkOps.CreateDirectoryAsync(toDir, credentials);
        }
        else if (!Directory.Exists(toDir))
            Directory.CreateDirectory(toDir);

        if (typeFilter == null)
            typeFilter = new List<string>();

        //Copy only selected files to new naming convention
        string[] files;
        if (NetworkFileOperations.IsUncPath(fromDir) && credentials != null)
        {
            var networkOps = new NetworkFileOperations();
            files = await networkOps.GetFilesAsync(fromDir, "*", SearchOption.TopDirectoryOnly, credentials);
        }
        else
        {
            files = Directory.GetFiles(fromDir);
        }

        foreach (var file in files)
        {
            //Allow only the filetypes specified from the filter
            if (typeFilter.Any(x => x.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase)))
            {
                var newFileName = FindSuitableFileName(Path.Combine(toDir, Path.GetFileName(file) ?? string.Empty));
                result.Add(file, await CopyAsync(file, newFileName, credentials));
            }
        }

        //Copy files from subfolders
        string[] dirs;
        if (NetworkFileOperations.IsUncPath(fromDir) && credentials != null)
        {
            dirs = await Security.WindowsImpersonationHelper.ExecuteWithImpersonationAsync(credentials,
                async () => await Task.Run(() => Directory.GetDirectories(fromDir)),
                async () => await Task.Run(() => Directory.GetDirectories(fromDir)));
        }
        else
        {
            dirs = Directory.GetDirectories(fromDir);
        }

        foreach (var dir in dirs)
        {
            var dirResult = await CopyRecursiveAsync(dir, toDir, typeFilter, credentials);
            foreach (var pair in dirResult)
            {
                if (!result.ContainsKey(pair.Key))
                    result.Add(pair.Key, pair.Value);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates a temporary subdirectory
    /// </summary>
    /// <returns>Returns true and the directory</returns>
    public static (bool, string, string) CreateTempDirOld()
    {
        try
        {
            // GetRandomFileName yields a random 8.3 name; the loop draws again only if that folder
            // already exists.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            while (Directory.Exists(dir))
                dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Directory.CreateDirectory(dir);
            return (true, dir, "Temporäres Verzeichnis erfolgreich erstellt");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// Creates a temporary subdirectory (Simple version)
    /// </summary>
    /// <returns>Returns the directory path</returns>
    public static string CreateTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        while (Directory.Exists(dir))
            dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Prints all files recursive in this folder
    /// </summary>
    public static void PrintRecursive(string directory, CheckPfad settings, Logger Log = null)
    {
        // With printing switched off or no printer name, the whole tree is skipped and nothing is
        // logged.
        if (settings.Print && !string.IsNullOrWhiteSpace(settings.Printer))
        {
            foreach (var file in Directory.GetFiles(directory))
                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // A failure on one file is logged and the loop continues with the next PDF.
                    try
                    {
                        DateiDrucken(settings, file);
                    }
                    catch (Exception ex)
                    {
                        Log?.Error("Es ist ein Fehler beim Drucken der Datei " + file +  " aufgetreten! Fehler: {ex}", ex);
                    }
                }

            foreach (var folder in Directory.GetDirectories(directory))
                PrintRecursive(folder, settings, null);
        }
    }

    /// <summary>
    /// Copies a PDF file to the configured printer temp directory and logs the print process.
    /// </summary>
    /// <param name="set">Print configuration settings.</param>
    /// <param name="path">The source file path to print.</param>
    /// <param name="Log">Optional Serilog logger for tracking operations.</param>
    public static async Task DateiDruckenAsync(CheckPfad set, string path, Logger? Log = null)
    {
        if (set?.Print == true && !string.IsNullOrWhiteSpace(set.Printer))
        {
            // Check file existence with retry (async version for UNC)
            bool fileExists = false;
            var retryCount = 0;
            // Up to 50 checks 100 ms apart, i.e. about 5 s, for files that appear late on network
            // paths.
            var maxRetries = 50; // 5 seconds max wait
            while (!fileExists && retryCount < maxRetries)
            {
                if (NetworkFileOperations.IsUncPath(path) && set.NetworkCredentials != null)
                {
                    var networkOps = new NetworkFileOperations();
                    fileExists = await networkOps.FileExistsAsync(path, set.NetworkCredentials);
                }
                else
                {
                    fileExists = File.Exists(path);
                }

                if (fileExists)
                    break;

                await Task.Delay(100);
                retryCount++;
            }

            // retryCount only grows after a failed check, so this is logged only when the first
            // check missed; after a full timeout it reports 5000 ms.
            if (retryCount > 0)
                Log?.Debug($"Datei erst nach {retryCount * 100}ms verfügbar: {path}");

            // InstalledPrinters is matched by exact, case-sensitive name, so the configured
            // printer must be spelled exactly as Windows lists it.
            if (fileExists && OperatingSystem.IsWindows() && System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Contains(set.Printer))
            {
                //Copy the file to printer directory
                string tempDir = string.Empty;
                string newFile = string.Empty;
                try
                {
                    // Fixed root shared with the print service; each printer gets its own
                    // subfolder below it, so the folder decides which printer prints.
                    var printRoot = "C:\\AnhangExporter-Print";
                    var printerDir = SanitizePrinterName(set.Printer!);
                    tempDir = Path.Combine(printRoot, printerDir);

                    if (!Directory.Exists(printRoot))
                        Directory.CreateDirectory(printRoot);

                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                        Log?.Information("Druckerverzeichnis erstellt: " + tempDir);
                    }

                    // The millisecond timestamp keeps repeated prints of the same name apart, e.g.
                    // "Rechnung.pdf" becomes "Rechnung-yyyyMMdd-HHmmss-fff.pdf"; only copies
                    // within the same millisecond would overwrite each other.
                    var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                    // The copy always gets ".pdf", regardless of the source extension.
                    newFile = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(path) + "-" + timestamp + ".pdf");
                    Log?.Information($"Kopiere Datei von '{path}' nach '{newFile}' für Druckvorgang");
                    
                    if (NetworkFileOperations.IsUncPath(path) && set.NetworkCredentials != null)
                    {
                        // Async copy for UNC
                        var networkOps = new NetworkFileOperations();
                        var copyResult = await networkOps.CopyFileAsync(path, newFile, true, set.NetworkCredentials);
                        if (!copyResult.success)
                        {
                            throw new IOException($"Failed to copy print file: {copyResult.error}");
                        }
                    }
                    else
                    {
                        // Local copy
                        File.Copy(path, newFile, true);
                    }
                    
                    Log?.Information($"Datei erfolgreich kopiert. Größe: {new FileInfo(newFile).Length} bytes");
                    Log?.Information("Datei '" + path + "' wurde in Druckverzeichnis kopiert: " + newFile);
                }
                catch(Exception ex)
                {
                    Log?.Error("Es ist ein Fehler beim Erstellen des temporären Druckverzeichnisses aufgetreten! Fehler: {ex}", ex);
                }
            }
            else if (!fileExists)
            {
                Log?.Warning($"Die Datei \"{path}\" existiert nicht (auch nach {maxRetries * 100}ms Wartezeit)!");
            }
            else
            {
                Log?.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden!");
            }
        }
        else
            Log?.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden, da keine Druckereinstellungen vorhanden sind!");
    }

    public static void DateiDrucken(CheckPfad set, string path, Logger? Log = null)
    {
        if (set?.Print == true && !string.IsNullOrWhiteSpace(set.Printer))
        {
            // Check if file exists with retry logic for UNC/network paths
            var fileExists = File.Exists(path);
            var retryCount = 0;
            var maxRetries = 50; // 5 seconds max wait
            // The first check happens before the loop, so a file that is present at once causes no
            // wait and no debug entry.
            while (!fileExists && retryCount < maxRetries)
            {
                Thread.Sleep(100);
                fileExists = File.Exists(path);
                retryCount++;
            }
            
            if (retryCount > 0)
                Log?.Debug($"Datei erst nach {retryCount * 100}ms verfügbar: {path}");
            
            if (fileExists && OperatingSystem.IsWindows() && System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Contains(set.Printer))
            {

                //Copy the file to printer directory
                string tempDir = string.Empty;
                string newFile = string.Empty;
                try
                {
                    // Printing directory in C:\ per customer request
                    var printRoot = "C:\\AnhangExporter-Print";
                    var printerDir = SanitizePrinterName(set.Printer!);
                    tempDir = Path.Combine(printRoot, printerDir);

                    if (!Directory.Exists(printRoot))
                        Directory.CreateDirectory(printRoot);

                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                        Log?.Information("Druckerverzeichnis erstellt: " + tempDir);
                    }

                    // Add timestamp to filename to avoid conflicts if printing the same filename
                    var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                    newFile = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(path) + "-" + timestamp + ".pdf");
                    Log?.Information($"Kopiere Datei von '{path}' nach '{newFile}' für Druckvorgang");
                    File.Copy(path, newFile, true);
                    Log?.Information($"Datei erfolgreich kopiert. Größe: {new FileInfo(newFile).Length} bytes");
                }
                catch(Exception ex)
                {
                    Log?.Error(ex, "Es ist ein Fehler beim Erstellen des temporären Druckverzeichnisses aufgetreten! Fehler: {ex}", ex);
                    // Stops after a failed copy, so neither the success messages nor the cleanup
                    // run.
                    return;
                }

                Log?.Information("Datei '" + path + "' wurde in Druckverzeichnis kopiert: " + newFile);

                Log?.Information("Die Datei wird vom AnhangExporter Print Service gedruckt (Drucker: " + set.Printer + ")");

                // Cleanup old print files
                CleanupOldPrintFiles(tempDir, Log);
            }
            else if (!fileExists)
            {
                Log?.Warning($"Die Datei \"{path}\" existiert nicht (auch nach {maxRetries * 100}ms Wartezeit)!");
            }
            else
            {
                Log?.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden!");
            }
        }
        else
            Log?.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden, da keine Druckereinstellungen vorhanden sind!");
    }

    /// <summary>
    /// Sanitizes printer name for use as directory name by removing invalid path characters.
    /// </summary>
    private static string SanitizePrinterName(string printerName)
    {
        // A blank name maps to a fixed folder name so Path.Combine never gets an empty segment.
        if (string.IsNullOrWhiteSpace(printerName))
            return "default_printer";

        // Remove invalid path chars and replace with underscore
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = printerName;
        foreach (var c in invalidChars)
            sanitized = sanitized.Replace(c, '_');
        
        // Additional safety replacements
        sanitized = sanitized.Replace(" ", "_");
        sanitized = sanitized.Replace(".", "_");
        sanitized = sanitized.Replace(",", "_");
            
        return sanitized;
    }

    /// <summary>
    /// Cleans up old PDF files from the printing directory.
    /// </summary>
    private static void CleanupOldPrintFiles(string directory, Logger? Log = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return;

            // Delete files older than 1 hour
            var files = Directory.GetFiles(directory, "*.pdf")
                                 .Where(f => File.GetCreationTime(f) < DateTime.Now.AddHours(-1))
                                 .ToArray();

            foreach (var file in files)
            {
                // Each delete is caught on its own, so a file that is still locked is logged and
                // skipped without stopping the rest.
                try
                {
                    File.Delete(file);
                    Log?.Information("Alte Druckdatei gelöscht: " + file);
                }
                catch (Exception ex)
                {
                    Log?.Warning("Konnte alte Druckdatei nicht löschen: " + file + " - " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Log?.Warning("Fehler beim Aufräumen alter Druckdateien: " + ex.Message);
        }
    }
}
