using AnhangExporter.Core;
using Serilog.Core;
using System.IO;

namespace AnhangExporter.Service
{
    public class AnhangExporterJob
    {
        /// <summary>
        /// Die Tobit Id
        /// </summary>
        public string TobitId { get; set; }
        /// <summary>
        /// Pfade
        /// </summary>
        public CheckPfad Pfade { get; set; }
        /// <summary>
        /// Der Logger des Jobs
        /// </summary>
        public Logger Log { get; set; }
        /// <summary>
        /// Einstellungen 
        /// </summary>
        public AnhangExporterSettings Settings { get; set; }
        /// <summary>
        /// Erzeugt den Job aus einer Datei
        /// </summary>
        /// <param name="file"></param>
        /// <param name="pfade"></param>
        /// <param name="log"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static AnhangExporterJob FromFile(string file, CheckPfad pfade, Logger log, AnhangExporterSettings settings) 
        { 
            var tobitId = Path.GetFileNameWithoutExtension(file);
            return new AnhangExporterJob()
            {
                TobitId = tobitId,
                Pfade = pfade,
                Log = log,
                Settings = settings
            };
        }
    }
}
