using System.Collections.Generic;
using System.Runtime.Versioning;
using AnhangExporter.Core;
using AnhangExporter.Core.Configuration;

namespace AnhangExporter.Core
{
    /// <summary>
    /// Persisted as one JSON value named Settings under SOFTWARE\AnhangExporter; the registry
    /// access is why the type is limited to Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AnhangExporterSettings
    {
        /// <summary>
        /// Standard-NetworkCredentialSettings, die auf alle Pfade angewendet werden sollen
        /// Kann durch einzelne Credentials in CheckPfad überschrieben werden
        /// </summary>
        public NetworkCredentialSettings? StandardExportPfadCredentials { get; set; } = null;

        // Mail Einstellungen
        public bool SendEmails { get; set; } = false;
        public string MailServer { get; set; } = string.Empty;
        /// <summary>
        /// The default port 465 goes together with UseSSL being true by default.
        /// </summary>
        public int MailPort { get; set; } = 465;
        public string MailBenutzer { get; set; } = string.Empty;
        public string MailPasswort { get; set; } = string.Empty;
        public string MailEmpfänger { get; set; } = string.Empty;
        public string FromEmail { get; set; } = string.Empty;
        public bool UseSSL { get; set; } = true;
        public bool MailOnStop { get; set; } = false;
        public bool MailOnError { get; set; } = false;
        public bool MailOnSuccess { get; set; } = false;
        public int MailOnFail { get; set; } = 0;

        // Tobit Einstellungen
        public string TobitServer { get; set; } = string.Empty;
        public string Tobituser { get; set; } = string.Empty;
        public string Tobitpasswort { get; set; } = string.Empty;
        public string StandardExportPfad { get; set; } = "";

        // Zip Einstellungen
        public bool UnpackZip { get; set; } = false;

        // Dateiname Einstellungen
        public bool OriginalNamen { get; set; } = false;

        // Import und Export Einstellungen
        public List<string> ExportFileTypes { get; set; } = new() { ".pdf" };

        public int ZeitraumZeitBeschränkung { get; set; } = 14;

        /// <summary>
        /// Each entry pairs an import folder with a target folder; the list starts empty.
        /// </summary>
        public List<CheckPfad> Pfade { get; set; } = new List<CheckPfad>();

        public string LogDir { get; set; } = "";

        public string XmlDir { get; set; } = "";

        public int BufferSize { get; set; } = 0;

        // Cleanup Einstellungen
        public bool Cleanup { get; set; } = false;
        public int CleanupInterval { get; set; } = 5;
        public int CleanupTime { get; set; } = 5;
        public List<string> CleanupTypes { get; set; } = new List<string>();
        public bool TypeCleanup { get; set; } = false;
        public bool TimeCleanup { get; set; } = false;
        public bool SizeCleanup { get; set; } = false;
        public int CleanupSize { get; set; } = 5;

        public bool LogCleanupToEventLog { get; set; } = false;

        /// <summary>
        /// Red, green and blue in that order; the default is 0, 137, 255.
        /// </summary>
        public int[] Color { get; set; } = [0, 137, 255]; //RGB in Array

        /// <summary>
        /// Lädt die persistierten Einstellungen aus der Registry.
        /// Falls nichts gelesen werden kann, wird ein neues Objekt mit Defaultwerten zurückgegeben
        /// und der Rückgabewert ist false.
        /// </summary>
        public static (bool Success, AnhangExporterSettings Settings, string Message) Load()
        {
            try
            {
                // Same subkey and value name as in Save and Exists; changing one means changing
                // all three.
                var read = RegistryData.Read<AnhangExporterSettings>(
                    path: @"SOFTWARE\AnhangExporter",
                    key: "Settings",
                    type: RegistrySettingsType.JSON);

                // A successful read that yields null still counts as success and returns defaults,
                // so callers never receive a null settings object.
                if (read.Success)
                {
                    // read.Value kann bei JSON null sein
                    return (true, read.Value ?? new AnhangExporterSettings(), "Einstellungen erfolgreich geladen");
                }
                else
                {
                    // Wert fehlt -> Default
                    return (false, new AnhangExporterSettings(), read.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the read ends as defaults with Success false and the
                // exception text as Message.
                return (false, new AnhangExporterSettings(), ex.Message);
            }
        }

        /// <summary>
        /// Speichert die übergebenen Einstellungen unter SOFTWARE\AnhangExporter in der Registry.
        /// </summary>
        public static (bool Success, string Message) Save(AnhangExporterSettings settings)
        {
            try
            {
                var written = RegistryData.Write(
                    element: settings,
                    path: @"SOFTWARE\AnhangExporter",
                    key: "Settings",
                    type: RegistrySettingsType.JSON);

                // Success only when RegistryData reports it; otherwise its message is passed
                // through unchanged.
                return written.Success
                    ? (true, "Erfolgreich gespeichert")
                    : (false, written.Message);
            }
            catch (Exception ex)
            {
                // Exceptions become a failed result, so Save never throws to the caller.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Prüft, ob bereits persistierte Einstellungen vorhanden sind.
        /// </summary>
        public static bool Exists()
        {
            try
            {
                return RegistryData.Exists(@"SOFTWARE\AnhangExporter", "Settings");
            }
            catch
            {
                // Im Zweifel als nicht existent behandeln
                return false;
            }
        }

    }

}
