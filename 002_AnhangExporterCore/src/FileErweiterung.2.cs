using Serilog.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using PDFtoPrinter;
using System.IO;

namespace AnhangExporter.Core
{
    public class FileErweiterung
    {
        /// <summary>
        /// Path.GetDirectoryName returns null for a root path, so a root path makes this check
        /// throw.
        /// </summary>
        private static bool IsFileNameValid(string file)
        {
            foreach (var c in Path.GetInvalidPathChars())
            {
                if (Path.GetDirectoryName(file).Contains(c)) return false;
            }
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                if (Path.GetFileName(file).Contains(c)) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns (success, name, message) instead of throwing.
        /// </summary>
        public static (bool, string, string) FindSuitableFileNameOld(string file)
        {
            try
            {
                // A free name is returned at once without any character check; the check only runs
                // when the file already exists.
                if (!File.Exists(file)) return (true, file, "Die Datei war noch nicht vorhanden und kann so geschrieben werden");
                if (!IsFileNameValid(file))
                {
                    return (false, "", "Der Dateiname enthält verbotene Zeichen");
                }
                var erweiterung = Path.GetExtension(file);
                for (long i = 1; i < Int64.MaxValue; i++)
                {
                    // String.Replace changes every occurrence of the extension, not only the last
                    // one: "a.pdf.x.pdf" becomes "a_1.pdf.x_1.pdf".
                    var neues = file.Replace(erweiterung, $"_{i}{erweiterung}");
                    if (!File.Exists(neues))
                    {
                        return (true, neues, "Passenden Dateinamen gefunden");
                    }
                }
                return (false, "", "Es konnte kein passender Dateiname gefunden werden");
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }

        }

        /// <summary>
        /// Adds "_1", "_2", … before the extension until the name is free, e.g. "report.pdf"
        /// becomes "report_1.pdf". There is no check between the test and the later write, so
        /// another writer can take the name in between.
        /// </summary>
        public static string FindSuitableFileName(string file)
        {
            if (!File.Exists(file)) return file; 
            var erweiterung = Path.GetExtension(file);
            for (long i = 1; i < Int64.MaxValue; i++)
            {
                // With an empty extension Replace throws, so a file without an extension that
                // already exists fails here.
                var neues = file.Replace(erweiterung, $"_{i}{erweiterung}");
                if (!File.Exists(neues))
                {
                    return neues;
                }
            }
           
            return file;
        }
        /// <summary>
        /// Verschiebt Dateien rekursiv in einen neuen Ordner
        /// </summary>
        /// <param name="from">Ausgangsverzeichnis</param>
        /// <param name="to">Zielverzeichnis</param>
        /// <param name="typeFilter">Dateifilter</param>
        /// <returns>Dateirückgabe (true/false),  Liste von Dateinamen (Liste), Meldung</returns>
        public static (bool, List<string>, string) MoveRecursiveOld(string from, string to, List<string> typeFilter = null)
        {
            try
            {
                List<string> ret = new List<string>();
                foreach (var dt in Directory.GetFiles(from))
                {
                    FileInfo inf = new FileInfo(dt);
                    if (typeFilter != null)
                    {
                        if (!typeFilter.Any(x => x.Equals(Path.GetExtension(inf.FullName), StringComparison.OrdinalIgnoreCase)))
                            continue;
                    }
                    var np = FindSuitableFileNameOld(Path.Combine(to, inf.Name));
                    if (np.Item1)
                    {
                        // Only the file name of the free name is kept and put back under the
                        // target folder.
                        var loc = Path.Combine(to, Path.GetFileName(np.Item2));
                        File.Move(inf.FullName, loc);
                        ret.Add(loc);
                    }
                    else return (false, new List<string>(), "Es konnte kein passender Dateiname zum verschieben gefunden werden");
                }
                List<(bool, List<string>, string)> results = new List<(bool, List<string>, string)>();
                foreach (var dt in Directory.GetDirectories(from))
                {
                    DirectoryInfo inf = new DirectoryInfo(Path.Combine(from, dt));
                    // The filter is not passed on, so files of every type in subfolders are moved.
                    // A failure in a subfolder returns an empty list, even though files may
                    // already have been moved.
                    var re = MoveRecursiveOld(inf.FullName, to, null);
                    results.Add(re);
                }
                if (results.Any(x => !x.Item1))
                {
                    return (false, new List<string>(), "Fehler beim rekursiven kopieren der Dateien");
                }
                return (true, ret, "Dateien erfolgreich verschoben");
            }
            catch (Exception ex)
            {
                return (false, new List<string>(), ex.Message);
            }
        }

        public static string Copy(string from, string to)
        {
            // The free name is chosen here again, even when the caller already chose one; if the
            // source is missing nothing is copied, but the path is still returned.
            var finalPath = FindSuitableFileName(to);
            if (File.Exists(from))
            {
                File.Copy(from, finalPath);
            }
            return finalPath;
        }

        /// <summary>
        /// Copies matching files from all subfolders flat into toDir. Returns source path → target
        /// path. With no filter (null or empty) nothing is copied, because Any on an empty list is
        /// false.
        /// </summary>
        public static Dictionary<string, string> CopyRecursive(string fromDir, string toDir, List<string> typeFilter = null)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            if(typeFilter==null) typeFilter = new List<string>();
            List<string> resu = new List<string>();
            foreach (var file in Directory.GetFiles(fromDir))
            {
                if (typeFilter.Any(x => x.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase)))
                {
                    var des = FindSuitableFileName(Path.Combine(toDir,Path.GetFileName(file)));
                    ret.Add(file, Copy(file, des));
               }
            }
            foreach(var dir in Directory.GetDirectories(fromDir))
            {
                foreach (var dt in CopyRecursive(dir, toDir, typeFilter))
                {
                    // Source paths are unique, so this check only guards against duplicates.
                    if(!ret.ContainsKey(dt.Key))
                        ret.Add(dt.Key, dt.Value);
                }
            }
            return ret;
        }
        public static (bool, string, string) CreateTempDirOld()
        {
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                while (Directory.Exists(tempDir))
                    tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tempDir);
                return (true, tempDir, "Temporäres Verzeichnis erfolgreich erstellt");
            }
            catch (Exception ex)
            {
                return (false, "", ex.Message);
            }

        }

        public static string CreateTempDir()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            while (Directory.Exists(tempDir))
                tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Only the top level uses the logger, because the recursive call does not pass Log on, so
        /// print errors in subfolders are not logged.
        /// </summary>
        public static void PrintRecursive(string directory,  CheckPfad settings, Logger Log = null)
        {
            if (settings.Print && !String.IsNullOrWhiteSpace(settings.Printer))
            {
                foreach(var file in Directory.GetFiles(directory))
                {
                    if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            FileErweiterung.DateiDrucken(settings, file);
                        }
                        catch (Exception ex)
                        {
                            if(Log != null)
                            {
                                Log.Error("Es ist ein Fehler beim Drucken der Datei " + file + " aufgetreten! Fehler: {ex}", ex);
                            }   
                        }               
                    }
                }

                foreach(var dir in Directory.GetDirectories(directory))
                {
                    FileErweiterung.PrintRecursive(dir, settings);
                }
            }
        }

        /// <summary>
        /// The PDF is printed from a copy in a fresh temporary folder named "AnhangExporter-…", so
        /// the printer never reads the original file.
        /// </summary>
        public static void DateiDrucken(CheckPfad set, string path, Logger Log = null)
        {
            if (set.Print && !String.IsNullOrWhiteSpace(set.Printer))
            {
                // If the file is missing or the printer is not installed, nothing is printed and
                // nothing is logged.
                if (File.Exists(path) && PrinterSettings.InstalledPrinters.Cast<String>().Contains(set.Printer))
                {

                    string directory = string.Empty;
                    string tempDir = string.Empty;

                    try
                    {
                        // The loop starts with an empty name and draws random names until one does
                        // not yet exist.
                        while (string.IsNullOrWhiteSpace(directory) || Directory.Exists(directory))
                        {
                            directory = Path.Combine(Path.GetTempPath(), "AnhangExporter-" + Path.GetRandomFileName());
                        }
                        var x = Directory.CreateDirectory(directory);
                        // The copy always gets a ".pdf" extension, whatever the source extension
                        // was.
                        tempDir = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + ".pdf");
                    }
                    catch (Exception ex)
                    {
                        if (Log != null)
                        {
                            Log.Error("Es ist ein Fehler beim Erstellen des temporären Verzeichnisses aufgetreten! Fehler: {ex}", ex);
                        }
                    }
                    // Only a copy made here is deleted afterwards, so an existing file with the
                    // same name is never removed.
                    bool isTempFile = false;
                    if (!File.Exists(tempDir))
                    {
                        File.Copy(path, tempDir);
                        isTempFile = true;
                    }
                    else
                    {
                        if (Log != null)
                        {
                            Log.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden, da eine Datei mit dem selben Namen bereits existiert!");
                        }
                    }
                    if (Log != null)
                    {
                        Log.Information($"\"{path}\" ({tempDir}) wird gedruckt...");
                    }
                    var Printer = new PDFtoPrinterPrinter();

                    try
                    {
                        
                        Printer.Print(new PrintingOptions(set.Printer, tempDir)).GetAwaiter().GetResult();

                    }
                    catch (Exception ex)
                    {
                        if (Log != null)
                        {
                            Log.Error("Es ist ein Fehler beim Drucken der Datei \"" + path + "\" aufgetreten! Fehler: {ex}", ex);
                        }
                    }
                    // This success message is also written after a print error that was caught
                    // above.
                    if (Log != null)
                    {
                        Log.Information($"\"{path}\" ({tempDir}) wurde erfolgreich gedruckt!");
                    }

                    // The whole temporary folder is deleted as well, together with anything left
                    // in it.
                    try
                    {
                        if (isTempFile && File.Exists(tempDir))
                        {
                            File.Delete(tempDir);
                        }
                        if (Directory.Exists(directory))
                        {
                            System.IO.Directory.Delete(directory, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Log != null)
                        {
                            Log.Error("Es ist ein Fehler beim Löschen des temporären Verzeichnisses aufgetreten! Fehler: {ex}", ex);
                        }
                    }
                }
            }
            else
            {
                if (Log != null)
                {
                    Log.Warning("Die Datei \"" + path + "\" konnte nicht gedruckt werden, da keine Druckereinstellungen vorhanden sind!");
                }
            }

            

        }
    }
}
