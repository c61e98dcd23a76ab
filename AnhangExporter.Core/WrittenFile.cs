using AnhangExporter.Core.Serialization;
using AnhangExporter.Core.Tobit;
using System.Xml.Serialization;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Geschriebene Datei
    /// </summary>
    public class WrittenFile
    {
        /// <summary>
        /// Datum des Exports
        /// </summary>
        [XmlAttribute("Date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// Der Dateiname (für Zeitbeschränkung)
        /// </summary>
        [XmlAttribute("FileName")]
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Aus diesem Pfad wurde die Datei kopiert
        /// </summary>
        [XmlAttribute("From")]
        public string From { get; set; } = string.Empty;

        /// <summary>
        /// An diesen Pfad wurde die Datei kopiert
        /// </summary>
        [XmlAttribute("To")]
        public string To { get; set; } = string.Empty;

        /// <summary>
        /// Die Endung der Datei (wird auch während des Exports überprüft)
        /// </summary>
        [XmlAttribute("FileType")]
        public string FileType { get; set; } = string.Empty;

        /// <summary>
        /// Die Tobit ID
        /// </summary>
        [XmlAttribute("TobitId")]
        public string TobitId { get; set; } = string.Empty;

        /// <summary>
        /// Dateiliste einlesen
        /// </summary>
        /// <param name="file">XML Datei</param>
        /// <returns>Liste mit Dateien</returns>
        public static List<WrittenFile> ReadFromFile(string file)
        {
            // Any read failure yields an empty list, which callers cannot tell apart from a log
            // with no entries.
            var read = file.ReadList<WrittenFile>();
            if (!read.Item1) return [];
            return read.Item2;
        }

        /// <summary>
        /// The parameterless constructor is required by XmlSerializer.
        /// </summary>
        public WrittenFile()
        {
        }
        public WrittenFile(string tobitid, string from, string to, DateTime date, string filetype, string filename)
        {
            TobitId = tobitid;
            From = from;
            To = to;
            Date = date;
            FileType = filetype;
            FileName = filename;
        }

        /// <summary>
        /// Erstellt ein Protokoll in Form eines Objektes
        /// </summary>
        /// <param name="attachementFile">Der Dateianhang</param>
        /// <param name="toPath">Der Export Pfad</param>
        /// <returns>Objekt</returns>
        public static WrittenFile FromDavidAttachement(DavidAttachementFile attachementFile, string toPath)
        {
            // FileName is the stored attachment's file name, not the original name, and
            // HasBeenExported matches on it. Date is local time, as is the DateTime.Now it is
            // compared with. FileInfo must be set.
            return new WrittenFile()
            {
                TobitId = attachementFile.Id,
                From = attachementFile.FileInfo!.FullName,
                To = toPath,
                Date = DateTime.Now,
                FileType = attachementFile.OriginalFileType,
                FileName = attachementFile.FileInfo!.Name
            };
        }

        /// <summary>
        /// Liest geschriebene Dateien
        /// </summary>
        /// <param name="xmlFile">XML Datei</param>
        /// <returns>Erfolg, Fehlermeldung</returns>
        public static (bool, List<WrittenFile>, string) GetExported(string xmlFile)
        {
            var list = xmlFile.ReadList<WrittenFile>();
            if (!list.Item1)
            {
                return (false, [], list.Item3);
            }
            return (true, list.Item2, "Die geschriebenen Dateien wurden erfolgreich gelesen");
        }

        /// <summary>
        /// Wurde schon exportiert
        /// </summary>
        /// <param name="attachementFile">Der Dateianhang</param>
        /// <param name="xmlFile">XML Datei</param>
        /// <returns>Erfolg, Fehlermeldung</returns>
        public static (bool, bool, string) HasBeenExported(DavidAttachementFile attachementFile, string xmlFile, int timeLimit)
        {
            //noch nie exportiert wenn keine Datei vorhanden ist
            var list = xmlFile.ReadList<WrittenFile>();
            if (!list.Item1)
            {
                // A read failure is passed on as worked false, and Export then skips the
                // attachment.
                return (false, false, list.Item3);
            }

            // Hole den letzten Eintrag nur für diesen Dateinamen
            WrittenFile? existingFile = null;
            // The newest entry for the name wins. Names compare case-insensitively, so entries
            // from different source folders with the same name count as the same file.
            foreach (var writtenFile in list.Item2)
            {
                if (writtenFile.FileName.Equals(attachementFile.FileInfo!.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (existingFile == null || writtenFile.Date > existingFile.Date)
                    {
                        existingFile = writtenFile;
                    }
                }
            }

            if (existingFile == null)
            {
                return (true, false, "Die Datei " + attachementFile.FileInfo!.FullName + " wurde noch nie exportiert");
            }

            // timeLimit = 0 bedeutet unbegrenzt - immer als bereits exportiert betrachten
            if (timeLimit <= 0)
            {
                // Negative limits are treated like 0, so such a file is never exported again.
                return (true, true, $"Die Datei {attachementFile.FileInfo!.FullName} wurde am {existingFile.Date:dd.MM.yyyy} bereits exportiert (Zeitbeschränkung: unbegrenzt)");
            }

            // Zeitbeschränkung anwenden
            if (existingFile.Date.AddDays(timeLimit) >= DateTime.Now)
            {
                // Example: a file exported on day 1 at 10:00 with a limit of 7 stays blocked up to
                // and including day 8 at 10:00, and is exported again after that.
                return (true, true, $"Die Datei {attachementFile.FileInfo!.FullName} wurde in den letzten {timeLimit} Tagen ({existingFile.Date:dd.MM.yyyy}) bereits exportiert");
            }

            // Letzter Export liegt außerhalb der Zeitbeschränkung - neuer Export ist erlaubt
            return (true, false, $"Die Datei {attachementFile.FileInfo!.FullName} wurde in den letzten {timeLimit} Tagen nicht exportiert (letzter Export: {existingFile.Date:dd.MM.yyyy})");
        }

        /// <summary>
        /// Schreibt geschriebene Dateien XML Datei weg
        /// </summary>
        /// <param name="xmlFile">XML Datei</param>
        public static void Clear(string xmlFile)
        {
            // Replaces the log with an empty list, so every file can be exported again.
            new List<WrittenFile>().WriteList(xmlFile);
        }
    }
}
