/*
 * Exports mail attachments to a configured folder and keeps an XML record of what was written. The
 * FileInfo overload of Export drives the full run: it loads the settings, makes sure the XML
 * record file exists, reads the mail's attachments and filters them by configured file type. It
 * then skips any attachment whose latest record falls inside the time limit, copies the rest with
 * DefaultCopy or unpacks ZIPs with UnpackZip, may print PDFs, and appends one record per written
 * path. The attachment overload takes a shorter route through the older helpers, with no duplicate
 * check and no printing. Between calls the service keeps only its logger, and it loads the
 * settings anew on each run.
 */
using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using Serilog;
using Serilog.Core;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Stellt zentrale Methoden zum Exportieren und Verarbeiten von E-Mail-Anhängen bereit (inkl. XML-Protokollierung, Kopieren, ZIP-Entpacken, Drucken)
    /// </summary>
    /// <remarks>
    /// Die Klasse bündelt das Verhalten für "Export"-Vorgänge. Sie soll <see cref="Program"/> entlasten und eine sowohl für Console-Mode als auch für Service/Tray-Mode ausgelegte API bereitstellen.
    /// </remarks>
    /// <param name="log">Logger-Instanz.</param>
    [SupportedOSPlatform("windows")]
    public class ExportService(Logger log)
    {
        /// <summary>
        /// Every log call in this class goes through this property, and the print helpers receive
        /// it too, so replacing it redirects all later output.
        /// </summary>
        public Logger Log { get; set; } = log;

        /// <summary>
        /// Kopiert eine Datei nach Ziel, falls nötig mit angehängter Endung
        /// </summary>
        /// <param name="from">Ausgangsdatei</param>
        /// <param name="to">Ziel</param>
        /// <param name="tries">Anzahl an Versuchen</param>
        /// <param name="timeout">Timeout zwischen Versuchen</param>
        /// <returns>Erfolg, Zielpfad, ggf. Fehlermeldungen</returns>
        public (bool, string, string) DefaultCopy(string from, string to, int tries = 20, int timeout = 100)
        {
            // Any exception from the name lookup is caught below and returned as the message, so
            // callers get a tuple and never an exception.
            try
            {
                //erstmal schauen welcher Name für die Datei freie ist
                (bool change, string toadj, string showtostring) = to.FindSuitableFileNameOld();
                // FindSuitableFileNameOld picks the final target name; when it reports no usable
                // name, nothing is copied and its message is returned as the error.
                if (change == false)
                {
                    return (false, string.Empty, showtostring);
                }
                else to = toadj;

                //jetzt die Datei an die richtige Stelle kopieren
                Exception? ex = null;
                int i = 0;
                // The loop runs while i <= tries, so the default tries = 20 gives 21 copy
                // attempts. After each failure, including the last, it pauses for timeout
                // milliseconds, which adds up to about 2.1 seconds of waiting at the defaults
                // before it gives up.
                while (i <= tries)
                {
                    try
                    {
                        // Overwrite is on, so if the chosen name gets taken between the lookup and
                        // this call, the existing file is replaced and the copy does not fail.
                        File.Copy(from, to, true);
                        return (true, to, $"Datei \"{from}\" erfolgreich nach \"{to}\" kopiert");
                    }
                    catch (Exception KopierFehler)
                    {
                        ex = KopierFehler;
                        Thread.Sleep(timeout);
                        i++;
                    }
                }
                // Only the last exception's message is reported; a negative tries skips the loop
                // entirely and yields the fallback text.
                return (false, string.Empty, ex?.Message ?? "Unbekannter Fehler");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }
        }

        ///<summary>
        ///Exportiert die Anhänge einer David XML/MHT Datei nach eingestelltem Pfad
        /// </summary>
        /// <param name="fileInfo">Dateiinfo</param>
        /// <param name="checkPfad">CheckPfad mit Infos</param>
        public List<(bool moveon, bool wasFound, string message)> Export(FileInfo fileInfo, CheckPfad checkPfad)
        {
            // Each result tuple tells the caller whether to go on (moveon) and whether an
            // attachment was actually exported (wasFound); every early return in this method
            // yields a single tuple with moveon false.
            Log.Information("Starte Export für " + fileInfo.FullName);
            if (!File.Exists(fileInfo.FullName))
            {
                Log.Error("Die zu lesende Datei \"" + fileInfo.FullName + "\" existiert nicht mehr!");
                return [(false, false, "Die zu lesende Datei \"" + fileInfo.FullName + "\" existiert nicht mehr!")];
            }
            //Settings sind vorhanden und wurden gelesen
            (bool created, AnhangExporterSettings? settings, string errormessage) = AnhangExporterSettings.Load();
            // The settings are loaded anew on each call and are not kept by the service.
            if (!created)
            {
                Log.Error("Einstellungen konnten nicht geladen werden: " + errormessage);
                return [(false, false, "Einstellungen konnten nicht geladen werden: " + errormessage)];
            }

            // Because created is true here, the null-forgiving operator relies on Load returning a
            // non-null settings object whenever it reports success.
            AnhangExporterSettings useSettings = settings!;

            //kurz warten falls Datei gerade noch ein save process ist
            Thread.Sleep(500);

            //lese xml oder erstelle es falls es nicht existiert
            string writtenfiles = Path.Combine(useSettings.XmlDir, checkPfad.GetLogName() + ".xml");

            //EnsureCreateDirectory
            if (!Directory.Exists(useSettings.XmlDir))
            {
                (bool worked, string errormess) = CheckPfad.EnsureCreateDirectory(useSettings.XmlDir);
                if (!worked)
                {
                    Log.Error("Das XML Verzeichnis (" + useSettings.XmlDir + ") konnte nicht erstellt werden: " + errormess);
                    return [(false, false, "Das XML Verzeichnis konnte nicht erstellt werden: " + errormess)];
                }
            }
            //wenn die Datei nicht existiert wird sie erstellt, sonst werden die einträge gelesen
            if (!File.Exists(writtenfiles))
            {
                try
                {
                    // An empty file is written so that later reads of the record list have a file
                    // to open. The file name is built from XmlDir and the CheckPfad's log name, so
                    // each CheckPfad with its own log name keeps a separate list.
                    File.WriteAllText(writtenfiles, "");
                }
                catch (Exception ex)
                {
                    Log.Error("Konnte XML Datei nicht erstellen: " + ex.Message);
                    return [(false, false, "Konnte XML Datei nicht erstellen: " + ex.Message)];
                }
            }

            if (string.IsNullOrWhiteSpace(checkPfad.Export))
            {
                // This writes the default export folder back into the caller's CheckPfad object,
                // so the change stays in place after the call returns.
                checkPfad.Export = useSettings.StandardExportPfad;
            }

            //lese Datei in david object
            DavidEmailFile email;
            try
            {
                string dir = fileInfo.DirectoryName ?? "";
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return [(false, false, "Verzeichnis der Datei ist leer oder null")];
                }
                // The mail is opened by its base name and folder, so for "C:\in\mail1.xml" the
                // reader receives "mail1" and "C:\in"; any failure is returned with the full
                // exception text.
                email = new DavidEmailFile(Path.GetFileNameWithoutExtension(fileInfo.FullName), dir, true);
            }
            catch (Exception ex)
            {
                return [(false, false, "Fehler beim lesen der David Dateien: " + ex.ToString())];
            }
            //Anhang exportieren
            lock (email)
            {
                //wenn keine Anhänge, dann nichts zu tun
                if (email.Attachements.Count < 1)
                {
                    // No attachments counts as a finished run: moveon is true and wasFound is
                    // false.
                    return [(true, false, "Es wurden keine zu exportierenden Dateianhänge gefunden!")];
                }
                List<(bool moveon, bool wasFound, string message)> messages = [];
                foreach (DavidAttachementFile attachementFile in email.Attachements)
                {
                    //nur diese Dateitypen in das Export Verzeichnis kopieren
                    if (!(useSettings.ExportFileTypes.Any(x => x.Equals(attachementFile.OriginalFileType, StringComparison.OrdinalIgnoreCase))))
                    {
                        messages.Add((true, false, $"Die Datei \"{attachementFile.FileInfo?.FullName}\" ({attachementFile.OriginalName}) passt zu keinem Export Typen"));
                        continue;
                    }
                    (bool worked, bool alreadythere, string message) hasBeen = WrittenFile.HasBeenExported(attachementFile, writtenfiles, useSettings.ZeitraumZeitBeschränkung);
                    if (!hasBeen.worked)
                    {
                        messages.Add((true, false, hasBeen.message));
                        continue;
                    }
                    if (hasBeen.alreadythere)
                    {
                        Log.Information(hasBeen.message);
                        messages.Add((true, false, hasBeen.message));
                        continue;
                    }

                    Log.Information(hasBeen.message);

                    string? type = useSettings.ExportFileTypes
                            .Where(x => x.Equals(attachementFile.OriginalFileType, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();
                    if (type == null)
                    {
                        continue;
                    }

                    if (!(attachementFile.OriginalFileType?.Equals(type, StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        continue;
                    }

                    string to = "";
                    if (useSettings.OriginalNamen)
                    {
                        // With OriginalNamen, Path.GetFileName strips any folder parts from the
                        // original name, so "docs\invoice.pdf" becomes "invoice.pdf" inside the
                        // export folder.
                        to = Path.Combine(checkPfad.Export, Path.GetFileName(attachementFile.OriginalName ?? ""));
                    }
                    else
                    {
                        // Otherwise the stored file's base name gets the original type appended.
                        // For example, a stored "C:\in\a1b2.tmp" with type ".pdf" becomes
                        // "a1b2.pdf" in the export folder, which relies on the type carrying its
                        // leading dot, as the ".zip" and ".pdf" checks also expect.
                        to = Path.Combine(checkPfad.Export, Path.GetFileNameWithoutExtension(attachementFile.FileInfo?.FullName ?? "") + attachementFile.OriginalFileType);
                    }

                    List<string> writtento = [];
                    string errorMessage = string.Empty;
                    //wenn zip und autounpack dann wird es ausgepackt
                    if ((attachementFile.OriginalFileType?.ToUpper().Equals(".zip", StringComparison.OrdinalIgnoreCase) ?? false) && useSettings.UnpackZip)
                    {
                        (bool unpacked, List<string> files, string unpackMessage) = UnpackZip(attachementFile.FileInfo?.FullName ?? "", checkPfad.Export, useSettings.ExportFileTypes);
                        if (unpacked)
                        {
                            Log.Information(unpackMessage);
                            writtento.AddRange(files);
                        }
                        else
                        {
                            errorMessage = unpackMessage;
                            Log.Warning(unpackMessage);
                        }
                    }
                    //sonst wird die Datei normal kopiert
                    else
                    {
                        (bool copied, string newdpath, string copyMessage) = DefaultCopy(attachementFile.FileInfo?.FullName ?? "", to);
                        if (copied)
                        {
                            // The recorded path is the name the copy actually received, which can
                            // differ from "to" when FindSuitableFileNameOld chose another name.
                            writtento.Add(newdpath);
                            if (checkPfad.Print && !string.IsNullOrWhiteSpace(checkPfad.Printer))
                            {
                                // Only PDF attachments are printed, and only when the CheckPfad
                                // has printing enabled and names a printer. The printed file is
                                // the source attachment, not the exported copy.
                                if (attachementFile.OriginalFileType?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ?? false)
                                {
                                    Log.Information("Druck wird gestartet...");
                                    try
                                    {
                                        // A print error does not undo the copy, but it sets
                                        // errorMessage. The copy is then not logged and is reported as
                                        // failed, so a later run exports it again.
                                        FileErweiterung.DateiDrucken(checkPfad, attachementFile.FileInfo?.FullName ?? "", Log);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("Es ist ein Fehler beim drucken auftreten. Fehler: {ex}", e);
                                        errorMessage = "Es ist ein Fehler beim drucken auftreten. Fehler: " + e.Message;
                                    }
                                }
                            }
                        }
                        else
                        {
                            errorMessage = copyMessage;
                        }
                    }
                    //es wurden Dateien exportiert.
                    if (writtento.Count > 0 && string.IsNullOrWhiteSpace(errorMessage))
                    {
                        // A record is appended only when something was written and no error was
                        // set. A ZIP that extracted three files adds three records and three
                        // success messages, all carrying the ZIP attachment's stored file name,
                        // which is the name HasBeenExported matches on.
                        foreach (string writtentopath in writtento)
                        {
                            var (result, appendMessage) = XMLWriter.ListAppend(WrittenFile.FromDavidAttachement(attachementFile, writtentopath), writtenfiles);
                            // A failed append is only logged as a warning and the export still
                            // counts as successful, but with no record the attachment is not
                            // treated as exported on the next run.
                            if (!result)
                            {
                                Log.Write(Serilog.Events.LogEventLevel.Warning, $"Die Datei \"{attachementFile.FileInfo?.FullName}\" wurde nach \"{to}\" exportiert, es gab aber einen Fehler beim schreiben der XML Datei! Fehler: {appendMessage}");
                            }
                            messages.Add((true, true, $"Die Datei \"{attachementFile.FileInfo?.FullName}\"  wurde erfolgreich nach \"{to}\" exportiert"));
                        }
                    }
                    else
                    {
                        // A failed copy, unpack or print adds a tuple with moveon false, so the
                        // caller sees the failure while the loop goes on with the remaining
                        // attachments.
                        messages.Add((false, false, errorMessage));
                    }
                }
                return messages;
            }
        }

        ///<summary>
        ///Exportiert einen Anhang (einer David XML/MHT Datei) nach eingestelltem Pfad
        /// </summary>
        /// <param name="attachment">Der Dateianhang</param>
        /// <param name="settings">Die Settings</param>
        /// <param name="pfad">Der Pfad</param>
        public (bool moveon, bool wasFound, string errormessage) Export(DavidAttachementFile attachment, AnhangExporterSettings settings, CheckPfad pfad)
        {
            // Only null or empty falls back to the default folder here, so a whitespace-only
            // Export is kept as it is, unlike in the FileInfo overload.
            if (string.IsNullOrEmpty(pfad.Export))
            {
                pfad.Export = settings.StandardExportPfad;
            }

            string topath = "";
            if (settings.OriginalNamen)
            {
                topath = Path.Combine(pfad.Export, Path.GetFileName(attachment.OriginalName ?? ""));
            }
            else
            {
                topath = Path.Combine(pfad.Export, Path.GetFileNameWithoutExtension(attachment.FileInfo?.FullName ?? "") + attachment.OriginalFileType);
            }

            // This overload does not create the XML directory or the record file; only the
            // FileInfo overload ensures them, and the result of ListAppend decides whether a
            // warning is logged.
            string writtenfiles = Path.Combine(settings.XmlDir, pfad.GetLogName() + ".xml");

            //kopiernen
            (bool created, string message) copied;
            //wenn zip und autounpack dann wird es ausgepackt
            if ((attachment.OriginalFileType?.ToUpper().Equals(".ZIP", StringComparison.OrdinalIgnoreCase) ?? false) && settings.UnpackZip)
            {
                // For ZIPs the record written below still names topath, the computed single-file
                // target, and not the extracted files.
                copied = UnpackZipold(attachment.FileInfo?.FullName ?? "", pfad.Export, settings.ExportFileTypes);
                if (copied.created)
                {
                    Log.Information(copied.message);
                }
                else
                {
                    Log.Warning(copied.message);
                }
            }
            //sonst wird die Datei normal kopiert
            else
            {
                // This overload has no duplicate check, file type filter or printing, so the
                // attachment is copied on every call.
                copied = DefaultCopyold(attachment.FileInfo?.FullName ?? "", topath);
            }
            //erfolgreich exportiert
            if (copied.created)
            {
                var (result, message) = XMLWriter.ListAppend(WrittenFile.FromDavidAttachement(attachment, topath), writtenfiles);
                if (!result)
                {
                    Log.Write(Serilog.Events.LogEventLevel.Warning, $"Die Datei \"{attachment.FileInfo?.FullName}\" ({attachment.OriginalName}) wurde exportiert, es gab aber einen Fehler beim schreiben der XML Datei! Fehler: {message}");
                }
                return (true, true, $"Die Datei \"{attachment.FileInfo?.FullName}\" ({attachment.OriginalName}) wurde erfolgreich exportiert");
            }
            else
            {
                return (false, false, copied.message);
            }
        }

        /// <summary>
        /// Entpackt eine ZIP-Datei in ein Zielverzeichnis und verschiebt Dateien nach Filter
        /// </summary>
        /// <param name="file">ZIP-Datei</param>
        /// <param name="targetDir">Ziel</param>
        /// <param name="filter">Filter für Dateien</param>
        /// <param name="checkPfad">CheckPfad mit Infos zum Drucken</param>
        /// <returns>Erfolg, extrahierte Dateien, Meldung</returns>
        public (bool, List<string>, string) UnpackZip(string file, string targetDir, List<string>? filter = null, CheckPfad? checkPfad = null)
        {
            try
            {
                // Both inputs are checked first, so a missing archive or a blank target returns a
                // clear message before any temporary folder is created.
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                {
                    return (false, [], "ZIP-Datei existiert nicht oder Pfad ist leer");
                }
                if (string.IsNullOrWhiteSpace(targetDir))
                {
                    return (false, [], "Zielverzeichnis ist leer oder null");
                }

                (bool worked, string tempdir, _) = FileErweiterung.CreateTempDirOld();
                if (!worked) return (false, [], "Konnte temporäres Verzeichnis nicht erstellen");

                // Extracting into a fresh temporary folder lets the filter apply during the move,
                // so only the files passed by MoveRecursiveOld reach the target.
                ZipFile.ExtractToDirectory(file, tempdir);

                // Drucken VOR dem Verschieben, wenn aktiviert
                if (checkPfad?.Print == true && !string.IsNullOrWhiteSpace(checkPfad.Printer))
                {
                    // Printing runs on the extracted files while they are still in the temporary
                    // folder, before anything is moved.
                    FileErweiterung.PrintRecursive(tempdir, checkPfad, Log);
                }

                var result = FileErweiterung.MoveRecursiveOld(tempdir, targetDir, filter);
                // The temporary folder is deleted before the move result is checked, so it is
                // removed whether or not the move worked; the list of moved files is passed
                // through even on failure.
                Directory.Delete(tempdir, true);
                if (!result.Item1)
                {
                    return (false, result.Item2, result.Item3);
                }
                return (true, result.Item2, "Erfolgreich ZIP extrahiert");
            }
            catch (Exception ex)
            {
                return (false, [], "Fehler beim Entpacken der ZIP-Datei: " + ex.Message);
            }
        }

        /// <summary>
        /// Entpackt eine ZIP-Datei in ein Zielverzeichnis und verschiebt Dateien nach Filter
        /// </summary>
        /// <param name="file">ZIP-Datei</param>
        /// <param name="targetDir">Ziel</param>
        /// <param name="filter">Filter für Dateien</param>
        public (bool, string) UnpackZipold(string file, string targetDir, List<string>? filter = null)
        {
            try
            {
                (bool worked, string tempdir, _) = FileErweiterung.CreateTempDirOld();
                if (!worked) return (false, "Konnte temporäres Verzeichnis nicht erstellen");
                // Unlike UnpackZip there is no input check here; a blank or missing file makes
                // ExtractToDirectory throw, and the catch returns the message.
                ZipFile.ExtractToDirectory(file, tempdir);
                //erstmal alles verschieben
                FileErweiterung.MoveRecursiveOld(tempdir, targetDir, filter);
                Directory.Delete(tempdir, true);
                return (true, "Erfolgreich ZIP extrahiert");
            }
            catch (Exception ex)
            {
                return (false, "Fehler beim Entpacken der ZIP-Datei: " + ex.Message);
            }
        }

        /// <summary>
        /// Kopiert eine Datei nach Ziel, falls nötig mit angehängter Endung
        /// </summary>
        /// <param name="from">Ausgangsdatei</param>
        /// <param name="to">Ziel</param>
        /// <param name="tries">Anzahl an Versuchen</param>
        /// <param name="timeout">Timeout zwischen Versuchen</param>
        /// <returns>Erfolg, Meldung</returns>
        public (bool, string) DefaultCopyold(string from, string to, int tries = 20, int timeout = 100)
        {
            // Same name lookup and retry loop as DefaultCopy, with 21 attempts at the defaults,
            // but the result carries only success and a message, with no target path.
            try
            {
                //erstmal schauen welcher Name für die Datei freie ist
                (bool change, string toadj, string showtostring) = to.FindSuitableFileNameOld();
                if (change == false)
                {
                    return (false, showtostring);
                }
                else to = toadj;

                //jetzt die Datei an die richtige Stelle kopieren
                Exception? ex = null;
                int i = 0;
                while (i <= tries)
                {
                    try
                    {
                        File.Copy(from, to, true);
                        return (true, $"Datei \"{from}\" erfolgreich nach \"{to}\" kopiert");
                    }
                    catch (Exception KopierFehler)
                    {
                        ex = KopierFehler;
                        Thread.Sleep(timeout);
                        i++;
                    }
                }
                return (false, ex?.Message ?? "Unbekannter Fehler");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
