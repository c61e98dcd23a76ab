using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using Ionic.Zip;
using Serilog.Core;

namespace AnhangExporter.Core
{
    public class ExportService
    {
        public Logger Log { get; set; }

        public ExportService(Serilog.Core.Logger log)
        {
            this.Log = log;
        }

        /// <summary>
        /// Liefert den reinen Dateinamen (ohne Verzeichnisanteile) des Originalnamens
        /// </summary>
        private static string GetExportFileName(string originalName)
        {
            var name = Path.GetFileName(originalName);
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Trim('.').Length == 0)
                return string.Empty;
            return name;
        }

        /// <summary>
        /// Exportiert alle relevanten Runtime Informationen
        /// </summary>
        /// <param name="fileInfo">Die zu exportierende Datei</param>
        /// <returns></returns>
        public List<(bool isSuccess, bool isExported, string message)> Export(FileInfo fileInfo,
            CheckPfad checkPfad)
        {
            Log.Information("Starte Export für " + fileInfo.FullName);
            if (!File.Exists(fileInfo.FullName))
            {
                Log.Error("Die zu lesende Datei \"" + fileInfo.FullName + "\" existiert nicht mehr!");
                return new List<(bool isSuccess, bool isExported, string message)>
                    { ( false, false, "Die zu lesende Datei \"" + fileInfo.FullName + "\" existiert nicht mehr!" ) };
            }

            var (isLoaded,settings,loadMsg) = AnhangExporterSettings.Load();
            if (!isLoaded)
            {
                Log.Error("Einstellungen konnten nicht geladen werden: " + loadMsg);
                return new List<(bool isSuccess, bool isExported, string message)>
                    { ( false, false, "Einstellungen konnten nicht geladen werden: " + loadMsg ) };
            }
            Thread.Sleep(500);
            //Ermitteln des XML Datei Namen/Pfad
            var xmlFilePath = Path.Combine(settings.XmlDir, checkPfad.GetLogName() + ".xml");
            if (!Directory.Exists(settings.XmlDir))
            {
                var (isSuccess, xmlDir) = CheckPfad.EnsureCreateDirectory(settings.XmlDir);
                if (!isSuccess)
                {
                    Log.Error($"Das XML Verzeichnis ({settings.XmlDir}) konnte nicht erstellt werden: " + xmlDir);
                    return new List<(bool isSuccess, bool isExported, string message)>
                        { ( false, false, "Das XML Verzeichnis konnte nicht erstellt werden: " + xmlDir ) };
                }
            }

            if (!File.Exists(xmlFilePath))
            {
                try
                {
                    File.WriteAllText(xmlFilePath, "");
                }
                catch (Exception e)
                {
                    Log.Error("Konnte XML Datei nicht erstellen: " + e.Message);
                    return new List<(bool isSuccess, bool isExported, string message)>
                        { ( false, false, "Konnte XML Datei nicht erstellen: " + e.Message ) };
                }
            }

            //Falls der Export Pfad nicht gesetzt ist, wird der Standard Pfad setzen
            if (string.IsNullOrWhiteSpace(checkPfad.Export))
                checkPfad.Export = settings.StandardExportPfad;

            DavidEmailFile parsedEmail = null;
            try
            {
                parsedEmail = new DavidEmailFile(Path.GetFileNameWithoutExtension(fileInfo.FullName), fileInfo.DirectoryName, true);
            }
            catch (Exception e)
            {
                return new List<(bool isSuccess, bool isExported, string message)>
                {
                    (false, false, "Fehler beim lesen der David Dateien: " + e.ToString())
                };
            }

            lock (parsedEmail)
            {
                //Validation
                if (parsedEmail.Attachements.Count < 1)
                {
                    return new List<(bool isSuccess, bool isExported, string message)>
                        { (true, false, "Es wurden keine zu exportierenden Dateianhänge gefunden!") };
                }

                var res = new List<(bool isSuccess, bool isExported, string message)>();
                //Jeden Anhang einzeln auswerten
                foreach (var attachementFile in parsedEmail.Attachements)
                {
                    if (!settings.ExportFileTypes.Any(x =>
                            x.Equals(attachementFile.OriginalFileType, StringComparison.OrdinalIgnoreCase)))
                    {
                        res.Add((true, false,
                            $"Die Datei \"{attachementFile.FileInfo.FullName}\" ({attachementFile.OriginalName}) passt zu keinem Export Typen"));
                        continue;
                    }

                    var (isSucc, isExported, msg) =
                        WrittenFile.HasBeenExported(attachementFile, xmlFilePath, settings.ZeitraumZeitBeschränkung);
                    if (!isSucc)
                    {
                        res.Add((true, false, msg));
                        continue;
                    }

                    if (isExported)
                    {
                        Log.Information(msg);
                        res.Add((true, false, msg));
                        continue;
                    }

                    Log.Information(msg);

                    var contentFileEnding = settings.ExportFileTypes.First(x =>
                        x.Equals(attachementFile.OriginalFileType, StringComparison.OrdinalIgnoreCase));
                    if (attachementFile.OriginalFileType.Equals(contentFileEnding,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        var exportToPath = "";
                        var originalFileName = GetExportFileName(attachementFile.OriginalName);
                        if (settings.OriginalNamen && !string.IsNullOrWhiteSpace(originalFileName))
                            exportToPath = Path.Combine(checkPfad.Export, originalFileName);
                        else
                            exportToPath = Path.Combine(checkPfad.Export, Path.GetFileNameWithoutExtension(attachementFile.FileInfo.FullName) + attachementFile.OriginalFileType);

                        List<string> writtenFiles = new List<string>();
                        string errorrMsg = string.Empty;
                        //Prüfen, ob es eine ZIP Datei ist und ist einstellung #unzip = 1#
                        if (attachementFile.OriginalFileType.ToUpper().Equals(".zip", StringComparison.OrdinalIgnoreCase) && settings.UnpackZip)
                        {
                            var (extisSucc, files, extMsg) = UnpackZip(attachementFile.FileInfo.FullName, checkPfad.Export, settings.ExportFileTypes);
                            if (extisSucc)
                            {
                                Log.Information(extMsg);
                                writtenFiles.AddRange(files);

                            }
                            else
                            {
                                errorrMsg = extMsg;
                                Log.Warning(extMsg);
                            }
                        }
                        else
                        {
                            var (copyIssucc, exportTo, copyMsg) = DefaultCopy(attachementFile.FileInfo.FullName, exportToPath);
                            if (copyIssucc)
                            {
                                writtenFiles.Add(exportTo);
                                if (checkPfad.Print && !string.IsNullOrWhiteSpace(checkPfad.Printer) &&
                                    attachementFile.OriginalFileType.EndsWith(".pdf",
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    Log.Information("Druck wird gestartet...");
                                    try
                                    {
                                        FileErweiterung.DateiDrucken(checkPfad, attachementFile.FileInfo.FullName,Log);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("Es ist ein Fehler beim drucken auftreten. Fehler: {ex}", e);
                                        errorrMsg = "Es ist ein Fehler beim drucken auftreten. Fehler: " + e.Message;
                                    }
                                }
                            }
                            else
                            {
                                errorrMsg = copyMsg;
                            }
                        }

                        if (writtenFiles.Count > 0 && string.IsNullOrWhiteSpace(errorrMsg))
                        {
                            foreach (var exportTo in writtenFiles)
                            {
                                var w = WrittenFile.FromDavidAttachement(attachementFile, exportTo);

                                var (isAppended, appendMsg) = AnhangExporter.Core.Serialization.XMLWriter.ListAppend<WrittenFile>(w, xmlFilePath);
                                if (!isAppended)
                                    Log.Warning(
                                        $"Die Datei \"{attachementFile.FileInfo.FullName}\" wurde nach \"{exportToPath}\" exportiert, es gab aber einen Fehler beim schreiben der XML Datei! Fehler: {appendMsg}");
                                res.Add((true, true,
                                    $"Die Datei \"{attachementFile.FileInfo.FullName}\"  wurde erfolgreich nach \"{exportToPath}\" exportiert"));
                            }
                        }
                        else
                        {
                            res.Add((false, false, errorrMsg));
                        }
                    }
                }

                return res;
            }
        }

        
        /// <summary>
        /// Exportiert den DatenAnhang
        /// </summary>
        /// <param name="attachment">Der zu extraktirende Anhang</param>
        /// <param name="settings">Die Einstellung, welcher über alle Klassen gezogen werden sollen</param>
        /// <param name="pfad">Der spätere CMD Pfad Check beim Ausführen (mit export, pdf Anzahl usw)</param>
        /// <returns></returns>
        public (bool isSuccess, bool isExported, string message) Export(DavidAttachementFile attachment, AnhangExporterSettings settings, CheckPfad pfad)
        {
            if (string.IsNullOrEmpty(pfad.Export))
            {
                pfad.Export = settings.StandardExportPfad;
            }

            var exportToPath = "";
            var originalFileName = GetExportFileName(attachment.OriginalName);
            if (settings.OriginalNamen && !string.IsNullOrWhiteSpace(originalFileName))
                exportToPath = Path.Combine(pfad.Export, originalFileName);
            else
                exportToPath = Path.Combine(pfad.Export,
                    Path.GetFileNameWithoutExtension(attachment.FileInfo.FullName) + attachment.OriginalFileType);

            var xmlFile = Path.Combine(settings.XmlDir, pfad.GetLogName() + ".xml");

            (bool isSucc, string msg)resSucc;

            if (attachment.OriginalFileType.ToUpper().Equals("ZIP", StringComparison.OrdinalIgnoreCase) && settings.UnpackZip)
            {
                resSucc = UnpackZipold(attachment.FileInfo.FullName, pfad.Export, settings.ExportFileTypes);
                if (resSucc.isSucc)
                    Log.Information(resSucc.msg);
                else
                    Log.Warning(resSucc.msg);
            }
            else
            {
                resSucc = DefaultCopyold(attachment.FileInfo.FullName, exportToPath);
            }
            if (resSucc.isSucc)
            {
                var w = WrittenFile.FromDavidAttachement(attachment, exportToPath);

                var (isAppended, appendMsg) = AnhangExporter.Core.Serialization.XMLWriter.ListAppend<WrittenFile>(w, xmlFile);
                if (!isAppended)
                    Log.Warning($"Die Datei \"{attachment.FileInfo.FullName}\" ({attachment.OriginalName}) wurde exportiert, es gab aber einen Fehler beim schreiben der XML Datei! Fehler: {appendMsg}");

                return (true, true, $"Die Datei \"{attachment.FileInfo.FullName}\" ({attachment.OriginalName}) wurde erfolgreich exportiert");
            }
            else
            {
                return (false, false, resSucc.msg);
            }
        }

        /// <summary>
        /// Extrahiert eine ZIP Datei nach einem Filter in das Zielverzeichnis
        /// </summary>
        /// <param name="file">Die Quelldatei</param>
        /// <param name="targetDir">Das Ziel</param>
        /// <param name="filter">Ein Filter, nach Dateierweiterungen</param>
        /// <returns></returns>
        public (bool isSuccess, List<string> movedFiles, string msg) UnpackZip(string file, string targetDir, List<string> filter = null,
            CheckPfad checkPfad = null)
        {
            using (ZipFile zip = ZipFile.Read(file))
            {
                //Ein temporäres Verzeichnis erstellen

                var tmpDirRes = FileErweiterung.CreateTempDirOld();
                if (tmpDirRes.isSucc)
                    zip.TempFileFolder = tmpDirRes.dir;
                //Extrahiere den gefilterten Inhalt in das temporäre Verzeichnis
                tmpDirRes = FileErweiterung.CreateTempDirOld();
                if (tmpDirRes.isSucc)
                {
                    zip.ExtractAll(tmpDirRes.dir);
                    if (checkPfad != null)
                    {
                        if (checkPfad.Print && !string.IsNullOrWhiteSpace(checkPfad.Printer))
                        {
                            FileErweiterung.PrintRecursive(tmpDirRes.dir, checkPfad,Log);
                        }
                    }

                    //Verschieben des Inhaltes in das entsprechende Zielverzeichnis
                    var moveRes = FileErweiterung.MoveRecursiveOld(tmpDirRes.dir, targetDir, filter);
                    //Löschen der Temp Dateien
                    Directory.Delete(tmpDirRes.dir, true);
                    if (!moveRes.isSucc)
                        return (false, moveRes.writtenFiles, moveRes.msg);
                    return (true, moveRes.writtenFiles, "Erfolgreich ZIP extrahiert");
                }
                else
                {
                    return (false, new List<string>(), "Konnte temporäres Verzeichnis nicht erstellen");
                }
            }
        }

        public (bool isSucc, string msg) UnpackZipold(string file, string targetDir, List<string> filter = null)
        {
            using (ZipFile zip = ZipFile.Read(file))
            {
                //Ein temporäres Verzeichnis erstellen

                var tmpDirRes = FileErweiterung.CreateTempDirOld();
                if (tmpDirRes.isSucc)
                    zip.TempFileFolder = tmpDirRes.dir;
                //Extrahiere den gefilterten Inhalt in das temporäre Verzeichnis
                tmpDirRes = FileErweiterung.CreateTempDirOld();
                if (tmpDirRes.isSucc)
                {
                    zip.ExtractAll(tmpDirRes.dir);
                    //Verschieben des Inhaltes in das entsprechende Zielverzeichnis
                    FileErweiterung.MoveRecursiveOld(tmpDirRes.dir, targetDir, filter);
                    //Löschen der Temp Dateien
                    Directory.Delete(tmpDirRes.dir, true);
                    return (true, "Erfolgreich ZIP extrahiert");
                }
                else
                {
                    return (false, "Konnte temporäres Verzeichnis nicht erstellen");
                }
            }
        }

        /// <summary>
        /// Kopiert eine Datei in das Zielverzeichnis. Es wird hier versucht, is "Datei bereits in benutzung" aufgefangen,
        /// wenn der Kopiervorgang nicht gelungen ist.
        /// Ist die Datei an dem Zielort bereits vorhanden, wird der interne Index erhöht
        /// </summary>
        /// <param name="from">Die zu kopierende Datei</param>
        /// <param name="to">Der Zielort</param>
        /// <returns></returns>
        public (bool isSucc, string exportTo, string msg) DefaultCopy(string from, string to, int tries = 20, int timeout = 100)
        {
            try
            {
                //Prüfen ob die neue Datei 1. Nicht existiert oder 2. überschrieben werden kann/nicht in Benutzung ist
                var (isSucces, fname, foundMe) = FileErweiterung.FindSuitableFileNameOld(to);
                if (!isSucces)
                {
                    return (false, string.Empty, foundMe);
                }

                to = fname;
                Exception lastError = null;

                int currentTry = 0;
                while (currentTry <= tries)
                {
                    try
                    {
                        System.IO.File.Copy(from, to, true);
                        return (true, to, $"Datei \"{from}\" erfolgreich nach \"{to}\" kopiert");
                    }
                    catch (Exception e)
                    {
                        lastError = e;
                        currentTry++;
                        Thread.Sleep(timeout);
                    }
                }

                return (false, string.Empty, lastError.Message);
            }
            catch (Exception e)
            {
                return (false, string.Empty, e.Message);
            }
        }

        /// <summary>
        /// Kopiert eine Datei in das Zielverzeichnis. Es wird hier versucht, is "Datei bereits in benutzung" aufgefangen,
        /// wenn der Kopiervorgang nicht gelungen ist
        /// </summary>
        /// <param name="from">Die zu kopierende Datei</param>
        /// <param name="to">Der Zielort</param>
        /// <returns></returns>
        public (bool isSucc, string msg) DefaultCopyold(string from, string to, int tries = 20, int timeout = 100)
        {
            try
            {
                //Prüfen ob die neue Datei 1. Nicht existiert oder 2. überschrieben werden kann/nicht in Benutzung ist
                var fileCheck = FileErweiterung.FindSuitableFileNameOld(to);
                if (!fileCheck.isSucc)
                {
                    return (false, fileCheck.foundMe);
                }

                to = fileCheck.fname;


                Exception lastError = null;

                int currentTry = 0;
                while (currentTry <= tries)
                {
                    try
                    {
                        System.IO.File.Copy(from, to, true);
                        return (true, $"Datei \"{from}\" erfolgreich nach \"{to}\" kopiert");
                    }
                    catch (Exception e)
                    {
                        lastError = e;
                        currentTry++;
                        Thread.Sleep(timeout);
                    }
                }

                return (false, lastError.Message);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
