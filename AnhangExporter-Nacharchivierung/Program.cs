/*
 * Re-exports e-mail attachments that an earlier export run missed, either by reading messages
 * through the Tobit David API or by scanning an archive folder on disk, and copies them into the
 * configured export folders. Main checks the license, builds the Serilog logger, loads
 * AnhangExporterSettings and picks the mode from the first command-line argument, then runs one
 * export method followed by Archivieren. Each CheckPfad has its own XML list of WrittenFile
 * records. The list is read before copying so that files already listed are skipped, and a record
 * is appended after every successful copy. All methods add to shared static counters and HTML text
 * fragments, which Main turns into a summary mail at the end.
 */
using AnhangExporter.Core;
using AnhangExporter.Core.Serialization;
using DvApi32;
using License.Library;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using LicenseManager = License.Library.Manager;
using TobitArchiveEntry = DvApi32.MessageItem2;
using TobitAttachment = DvApi32.Attachment;
using TobitManager = DvApi32.DavidAPIClass;

namespace AnhangExporter_Nacharchivierung
{
    /// <summary>
    /// Holds the state shared by one run: the settings, the Tobit session, the logger, the
    /// collected error texts, and the counters and HTML fragments that the export methods fill and
    /// Main reads for the mail. It is marked Windows-only because it uses the registry, urlmon.dll
    /// and the DvApi32 API.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class Program
    {
        /// <summary>
        /// License manager, created at the start of Main and queried for its features and validity
        /// before any other work is done.
        /// </summary>
        internal static Manager _manager = null;
        /// <summary>
        /// Set once in Main from the loaded configuration; every export method, Mail and LoginDavid
        /// read it, so none of them may run before settings are loaded.
        /// </summary>
        public static AnhangExporterSettings AnhangExporterSettings { get; set; }
        /// <summary>
        /// Session returned by LoginDavid; it is only set in Tobit mode, where ExportierenTobit
        /// uses it to open archives.
        /// </summary>
        public static Account TobitAccount { get; set; }
        /// <summary>
        /// Serilog logger built in Main after the license check; it is null before that point.
        /// </summary>
        public static Logger Log { get; set; }
        /// <summary>
        /// Filled through the two Error overloads, which also write each text to the log.
        /// </summary>
        public static List<string> Errors { get; set; } = new List<string>();  //saves all errors that occur in this program execution
        [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
        static extern UInt32 FindMimeFromData(
                      UInt32 pBC,
                      [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
                      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)]
      byte[] pBuffer,
                      UInt32 cbSize,
                      [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
                      UInt32 dwMimeFlags,
                      out UInt32 ppwzMimeOut,
                      UInt32 dwReserverd
  );

        /// <summary>
        /// Overload used by getMimeFromFile: the MIME type comes back as a pointer to a Unicode
        /// string that the caller must release with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Auto)]
        static extern UInt32 FindMimeFromData(
                      UInt32 pBC,
                      [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
                      [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 3)]
      byte[] pBuffer,
                      UInt32 cbSize,
                      [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
                      UInt32 dwMimeFlags,
                      out IntPtr ppwzMimeOut,
                      UInt32 dwReserverd
  );

        /// <summary>
        /// HTML fragments collected during the run, each item ending in &lt;br/&gt;; Main pastes
        /// them under the Fehler and Erfolg headings of the summary mail.
        /// </summary>
        private static string successBody = "";
        private static string errorBody = "";
        /// <summary>
        /// Counters shown in the mail's summary line. rearchivedAmount counts copied files, and a
        /// ZIP adds one per extracted entry. errorAmount counts every failure. missingAmount counts
        /// attachments that could not be exported. In Tobit mode, a non-zero errorAmount after
        /// login also stops the export from running.
        /// </summary>
        private static int rearchivedAmount = 0;
        private static int errorAmount = 0;
        private static int missingAmount = 0;

        /// <summary>
        /// Logs the text at error level and keeps the same text in Errors.
        /// </summary>
        public static void Error(string error)
        {
            Log.Error(error);
            Errors.Add(error);
        }

        /// <summary>
        /// Serilog treats error as a message template and binds errorValue to its first
        /// placeholder, so callers pass texts containing {ex}. The copy kept in Errors has {ex}
        /// replaced by the exception message instead, e.g. "Detaillierter Fehler: {ex}" becomes
        /// "Detaillierter Fehler: Access denied".
        /// </summary>
        public static void Error(string error, Exception errorValue)
        {
            Log.Error(error, errorValue);
            Errors.Add(error.Replace("{ex}", errorValue.Message));
        }

        /// <summary>
        /// Sniffs the MIME type from the first bytes of a file through urlmon's FindMimeFromData. A
        /// missing path throws FileNotFoundException before the file is opened; any failure in the
        /// native call or in marshalling yields "unknown/unknown".
        /// </summary>
        public static string getMimeFromFile(string filename)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException(filename + " not found");

            // A fixed 256-byte buffer is always passed. For shorter files the tail stays zero,
            // e.g. a 100-byte file fills bytes 0 to 99 and leaves 156 zero bytes.
            byte[] buffer = new byte[256];
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                if (fs.Length >= 256)
                    fs.Read(buffer, 0, 256);
                else
                    fs.Read(buffer, 0, (int)fs.Length);
            }
            try
            {
                IntPtr mimetype;
                // No URL and no proposed type are given, so the result depends on the buffer
                // content alone.
                FindMimeFromData(0, null, buffer, 256, null, 0, out mimetype, 0);
                string mime = Marshal.PtrToStringUni(mimetype);
                // A null pointer gives a null string, which is mapped to the same fallback as an
                // exception.
                if (mime == null)
                    mime = "unknown/unknown";
                Marshal.FreeCoTaskMem(mimetype);
                return mime;
            }
            catch (Exception)
            {
                return "unknown/unknown";
            }
        }

        /// <summary>
        /// Walks every configured path and makes sure that its XML directory and list file exist
        /// and that the list can be parsed. Unlike the export methods, a failure here returns at
        /// once, so the remaining paths are not checked. Each failure adds to errorAmount and
        /// errorBody.
        /// </summary>
        public static void Archivieren()
        {
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                //XML Datei erstellen falls nicht vorhanden
                string xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");
                Log.Information($"Archiviere XML Einträge für: \"{xmlFile}\"");
                // The directory is created through CheckPfad.EnsureCreateDirectory, which reports
                // success plus an error text instead of throwing.
                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool dirSuccess, string errors) = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (!dirSuccess)
                    {
                        errorAmount++;
                        errorBody += $"XML vezeichnis konnte nicht erstellt werden<br/>";
                        Error($"Verzeichnis für XML Datein konnte nicht unter \"{AnhangExporterSettings.XmlDir}\" erstellt werden! Grund: {errors}");
                        return;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        // An empty file is created so that WrittenFile.GetExported has a file to
                        // read on the first run for this path.
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += $"XML Datei konnte nicht erstellt werden<br/>";
                        Error($"XML Datei konnte nicht unter \"{xmlFile}\" erstellt werden! Grund: {ex.Message}");
                        return;
                    }
                }
                (bool success, List<WrittenFile> exportedFiles, string error) = WrittenFile.GetExported(xmlFile); //XML Einträge der bereits verschobenen Datein holen
                // A list that cannot be parsed ends the whole method, not just this path.
                if (!success)
                {
                    errorAmount++;
                    errorBody += $"XML Datei konnte nicht gelesen werden<br/>";
                    Error($"Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"{xmlFile}\" gelesen werden. Fehler: {error}");
                    return;
                }
            }
        }

        /// <summary>
        /// Tobit mode. For each path, it opens the archive named by pfad.Import, gathers the
        /// attachments of all e-mail entries and copies those with a configured extension into the
        /// export folder. A failure for a path, such as an archive that does not load or an XML
        /// directory or file that cannot be created or read, is counted and the loop moves on to
        /// the next path. For each attachment, the XML list decides whether it was already
        /// exported; after a copy, a WrittenFile record is appended so that a later run skips it.
        /// </summary>
        public static void ExportierenTobit()
        {
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                // An empty or whitespace Export falls back to StandardExportPfad.
                string export = string.IsNullOrWhiteSpace(pfad.Export) ? AnhangExporterSettings.StandardExportPfad : pfad.Export;
                string import = pfad.Import;
                Log.Debug($"Starte Prüfung für Import: \"{import}\" und Export: \"{export}\"");

                //Archiv laden
                Archive archive = null;

                try
                {
                    // An exception and a null result both count as a failed load; both are counted
                    // and the path is skipped.
                    archive = TobitAccount.GetArchive(import);
                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += $"XML Datei konnte nicht gelesen werden<br/>";
                    Error($"Das Programm konnte dass Tobit Archiv \"{import}\" nicht laden. Prüfen Sie noch einmal ob Sie richtige Pfade angegeben haben!");
                    // The full exception goes only to the log, bound to the {ex} placeholder; the
                    // user-facing text in Errors stays short.
                    Log.Error($"Detaillierte Fehlermeldung: {{ex}}", ex);
                    continue;
                }

                if (archive == null)
                {
                    errorAmount++;
                    errorBody += $"Tobit Archiv konnte nicht geladen werden<br/>";
                    Error($"Das Programm konnte dass Tobit Archiv \"{import}\" nicht laden.");
                    continue;
                }

                //Alle Anhänge ausgeben
                List<TobitAttachment> attachments = GetEmails(archive).SelectMany(x => x.Attachments.Cast<TobitAttachment>()).ToList();

                //XML Datei erstellen falls nicht vorhanden
                string xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");

                // The XML directory and list file are created before reading, as in the other
                // methods, but a failure only skips this path.
                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool dirSuccess, string errors) = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (!dirSuccess)
                    {
                        errorAmount++;
                        errorBody += $"XML vezeichnis konnte nicht erstellt werden<br/>";
                        Error($"Verzeichnis für XML Datein konnte nicht unter \"{AnhangExporterSettings.XmlDir}\" erstellt werden! Grund: {errors}");
                        continue;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += $"XML Datei konnte nicht erstellt werden<br/>";
                        Error($"XML Datei konnte nicht unter \"{xmlFile}\" erstellt werden! Grund: {ex.Message}");
                        continue;
                    }
                }

                //XML Einträge der bereits verschobenen Datein holen
                (bool success, List<WrittenFile> exportedFiles, string error) = WrittenFile.GetExported(xmlFile);
                // If the list cannot be read, the path is skipped before any attachment is copied,
                // so nothing is exported twice because of an unreadable list.
                if (!success)
                {
                    errorAmount++;
                    errorBody += $"XML Datei konnte nicht gelesen werden<br/>";
                    Error($"Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"{xmlFile}\" gelesen werden. Fehler: {error}");
                    continue;
                }

                // The count covers the attachments of every e-mail entry in the archive, before
                // the skip and extension filters are applied.
                Log.Information($"Es werden {attachments.Count} Anhänge untersucht.");

                //Überspringen falls Anhang bereits exportiert wurde
                foreach (TobitAttachment attachment in attachments)
                {
                    //Filter auf Datei nach _Path -> Dateiname
                    if (exportedFiles.Where(x => x.FileName.Equals($"{Path.GetFileName(attachment._Path)}")).Any())
                    {
                        // Matching uses the bare file name of attachment._Path, compared
                        // case-sensitively; the first matching record supplies the date shown in
                        // the log.
                        var exportedFile = exportedFiles.Where(x => x.FileName.Equals($"{Path.GetFileName(attachment._Path)}")).First();
                        Log.Debug($"Die Datei \"{attachment._Path}\" ({attachment.FileName}) wurde bereits am {exportedFile.Date.ToString("dd.MM.yyyy HH:mm:ss")} exportiert!");
                        continue;
                    }

                    // Only attachments whose extension, with the dot (e.g. ".pdf"), appears in
                    // ExportFileTypes, ignoring case, are handled. When ExportFileTypes is empty,
                    // no attachment passes in this mode.
                    if (AnhangExporterSettings.ExportFileTypes.Where(x => x.Equals($"{Path.GetExtension(attachment.FileName)}", StringComparison.OrdinalIgnoreCase)).Any())
                    {
                        // With OriginalNamen the attachment's own FileName is used. Otherwise the
                        // stem of its stored _Path is joined with the extension of FileName, e.g.
                        // _Path ending in X17.dat and FileName Rechnung.pdf gives X17.pdf.
                        string name = AnhangExporterSettings.OriginalNamen ? attachment.FileName : Path.GetFileNameWithoutExtension(attachment._Path) + Path.GetExtension(attachment.FileName);
                        (bool found, string file, string reason) = FindSuitableFileName(Path.Combine(export, name));
                        // FindSuitableFileName adds _1, _2, and so on until the name is free in
                        // the export folder.
                        if (!found)
                        {
                            missingAmount++;
                            errorAmount++;
                            errorBody += $"Es konnte kein passender Name für die Datei \"{attachment._Path}\" ({name} )gefunden werden!" + "<br/>";
                            Error($"Es konnte kein passender Name für die Datei \"{attachment._Path}\" ({name} )gefunden werden!");
                        }
                        string suitableFile = file;

                        //Datei verschieben
                        if (Path.GetExtension(attachment.FileName).Trim('.').Equals("zip", StringComparison.OrdinalIgnoreCase) && AnhangExporterSettings.UnpackZip)
                        {
                            // ZIP attachments are unpacked when UnpackZip is set. HandleZipFile
                            // writes its own XML records and updates the shared counters through
                            // the ref arguments, so nothing is appended here. When
                            // attachment._Path is rooted, Path.Combine inside HandleZipFile
                            // returns it unchanged and import has no effect.
                            HandleZipFile(attachment._Path, import, export, exportedFiles, pfad, xmlFile, Path.GetFileNameWithoutExtension(attachment._Path), ref missingAmount, ref errorAmount, ref errorBody, ref rearchivedAmount);
                        }
                        else
                        {
                            try
                            {
                                // CopyOut receives the export folder and only the file-name part
                                // of the chosen free path.
                                attachment.CopyOut(export, Path.GetFileName(suitableFile));
                                Log.Information($"Die Datei \"{attachment._Path}\" ({name}) wurde von {attachment._Path} nach {suitableFile} verschoben!");

                                // A PDF is sent for printing only after a successful copy and only
                                // when the path has Print enabled.
                                if (pfad.Print && Path.GetExtension(suitableFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                                {
                                    FileErweiterung.DateiDrucken(pfad, suitableFile, Log);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The continue skips the XML append, so the attachment stays
                                // unlisted and a later run tries it again.
                                missingAmount++;
                                errorAmount++;
                                errorBody += $"Fehler beim entpacken der Zip Datei \"{attachment._Path}\" ({name}) nach \"{export}\"." + "<br/>";
                                Error($"Fehler beim kopieren der Datei \"{attachment._Path}\" ({name}) nach \"{export}\".");

                                Error("Detaillierte Fehlerbeschreibung: {ex}", ex);
                                continue;
                            }

                            // FileName is the bare name of _Path, which is the key the skip check
                            // above matches on; TobitId is the same name without its extension.
                            WrittenFile writtenFile = new WrittenFile() { FileName = Path.GetFileName(attachment._Path), From = attachment._Path, To = suitableFile, Date = DateTime.Now, FileType = Path.GetExtension(attachment.FileName), TobitId = Path.GetFileNameWithoutExtension(attachment._Path) };
                            (bool exportedFileWriteSuccess, string exportedFileWriteError) = XMLWriter.ListAppend(writtenFile, xmlFile);
                            // If the append fails, the copy has already happened, so the complete
                            // XML element is logged for adding by hand. Without that entry, the
                            // next run would copy the attachment again under a numbered name.
                            if (!exportedFileWriteSuccess)
                            {
                                errorAmount++;
                                errorBody += $"Fehler beim anhängen der exportierten Datei an die XML Liste (\"{xmlFile}\"). Grund: {exportedFileWriteError}" + "<br/>";
                                Error($"Fehler beim anhängen der exportierten Datei an die XML Liste (\"{xmlFile}\"). Grund: {exportedFileWriteError}");
                                Error($"Folgender Eintrag muss manuell hinzugefügt werden: <WrittenFile FileName=\"{writtenFile.FileName}\" From=\"{writtenFile.From}\" To=\"{writtenFile.To}\" Date=\"{writtenFile.Date.ToString("O")}\" FileType=\"{writtenFile.FileType}\" TobitId=\"{writtenFile.TobitId}\" />");
                                continue;
                            }
                            else
                            {
                                // The success line uses the attachment's own file name, not the
                                // target path.
                                rearchivedAmount++;
                                successBody += attachment.FileName + $" wurde nacharchiviert" + "<br/>";
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// File mode. For each path, it reads the archive folder pfad.Import directly. A file is
        /// only considered when a companion file with the same stem and the extension .$00 exists.
        /// That companion is parsed into a list of names, and the file's hex extension picks its
        /// name from the list. Selected files are copied, or unpacked when they are ZIPs, into the
        /// export folder and recorded in the path's XML list. The same list drives the skip of
        /// files already exported to that folder.
        /// </summary>
        public static void ExportierenFile()
        {
            foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
            {
                //XML Datei erstellen falls nicht vorhanden
                string xmlFile = Path.Combine(AnhangExporterSettings.XmlDir, pfad.GetLogName() + ".xml");
                // A failure while preparing or reading the XML list skips only this path; the
                // others still run.
                if (!Directory.Exists(AnhangExporterSettings.XmlDir))
                {
                    (bool dirSuccess, string errors) = CheckPfad.EnsureCreateDirectory(AnhangExporterSettings.XmlDir);
                    if (!dirSuccess)
                    {
                        errorAmount++;
                        errorBody += $"Verzeichnis für XML Datein konnte nicht unter \"{AnhangExporterSettings.XmlDir}\" erstellt werden! Grund: {errors}" + "<br/>";
                        Error($"Verzeichnis für XML Datein konnte nicht unter \"{AnhangExporterSettings.XmlDir}\" erstellt werden! Grund: {errors}");
                        continue;
                    }
                }
                if (!File.Exists(xmlFile))
                {
                    try
                    {
                        File.WriteAllText(xmlFile, "");
                    }
                    catch (Exception ex)
                    {
                        errorAmount++;
                        errorBody += $"XML Datei konnte nicht unter \"{xmlFile}\" erstellt werden! Grund: {ex.Message}" + "<br/>";
                        Error($"XML Datei konnte nicht unter \"{xmlFile}\" erstellt werden! Grund: {ex.Message}");
                        continue;
                    }
                }
                //XML Einträge der bereits verschobenen Datein holen
                (bool success, List<WrittenFile> exportedFiles, string error) = WrittenFile.GetExported(xmlFile);
                if (!success)
                {
                    errorAmount++;
                    errorBody += $"XML Datei konnte nicht gelesen werden<br/>";
                    Error($"Bereits geschriebene Dateien konnte nicht aus der XML Datei unter \"{xmlFile}\" gelesen werden. Fehler: {error}");
                    continue;
                }

                //Archiv laden
                string import = pfad.Import;
                // An empty or whitespace Export falls back to StandardExportPfad.
                string export = string.IsNullOrWhiteSpace(pfad.Export) ? AnhangExporterSettings.StandardExportPfad : pfad.Export;


                // Only the top level of the import folder is listed, and the set is fixed before
                // any copying starts.
                HashSet<string> files = Directory.GetFiles(import).ToHashSet();

                Log.Debug($"Starte Prüfung für Import: \"{import}\" und Export: \"{export}\"");

                foreach (string file in files)
                {
                    // The stem links a file to its companion, and the extension selects its entry
                    // in the companion's name list.
                    string filename = Path.GetFileNameWithoutExtension(file);
                    string fileExtension = Path.GetExtension(file);
                    string exportFile = string.Empty;

                    // Companion file with the same stem and the extension .$00; files without one
                    // are skipped without any log entry.
                    string emlFilename = Path.Combine(import, filename + ".$00");
        

      
                    if (File.Exists(emlFilename))
                    {
                        // The whole companion is read into memory and scanned as fixed-stride
                        // records.
                        byte[] fileContent = File.ReadAllBytes(emlFilename);

                        // Each record's name starts length bytes after the record start and runs
                        // up to the next zero byte. headerPart is recomputed for every record, so
                        // its starting value is never used.
                        int arrayPosition = 0, length = 85, headerPart = 111;

                        //read head section
                        List<byte[]> headerParts = new List<byte[]>();
                        // The list starts with one empty entry, so index 1 holds the first
                        // record's name. Index 0, which a .$00 extension maps to, stays empty, so
                        // the companion itself is skipped later.
                        List<string> metadatasOfEmlAsList = new List<string>() { "" };
                        // Each pass reads one name; the loop stops once the name offset of the
                        // next record reaches the end of the data.
                        while (arrayPosition < fileContent.Length)
                        {
                            List<byte> byteList = new List<byte>();//contains with length expected bytes
                            int headerArrayPosition = arrayPosition + length;
                            if (headerArrayPosition >= fileContent.Length)
                                break;
                            // Bytes are collected up to a zero byte or the end of the data,
                            // whichever comes first.
                            while (headerArrayPosition < fileContent.Length && fileContent[headerArrayPosition] != 0)
                            {
                                byteList.Add(fileContent[headerArrayPosition]);
                                headerArrayPosition++;
                            }

                            headerParts.Add(byteList.ToArray());
                            // Registering the code-page provider makes IBM437 available on .NET
                            // Core and later.
                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                            // Bytes are decoded one-to-one as code page 437.
                            string content = Encoding.GetEncoding("IBM437").GetString(byteList.ToArray()); //encode with latin
                            // Keeps only characters from space (0x20) to 'z' (0x7A), so non-ASCII
                            // letters and {|}~ are dropped, e.g. "Müller.pdf" becomes "Mller.pdf".
                            content = Regex.Replace(content, @"[^\u0020-\u007A]+", string.Empty);
                            // Then removes every run of @ characters that is directly followed by
                            // runs of ", * and /, in that order.
                            content = Regex.Replace(content, @"[\u0040]+[\u0022]+[\u002A]+[\u002F]+", string.Empty);
                            metadatasOfEmlAsList.Add(content);

                            //calclulate the next head section
                            headerPart = 123 - byteList.Count;
                            // The next start is the zero byte's position plus 123 minus the name
                            // length. Because the name began 85 bytes in, records always lie 208
                            // bytes apart: a 10-byte name at 85 to 94 puts the zero at 95, and the
                            // next record starts at 95 + 113 = 208.
                            arrayPosition = headerArrayPosition + headerPart;
                        }
                     
                        string metaFileName = string.Empty;
                        //Name aus dem eigenen Index des Anhangs: ".$0A" ist Eintrag 10 der Tabelle seiner Mail
                        int arrayElementPosition = int.TryParse(fileExtension.Replace(".$", ""), System.Globalization.NumberStyles.HexNumber, null, out int index) ? index : int.MaxValue;
                        // A non-hex extension parses to int.MaxValue and ends with an empty name.
                        // An index inside the list picks that name. An index one past the last
                        // entry, e.g. 4 when three names were read, names the file as mail content
                        // "emailcontent<stem>.eml". Any higher index is skipped.
                        if (arrayElementPosition < metadatasOfEmlAsList.Count)
                        {
                            metaFileName = metadatasOfEmlAsList[arrayElementPosition];
                        }
                        else if (arrayElementPosition == metadatasOfEmlAsList.Count)
                        {
                            metaFileName = "emailcontent" + filename + ".eml";
                        }
                        if (metaFileName == string.Empty)
                            continue;//Without metadata name the file will be skipped since it is not a mail
                        // The name defaults to the archive file's stem; with OriginalNamen it
                        // takes the stem of the metadata name. The extension always comes from the
                        // metadata name, e.g. stem X17 with name Rechnung.pdf gives X17.pdf, or
                        // Rechnung.pdf with OriginalNamen.
                        string newEmlFileName = filename;
                        string fileExtensionIntern = Path.GetExtension(metaFileName);
                        if (AnhangExporterSettings.OriginalNamen)
                        {
                            newEmlFileName = Path.GetFileNameWithoutExtension(metaFileName);
                        }



                        // The target is built directly in the export folder; no number is added to
                        // the name in this mode.
                        exportFile = Path.Combine(export, newEmlFileName + Path.GetExtension(metaFileName));

                        //Überspringen falls file extension nicht in den export extension ist
                        //Filter auf extension
                        if (AnhangExporterSettings.ExportFileTypes.Count == 0 || AnhangExporterSettings.ExportFileTypes.Where(x => x.Equals($"{Path.GetExtension(exportFile)}", StringComparison.OrdinalIgnoreCase)).Any())                        
                        {
                            //Überspringen falls file bereits in der XML existiert
                            //Filter auf datei name
                            if (exportedFiles.Where(x => x.FileName.Equals($"{Path.GetFileName(file)}", StringComparison.OrdinalIgnoreCase) && x.To.Contains(export, StringComparison.OrdinalIgnoreCase)).Any())
                            {
                                // A file counts as already exported when the XML list holds its
                                // bare name, ignoring case, with a target path inside this export
                                // folder. The same file can therefore still go to a different
                                // export folder.
                                var exportedFile = exportedFiles.Where(x => x.FileName.Equals($"{Path.GetFileName(file)}") && x.To.Contains(export, StringComparison.OrdinalIgnoreCase)).First();
                                Log.Debug($"Die Datei \"{file}\" ({filename}) wurde bereits am {exportedFile.Date.ToString("dd.MM.yyyy HH:mm:ss")} exportiert!");
                                continue;
                            }

                            //Dateien älter als eine Woche protokollieren
                            DateTime lastModifiedDate = File.GetLastWriteTime(file);
                            // The age check only writes a debug entry; the file is still processed
                            // below.
                            if ((DateTime.Now - lastModifiedDate).TotalDays > 7)
                            {
                                Log.Debug($"Die Datei \"{file}\" ist älter als eine Woche und wird übersprungen.");
                            }

                            //Datei verschieben
                            if (fileExtensionIntern == ".zip" && AnhangExporterSettings.UnpackZip && fileExtension != ".$00" && fileExtension.Contains("$"))
                            {
                                // ZIP detection uses the extension of the metadata name, which
                                // must be exactly ".zip" (case-sensitive), and excludes the .$00
                                // companion. The archive file is passed by name, and HandleZipFile
                                // joins it with import.
                                HandleZipFile(filename + fileExtension, import, export, exportedFiles, pfad, xmlFile, filename, ref missingAmount, ref errorAmount, ref errorBody, ref rearchivedAmount);
                            }
                            else
                            {
                                try
                                {
                                    // The copy and the XML append share one try block. Only
                                    // IO-type exceptions, such as a file or folder that is gone or
                                    // locked, are caught and skip the file; any other exception
                                    // leaves ExportierenFile.
                                    FileErweiterung.Copy(file, exportFile);

                                    //In XML Eintragen
                                    WrittenFile writtenFile = new WrittenFile() { FileName = Path.GetFileName(file), From = file, To = exportFile, Date = DateTime.Now, FileType = Path.GetExtension(exportFile), TobitId = Path.GetFileNameWithoutExtension(file) };
                                    (bool exportedFileWriteSuccess, string exportedFileWriteError) = XMLWriter.ListAppend(writtenFile, xmlFile);
                                    // The copy already exists at this point, so the full element
                                    // is logged for adding by hand; otherwise the next run would
                                    // copy the file again.
                                    if (!exportedFileWriteSuccess)
                                    {
                                        errorAmount++;
                                        errorBody += $"Fehler beim anhängen der exportierten Datei an die XML Liste (\"{xmlFile}\"). Grund: {exportedFileWriteError}" + "<br/>";
                                        Error($"Fehler beim anhängen der exportierten Datei an die XML Liste (\"{xmlFile}\"). Grund: {exportedFileWriteError}");
                                        Error($"Folgender Eintrag muss manuell hinzugefügt werden: <WrittenFile FileName=\"{writtenFile.FileName}\" From=\"{writtenFile.From}\" To=\"{writtenFile.To}\" Date=\"{writtenFile.Date.ToString("O")}\" FileType=\"{writtenFile.FileType}\" TobitId=\"{writtenFile.TobitId}\" />");
                                        continue;
                                    }
                                    else
                                    {
                                        rearchivedAmount++;
                                        // Here the success line shows the full target path.
                                        successBody += exportFile + $" wurde nacharchiviert" + "<br/>";
                                    }
                                }
                                catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is IOException)
                                {
                                    Log.Warning($"Datei \"{file}\" nicht mehr vorhanden oder nicht erreichbar (vermutlich bereits von anderem Prozess verschoben). {ex.Message}");
                                    continue;
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// The order of steps matters: the license is checked before logging exists, the logger is
        /// built before settings load, and settings load before either mode runs. Every path
        /// returns 0, including license and settings failures.
        /// </summary>
        static int Main(string[] args)
        {
            // The license manager reads from the 64-bit view of HKEY_LOCAL_MACHINE, whatever the
            // bitness of the process.
            Manager.RegistryBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            _manager = new Manager("AnhangExporter-License", ["SOFTWARE"]) { UpgradeLockFromMajor = 5};
           
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Exits when the license lists features but the first is not "AnhangExporter PRO", or
            // when it lists none. A null license or null feature list makes both comparisons false
            // through lifted null comparison, so the run continues to the next checks.
            if ((_manager.Lizenz?.Features?.Count > 0 && _manager.Lizenz.Features[0].Name != "AnhangExporter PRO") || _manager.Lizenz?.Features?.Count == 0)
            {
                Console.WriteLine("AnhangExporter PRO Lizenz benötigt!");
                return 0;
            }

            // Errors from online validation are only printed; the feature and validity check below
            // then decides whether to stop.
            if (_manager.RequiresOnlineValidation)
            {
                try
                {
                    _manager.ValidateAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Lizenzprüfung fehlgeschlagen: " + ex.Message);
                }

                if (!_manager.HasFeature((int)Features.PRO) || !_manager.IsValid)
                {
                    Console.WriteLine($"Die Lizenz gilt nicht für AnhangExporter {Manager.InstalledVersion.Major}. Für diese Version wird ein Lizenz-Upgrade benötigt.");
                    return 0;
                }
            }

            //Logging
            try
            {
                // Logs at debug level to the console and to logs\Archivierung.log beside the entry
                // assembly, falling back to the application base directory. The file rolls daily
                // and on reaching 1 GB, keeping 31 files.
                Log = new LoggerConfiguration()
                         .MinimumLevel.Debug()
                         .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                         .WriteTo.File(path: Path.Combine(
                                                            Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory)
                                                            ?? AppDomain.CurrentDomain.BaseDirectory,
                                                            "logs", "Archivierung.log"),
                                       rollingInterval: RollingInterval.Day,
                                       rollOnFileSizeLimit: true,
                                       retainedFileCountLimit: 31, // retain 1 Monat worth of logs per day
                                       outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                       fileSizeLimitBytes: 1073741824 //1GB
                                       )
                         .CreateLogger();
            }
            catch (Exception ex)
            {
                errorAmount++;
                errorBody += $"Der Logger konnte nicht erstellt werden!" + "<br/>";
                Error($"Der Logger konnte nicht erstellt werden!");
                Error("Detaillierter Fehler: {ex}", ex);
                Console.WriteLine("Der Logger konnte nicht erstellt werden!");
                Console.WriteLine($"Detaillierter Fehler: {ex}");
            }
            Log.Information("Starte  AnhangExporter Nacharchivierung");


            (bool loadSucccess, AnhangExporterSettings? settings, string? error) = AnhangExporterSettings.Load();
            // Without settings the run stops before any export and before any mail, since the mail
            // options are part of those settings.
            if (!loadSucccess) // config wurde nicht gefunden!!!
            {
                errorAmount++;
                errorBody += $"AnhangExporter Einstellungen können nicht geladen werden! Grund: {error}" + "<br/>";
                Error($"AnhangExporter Einstellungen können nicht geladen werden! Grund: {error}");
                return 0;
            }


            // The success flag guarantees non-null settings here.
            AnhangExporterSettings = settings!;

            // Only an exact, case-sensitive "Tobit" as the first argument selects Tobit mode; no
            // argument or any other value runs file mode.
            string mode = args.Length >= 1 ? args[0] : string.Empty;

            if (mode == "Tobit")
            {
                try
                {

                    // The password value is not logged, only whether one is set.
                    Log.Information($"Einstellungen geladen:");
                    Log.Information($"Tobit Benutzername: {AnhangExporterSettings.Tobituser}");
                    Log.Information($"Tobit Passwort {((string.IsNullOrWhiteSpace(AnhangExporterSettings.Tobitpasswort)) ? "ist leer oder nicht angegeben" : "wurde gefunden")}");
                    Log.Information($"Tobit Server: {AnhangExporterSettings.TobitServer}");

                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += $"Die konfiguration konnte nicht gelesen werden.Detaillierter Fehler: {ex}" + "<br/>";
                    Error($"Die konfiguration konnte nicht gelesen werden.Detaillierter Fehler: {{ex}}", ex);

                }

                try
                {
                    // A failed login is counted, and the check below then skips the export.
                    TobitAccount = LoginDavid();
                }
                catch (Exception ex)
                {
                    errorAmount++;
                    errorBody += $"Das Programm konnte sich nicht mit Tobit verbinden! Bitte prüfen Sie die eingegebenen Benutzerdaten noch einmal. {ex}" + "<br/>";
                    Error($"Das Programm konnte sich nicht mit Tobit verbinden! Bitte prüfen Sie die eingegebenen Benutzerdaten noch einmal.");
                    Error("Detaillierte Fehlermeldung: {ex}", ex);
                }
                // Any error counted so far, including a failed login, skips both steps, so no
                // archive is opened without a session.
                if (errorAmount == 0)
                {
                    ExportierenTobit();
                    Archivieren();
                }
            }
            else
            {
                Console.Write("File Basiert");
                // File mode runs regardless of earlier errors, because none can be counted before
                // it in this branch.
                ExportierenFile();
                Archivieren();
            }
            
            //Emailprüfungen  
            if (((errorAmount != 0) && AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.beifehlern) || AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.immer)
            {
                // The mail is built when MailOnFail is immer, or when it is beifehlern and at
                // least one error was counted; Mail itself also requires SendEmails.
                string msg = "<h1>AnhangExporter Nachprüfung abgeschlossen</h1><br/>";
                msg += $"Anzahl nicht archivierter Anhänge: {missingAmount} | Automatisch rearchivierte: {rearchivedAmount} | Anzahl aufgetretener Fehler: {errorAmount}<br/><br/>";

                // The body is HTML: the summary counters, the checked import paths, then errorBody
                // and successBody.
                if (AnhangExporterSettings.Pfade.Count < 1)
                {
                    msg += $"<strong>Es wurden keine Pfade geprüft!</strong><br/>";
                }
                else
                {
                    foreach (CheckPfad pfad in AnhangExporterSettings.Pfade)
                    {
                        msg += $"Es wurde  {pfad.Import} geprüft.<br/>";
                    }
                }

                msg += $"<br/><h2>Log</h2><br/><br/>";
                msg += $"<br/><h2>Fehler:</h2><br/><br/>";
                msg += errorBody;
                msg += $"<br/><h2>Erfolg:</h2><br/><br/>";
                msg += successBody;
                msg += $"<br/>";
                if (AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.beifehlern || AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.immer)
                {
                    Mail("AnhangExporter Nacharchivierung", msg);
                }
            }
            return 0;
        }

        /// <summary>
        /// Sends one HTML message over SMTP using the server, port, credentials and SSL flag from
        /// the settings. The sender is FromEmail or, when that is blank, MailBenutzer; with neither
        /// set, the mail is dropped with a log entry. Send failures are logged and not rethrown, so
        /// the run still ends normally.
        /// </summary>
        private static void Mail(string betreff, string nachricht)
        {
            if (AnhangExporterSettings.SendEmails)
            {
                if (AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.beifehlern || AnhangExporterSettings.MailOnFail == (int)Benachrichtigungsmails.immer)
                {
                    string fromAddress = !string.IsNullOrWhiteSpace(AnhangExporterSettings.FromEmail)
                        ? AnhangExporterSettings.FromEmail
                        : AnhangExporterSettings.MailBenutzer;
                    if (string.IsNullOrWhiteSpace(fromAddress))
                    {
                        Log.Error("Es kann keine Email versendet werden: Es ist keine Absender-Adresse (FromEmail) konfiguriert.");
                        return;
                    }

                    try
                    {
                        using (SmtpClient client = new SmtpClient(AnhangExporterSettings.MailServer, AnhangExporterSettings.MailPort))
                        {
                            client.Credentials = new NetworkCredential(
                                AnhangExporterSettings.MailBenutzer, AnhangExporterSettings.MailPasswort);
                            client.EnableSsl = AnhangExporterSettings.UseSSL;

                            // Any CRLF in the text becomes <br/>, because the body is sent as
                            // HTML.
                            using (MailMessage message = new MailMessage(
                                fromAddress, AnhangExporterSettings.MailEmpfänger, betreff, nachricht.Replace("\r\n", "<br/>")))
                            {
                                message.IsBodyHtml = true;
                                client.Send(message);
                            }
                        }
                    }
                    catch(FormatException e)
                    {
                        // MailMessage throws FormatException for a malformed sender or recipient
                        // address, which is why this case gets its own message.
                        Log.Error(e, $"Fehler beim senden einer Email: Absender (\"{fromAddress}\") oder Empfänger (\"{AnhangExporterSettings.MailEmpfänger}\") ist keine gültige E-Mail-Adresse.");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Fehler beim senden einer Email. Fehler: {ex}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Logs on to the David server with the configured server, user and password, using
        /// template-based login options, and returns the session as an Account. Exceptions are left
        /// to the caller, which counts them as errors.
        /// </summary>
        public static Account LoginDavid()
        {
            TobitManager manager = new TobitManager();

            manager.LoginOptions = DvLoginOptions.DV_LOGIN_WITH_TEMPLATES;
            return (Account)manager.Logon(AnhangExporterSettings.TobitServer, AnhangExporterSettings.Tobituser, AnhangExporterSettings.Tobitpasswort, "", "", "AUTH");
        }

        public static List<TobitArchiveEntry> GetEmails(DateTime date, Archive oArchive)
        {
            // Filters the entries to e-mails whose status time falls within the given day, from
            // 00:00:00 to 23:59:59, with month and day written without leading zeros in the
            // M-d-yyyy pattern.
            return oArchive.GetArchiveEntries($"OnlyEMail StatusTime=\"{date:M-d-yyyy} 00:00:00 - {date:M-d-yyyy} 23:59:59\"").Cast<TobitArchiveEntry>().ToList();
        }

        public static List<TobitArchiveEntry> GetEmails(Archive oArchive)
        {
            // The same filter without a time range, so every e-mail entry of the archive is loaded
            // into one list at once.
            return oArchive.GetArchiveEntries($"OnlyEMail").Cast<TobitArchiveEntry>().ToList();
        }

        /// <summary>
        /// Returns (found, path, reason). A free path is returned unchanged. Otherwise _1, _2, and
        /// so on is inserted before the extension until no file exists, e.g. with Rechnung.pdf and
        /// Rechnung_1.pdf present the result is Rechnung_2.pdf. Exceptions, such as string.Replace
        /// throwing for a path without an extension, give (false, "", message).
        /// </summary>
        public static (bool, string, string) FindSuitableFileName(string file)
        {
            if (!File.Exists(file)) return (true, file, "Eingabe Name war noch nicht vergeben");

            try
            {
                string extension = Path.GetExtension(file); //with .
                //Find free name
                for (int i = 1; i < int.MaxValue; i++)
                {
                    var replacement = file.Replace($"{extension}", $"_{i}{extension}");

                    if (!File.Exists(replacement))
                    {
                        return (true, replacement, $"Passenden Dateinamen gefunden");
                    }
                }
                return (false, "", $"Es konnte kein passender Dateiname gefunden werden");
            }
            catch (Exception ex)
            {
                return (false, "", $"{ex.Message}");
            }

        }

        /// <summary>
        /// Zip Dateien müssen entpackt werden
        /// Erstellt ein Temporäres verzeichnis, extrahiert gezippte datei in das Verzeichnis, jede datein einzeln verschieben und die Zip löschen. 
        /// Anschließend auch die Verzeichnisse Löschen
        /// </summary>
        /// <param name="file"></param>
        /// <param name="import"></param>
        /// <param name="export"></param>
        private static void HandleZipFile(string file, string import, string export, List<WrittenFile> exportedFiles, CheckPfad checkPfad, string xmlFile, string tobitId, ref int missingAmount, ref int errorAmount, ref string errorBody, ref int rearchivedAmount)
        {
            try
            {
                // Callers pass the static counters and errorBody by ref, so every update made here
                // lands in the shared fields directly.
                string zipFile = Path.Combine(import, file);
                //create working dir
                string tempDir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file));
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                Directory.CreateDirectory(tempDir);

                //extract into working dir
                ZipFile.ExtractToDirectory(zipFile, tempDir);

                // Entries from subfolders are included but are copied flat, by file name only,
                // into the export folder.
                string[] entries = Directory.GetFiles(tempDir, "*.*", SearchOption.AllDirectories);

                // All-or-nothing: if any entry name already exists in the export folder, nothing
                // is copied and the ZIP counts as one missing file and one error.
                if (!entries.Any(entry => File.Exists(Path.Combine(export, Path.GetFileName(entry)))))
                {
                    //move all with original name into directory
                    foreach (string entry in entries)
                    {
                        //File move
                        string newfile = Path.Combine(export, Path.GetFileName(entry));
                        // Each entry gets its own XML record, and all of them carry the ZIP's name
                        // as FileName, so one ZIP produces several records with the same key.
                        File.Copy(entry, newfile, true);
                        Log.Information($"Die Datei \"{entry}\" wurde nach \"{newfile}\" verschoben!");
                        //saving in XML
                        XMLWriter.ListAppend(new WrittenFile() { FileName = Path.GetFileName(file), From = entry, To = newfile, Date = DateTime.Now, FileType = Path.GetExtension(entry), TobitId = Path.GetFileNameWithoutExtension(file) }, xmlFile);
                    }
                    // Counts every extracted entry, e.g. a ZIP holding 3 files adds 3.
                    rearchivedAmount += entries.Length;
                }
                else
                {
                    missingAmount++;
                    errorAmount++;
                    errorBody += "ZIP Datei konnte nicht entpackt werden. Dateien existieren bereits im Zielverzeichnis." + "<br/>";
                    Error("ZIP Datei konnte nicht entpackt werden. Dateien existieren bereits im Zielverzeichnis.");
                }

                //Cleanup
                Directory.Delete(tempDir, true);
                return;
            }
            catch (Exception ex)
            {
                // Any failure, whether in extraction or copying, counts as one missing file and
                // one error for the whole ZIP; the message names the import folder and the id the
                // caller passed.
                missingAmount++;
                errorAmount++;
                errorBody += $"Fehler beim Entpacken der Zip Datei \"{import}\" ({tobitId}) nach \"{export}\"." + "<br/>";
                Error($"Fehler beim Entpacken der Zip Datei \"{import}\" ({tobitId}) nach \"{export}\".");

                Error("Detaillierte Fehlerbeschreibung: {ex}", ex);

                return;
            }
        }
    }
}
