using AnhangExporter.Core;
using Serilog;

namespace AnhangExporter.Core
{

    /// <summary>
    /// Settings are stored as one JSON value named "Settings" under the registry key
    /// SOFTWARE\AnhangExporter; every property below is part of that JSON.
    /// </summary>
    public class AnhangExporterSettings
    {
        /// <summary>
        /// Returns (success, settings, message); on any failure the settings are null, so callers
        /// must check the first item before using the second.
        /// </summary>
        public static (bool, AnhangExporterSettings, string) Load()
        {
            try
            {
                var Laden = RegistryData.Read<AnhangExporterSettings>("SOFTWARE\\AnhangExporter", "Settings", RegistrySettingsType.JSON);
                if (Laden.Item1) return (true, Laden.Item2, "Einstellungen erfolgreich geladen");
                else return (false, null, Laden.Item3);
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Returns (success, message) and never throws; exceptions from the registry write come
        /// back as the message.
        /// </summary>
        public static (bool, string) Save(AnhangExporterSettings settings)
        {
            try
            {
                var speichern = RegistryData.Write<AnhangExporterSettings>(settings, "SOFTWARE\\AnhangExporter", "Settings", RegistrySettingsType.JSON);
                if (speichern.Item1) return (true, "Erfolgreich gespeichert");
                else return (false, speichern.Item2);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Any exception while checking the registry counts as "not present".
        /// </summary>
        public static bool Exists()
        {
            try
            {
                return RegistryData.Exists("SOFTWARE\\AnhangExporter", "Settings");
            }
            catch (Exception)
            { }
            return false;
        }

        public bool SendEmails { get; set; } = false;
        public string MailServer { get; set; } = String.Empty;
        public int MailPort { get; set; } = 465;
        public string MailBenutzer { get; set; } = String.Empty;
        public string MailPasswort { get; set; } = String.Empty;
        public bool UseSSL { get; set; } = false;
        public string MailEmpfänger { get; set; } = String.Empty;
        public string FromEmail { get; set; } = String.Empty;
        public string TobitServer { get; set; } = String.Empty;
        public string Tobituser { get; set; } = String.Empty;
        public string Tobitpasswort { get; set; } = String.Empty;
        public bool MailOnStop { get; set; } = false;
        public bool MailOnError { get; set; } = false;
        public bool MailOnSuccess { get; set; } = false;
        /// <summary>
        /// Number used for failure mails; unlike the MailOn flags it is an int, with 0 as its
        /// default.
        /// </summary>
        public int MailOnFail { get; set; } = 0;
        public string StandardExportPfad { get; set; } = "";
        public bool UnpackZip { get; set; } = false;
        public List<string> ExportFileTypes { get; set; } = new List<string>() { ".pdf" };
        public bool OriginalNamen { get; set; } = false;
        public int ZeitraumZeitBeschränkung { get; set; } = 14;
        public List<CheckPfad> Pfade { get; set; } = new List<CheckPfad>();
        public string LogDir { get; set; } = "";
        public string XmlDir { get; set; } = "";
        public bool Cleanup { get; set; } = false;
        public int CleanupInterval { get; set; } = 5;
        public bool TypeCleanup { get; set; } = false;
        public bool TimeCleanup { get; set; } = false;
        public int CleanupTime { get; set; } = 5;
        public bool SizeCleanup { get; set; } = false;
        public int CleanupSize { get; set; } = 0;
        public List<string> CleanupTypes { get; set; } = new List<string>();
        public int BufferSize { get; set; }
        /// <summary>
        /// Three values that default to 0, 137, 255.
        /// </summary>
        public int[] Color { get; set; } = new int[] { 0, 137, 255 };

    }
}
