using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Serilog;
using System.Text.Json;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Einstellungen für den automatischen Druckdienst.
    /// </summary>
    public class PrintServiceSettings
    {
        /// <summary>
        /// Liste der überwachten Verzeichnisse
        /// </summary>
        public List<string> MonitoredDirectories { get; set; }

        /// <summary>
        /// Name des Standarddruckers
        /// </summary>
        public string PrinterName { get; set; } = "";

        /// <summary>
        /// Zeigt Benachrichtigungen in der Task-Leiste an
        /// </summary>
        public bool ShowNotifications { get; set; } = true;

        /// <summary>
        /// Löscht PDF-Dateien nach erfolgreichem Druck
        /// </summary>
        public bool DeleteAfterPrint { get; set; } = true;

        /// <summary>
        /// Wartezeit in Sekunden, bevor eine neue Datei gedruckt wird
        /// </summary>
        public int PrintDelaySeconds { get; set; } = 2;

        /// <summary>
        /// Liste der Verzeichnisse, die nicht überwacht werden sollen
        /// </summary>
        public List<string> ExcludedDirectories { get; set; } = new()
        {
            "Eingang",
            "Temp",
            "Archive",
            "Backup"
        };

        /// <summary>
        /// Überwacht alle Unterverzeichnisse
        /// </summary>
        public bool MonitorAllSubdirectories { get; set; } = true;

        /// <summary>
        /// Maximale Anzahl gleichzeitiger Druckvorgänge
        /// </summary>
        public int? MaxConcurrentPrints { get; set; } = 3;

        /// <summary>
        /// Maximale Dateigröße in MB
        /// </summary>
        public int? MaxFileSizeMB { get; set; } = 100;

        /// <summary>
        /// Aktiviert Inhaltsvalidierung
        /// </summary>
        public bool? EnableContentValidation { get; set; } = true;

        /// <summary>
        /// Aktiviert Fehlerbehebungsmodus
        /// </summary>
        public bool? EnableFailover { get; set; } = true;

        /// <summary>
        /// Aktiviert Lastverteilung
        /// </summary>
        public bool? EnableLoadBalancing { get; set; } = false;

        /// <summary>
        /// Aktiviert Performance-Metriken
        /// </summary>
        public bool? EnableMetrics { get; set; } = true;

        /// <summary>
        /// Aktiviert Systemüberwachung
        /// </summary>
        public bool? EnableHealthChecks { get; set; } = true;

        /// <summary>
        /// Maximale Wiederholungsversuche
        /// </summary>
        public int? RetryCount { get; set; } = 3;

        /// <summary>
        /// Druckzeitüberschreitung in Sekunden
        /// </summary>
        public int? PrintTimeoutSeconds { get; set; } = 60;

        /// <summary>
        /// Per-user file under local application data:
        /// ...\AnhangExporter\PrintService\settings.json.
        /// </summary>
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AnhangExporter",
            "PrintService",
            "settings.json");

        /// <summary>
        /// Lädt die Einstellungen aus der Konfigurationsdatei.
        /// </summary>
        public static PrintServiceSettings Load()
        {
            // Load never throws; read or parse errors are logged and defaults are returned.
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Returns null for the JSON literal null. Properties missing from the file
                    // keep their initial values, so MonitoredDirectories stays null if absent,
                    // while a saved ExcludedDirectories list replaces the default one.
                    var settings = JsonSerializer.Deserialize<PrintServiceSettings>(json);
                    if (settings != null)
                    {
                        // Prüfe ob der Drucker noch existiert
                        if (!string.IsNullOrEmpty(settings.PrinterName) &&
                            !PrinterSettings.InstalledPrinters.Cast<string>().Contains(settings.PrinterName))
                        {
                            // A saved printer that is no longer installed is replaced by the
                            // system default; the name match is exact and case-sensitive, and the
                            // change is not written back.
                            Log.Warning("Gespeicherter Drucker nicht mehr verfügbar: {Printer}", settings.PrinterName);
                            settings.PrinterName = GetDefaultPrinter();
                        }
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Laden der Einstellungen");
            }

            // Reached when there is no file, the JSON is null, or loading failed: defaults with
            // the system default printer.
            return new PrintServiceSettings { PrinterName = GetDefaultPrinter() };
        }

        /// <summary>
        /// Speichert die Einstellungen in der Konfigurationsdatei.
        /// </summary>
        public void Save()
        {
            // Unlike Load, errors here are logged and rethrown so the caller sees them.
            try
            {
                var directory = Path.GetDirectoryName(SettingsPath) ?? Path.GetTempPath();
                if (!Directory.Exists(directory))
                {
                    // CreateDirectory creates every missing level of the path.
                    Directory.CreateDirectory(directory);
                }

                // Writes all public properties, including the nullable ones, as indented JSON that
                // overwrites the whole file.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(SettingsPath, json);
                Log.Information("Einstellungen gespeichert");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Speichern der Einstellungen");
                throw;
            }
        }

        /// <summary>
        /// Ermittelt den Standarddrucker des Systems.
        /// </summary>
        private static string GetDefaultPrinter()
        {
            // A new PrinterSettings names the system default printer. If that throws, the first
            // installed printer is used, or an empty string when none is installed.
            try
            {
                var printerSettings = new PrinterSettings();
                return printerSettings.PrinterName;
            }
            catch
            {
                return PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .ToList()
                    .FirstOrDefault() ?? "";
            }
        }
    }
}
