using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AnhangExporter.Core.Serialization;

namespace AnhangExporter.Core
{
    public class WrittenFile
    {
        [XmlAttribute(AttributeName = "FileName")]
        public string FileName { get; set; }
        [XmlAttribute(AttributeName = "From")]
        public string From { get; set; }
        [XmlAttribute(AttributeName = "To")]
        public string To { get; set; }

        [XmlAttribute(AttributeName = "Date")]
        public DateTime Date { get; set; }

        [XmlAttribute(AttributeName = "FileType")]
        public string FileType { get; set; }

        [XmlAttribute(AttributeName = "TobitId")]
        public string TobitId { get; set; }

        public WrittenFile()
        { }

        public static List<WrittenFile> ReadFromFile(string file)
        {
            var rr = AnhangExporter.Core.Serialization.XMLWriter.ReadList<WrittenFile>(file);
            if (rr.isSucc==false)
            {
                return new List<WrittenFile>();
            }
            else
            {
                return rr.data;
            }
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

        public static WrittenFile FromDavidAttachement(AnhangExporter.Core.Tobit.DavidAttachementFile attachementFile, string toPath)
        {
            var res = new WrittenFile();
            res.TobitId = attachementFile.Id;
            res.From = attachementFile.FileInfo.FullName;
            res.To = toPath;
            res.Date = DateTime.Now;
            res.FileType = attachementFile.OriginalFileType;
            res.FileName = attachementFile.FileInfo.Name;
            return res;
        }

        /// <summary>
        /// Liest die geschriebenen Dateien aus der Datei
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <returns></returns>
        public static (bool isSucc, List<WrittenFile> writtenFiles, string msg) GetExported(string xmlFile)
        {
            var res = AnhangExporter.Core.Serialization.XMLWriter.ReadList<WrittenFile>(xmlFile);
            if (!res.isSucc)
            {
                return (false, null, res.msg);
            }
            return (true, res.data, "Die geschriebenen Dateien wurden erfolgreich gelesen");
        }

        /// <summary>
        /// Liest die XML Datei und vergleicht die Liste auf den aktuellen Anhang
        /// </summary>
        /// <param name="attachementFile"></param>
        /// <param name="xmlFile"></param>
        /// <returns></returns>
        public static (bool isSuccess,bool isExported,string msg) HasBeenExported(AnhangExporter.Core.Tobit.DavidAttachementFile attachementFile, string xmlFile,int timeLimit)
        {
            //Lese XML File
            var dataFile = AnhangExporter.Core.Serialization.XMLWriter.ReadList<WrittenFile>(xmlFile);
            if (!dataFile.isSucc)
            {
                return (false, false, dataFile.msg);
            }
            //Prüft die Datei auf das entsprechende Speicherdatum (timeLimit in Tagen)
            /*
             * Gibt es keinen Eintrag mit dem Dateinamen in der XML Datei, wurde die Datei noch nie exportiert.
             * Gibt es einen Eintrag, wird zusätzlich der Zeitbereich geprüft.
             * Nur wenn der Eintrag außerhalb der Zeit ist, gilt dies auch als false.
             */
            var fileIsExported = dataFile.data.Find(x => x.FileName.Equals(attachementFile.FileInfo.Name, StringComparison.OrdinalIgnoreCase));
            if (fileIsExported == null)
            {
                return (true, false, "Die Datei " + attachementFile.FileInfo.FullName + " wurde noch nie exportiert");
            }
            else
            {
                if (fileIsExported.Date.AddDays(timeLimit)>=DateTime.Now)
                    return (true, true, $"Die Datei {attachementFile.FileInfo.FullName} wurde in den letzten {timeLimit} Tagen bereits exportiert");
                else
                    return (true, false, $"Die Datei {attachementFile.FileInfo.FullName} wurde in den letzten {timeLimit} Tagen nicht exportiert");
            }
        }

        /// <summary>
        /// Löscht den Dateiinhalt
        /// </summary>
        /// <param name="xmlFile"></param>
        public static void Clear(string xmlFile)
        {
            AnhangExporter.Core.Serialization.XMLWriter.WriteList(new List<WrittenFile>(), xmlFile);
        }
    }
}
