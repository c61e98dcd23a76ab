using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Hauptkonfiguration für AnhangExporter mit fortschrittlicher Validierung
/// </summary>
public class AnhangExporterConfiguration
{
    /// <summary>
    /// Konfigurations-Metadaten
    /// </summary>
    public ConfigurationMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Service-Konfiguration
    /// </summary>
    public ServiceConfiguration Service { get; set; } = new();

    /// <summary>
    /// Pfad-Konfiguration
    /// </summary>
    public PathsConfiguration Paths { get; set; } = new();

    /// <summary>
    /// E-Mail-Konfiguration für Benachrichtigungen
    /// </summary>
    public EmailConfiguration Email { get; set; } = new();

    /// <summary>
    /// Druck-Konfiguration
    /// </summary>
    public PrintingConfiguration Printing { get; set; } = new();

    /// <summary>
    /// Logging-Konfiguration
    /// </summary>
    public LoggingConfiguration Logging { get; set; } = new();

    /// <summary>
    /// Performance-Konfiguration
    /// </summary>
    public PerformanceConfiguration Performance { get; set; } = new();

    /// <summary>
    /// Sicherheitskonfiguration
    /// </summary>
    public SecurityConfiguration Security { get; set; } = new();

    /// <summary>
    /// Verarbeitungskonfiguration
    /// </summary>
    public ProcessingConfiguration Processing { get; set; } = new();
}

/// <summary>
/// Metadaten für Konfigurationsverwaltung
/// </summary>
public class ConfigurationMetadata
{
    /// <summary>
    /// Konfigurationsversion
    /// </summary>
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// Erstellungsdatum der Konfiguration
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Letztes Änderungsdatum
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Erstellt von (Benutzer/System)
    /// </summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Konfigurationsumgebung (Development, Production, etc.)
    /// </summary>
    public string Environment { get; set; } = "Production";

    /// <summary>
    /// Beschreibung der Konfiguration
    /// </summary>
    public string Description { get; set; } = "";

    /// <summary>
    /// Benutzerdefinierte Metadaten
    /// </summary>
    public Dictionary<string, object> CustomProperties { get; set; } = new();
}

/// <summary>
/// Service-spezifische Konfiguration
/// </summary>
public class ServiceConfiguration
{
    /// <summary>
    /// Service-Name
    /// </summary>
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string ServiceName { get; set; } = "AnhangExporterDienst";

    /// <summary>
    /// Service-Beschreibung
    /// </summary>
    [StringLength(500)]
    public string ServiceDescription { get; set; } = "AnhangExporter Service for automated file processing";

    /// <summary>
    /// Anzahl Worker-Threads
    /// </summary>
    [Range(1, 10)]
    public int WorkerThreads { get; set; } = 3;

    /// <summary>
    /// Aktualisierungsintervall in Millisekunden
    /// </summary>
    [Range(100, 30000)]
    public int RefreshIntervalMs { get; set; } = 5000;

    /// <summary>
    /// Automatischer Start
    /// </summary>
    public bool StartAutomatically { get; set; } = true;

    /// <summary>
    /// Automatischer Neustart bei Fehlern
    /// </summary>
    public bool RestartOnFailure { get; set; } = true;

    /// <summary>
    /// Maximale Anzahl Neustart-Versuche
    /// </summary>
    [Range(1, 10)]
    public int MaxRestartAttempts { get; set; } = 3;

    /// <summary>
    /// Verzoegerung zwischen Neustart-Versuchen in Millisekunden
    /// </summary>
    [Range(1000, 300000)]
    public int RestartDelayMs { get; set; } = 5000;
}

/// <summary>
/// Pfad-Konfiguration
/// </summary>
public class PathsConfiguration
{
    /// <summary>
    /// Verarbeitungspfade
    /// </summary>
    [Required]
    public List<ProcessingPath> ProcessingPaths { get; set; } = new();

    /// <summary>
    /// Standard-Export-Pfad
    /// </summary>
    [Required]
    [DirectoryExists]
    public string DefaultExportPath { get; set; } = @"C:\AnhangExporter-Export";

    /// <summary>
    /// Log-Verzeichnis
    /// </summary>
    [Required]
    [DirectoryExists]
    public string LogDirectory { get; set; } = @"C:\AnhangExporter\Logs";

    /// <summary>
    /// Daten-Verzeichnis (für Konfiguration, Status, etc.)
    /// </summary>
    [Required]
    [DirectoryExists]
    public string DataDirectory { get; set; } = @"C:\AnhangExporter\Data";

    /// <summary>
    /// Backup-Verzeichnis
    /// </summary>
    public string BackupDirectory { get; set; } = @"C:\AnhangExporter\Backup";

    /// <summary>
    /// Temporäre Datei-Erstellung
    /// </summary>
    public string TempDirectory { get; set; } = Path.GetTempPath();

    /// <summary>
    /// Maximale Aufbewahrungszeit für Backups in Tagen
    /// </summary>
    [Range(1, 365)]
    public int BackupRetentionDays { get; set; } = 30;
}

/// <summary>
/// Verarbeitungspfad-Konfiguration
/// </summary>
public class ProcessingPath
{
    /// <summary>
    /// Quell-Pfad
    /// </summary>
    [Required]
    [DirectoryExists]
    public string SourcePath { get; set; } = "";

    /// <summary>
    /// Ziel-Pfad
    /// </summary>
    [Required]
    [DirectoryExists]
    public string TargetPath { get; set; } = "";

    /// <summary>
    /// Optionaler Name für diesen Pfad (für Logging)
    /// </summary>
    [StringLength(100)]
    public string Name { get; set; } = "";

    /// <summary>
    /// Pfad aktiviert
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Datei-Filter-Muster
    /// </summary>
    public List<string> FilePatterns { get; set; } = new() { "*.pdf", "*.doc", "*.docx" };

    /// <summary>
    /// Dateien ausschließen nach Mustern
    /// </summary>
    public List<string> ExcludePatterns { get; set; } = new();

    /// <summary>
    /// Maximale Dateigröße (0 = unbegrenzt)
    /// </summary>
    [Range(0, int.MaxValue)]
    public long MaxFileSizeBytes { get; set; } = 100 * 1024 * 1024; // 100 MB

    /// <summary>
    /// Drucken nach Verarbeitung
    /// </summary>
    public bool PrintAfterProcessing { get; set; } = false;

    /// <summary>
    /// Drucker-Name (null = Standard-Drucker)
    /// </summary>
    public string? PrinterName { get; set; } = null;

    /// <summary>
    /// Standard-Pfad verwenden
    /// </summary>
    public bool UseDefaultPath { get; set; }

    /// <summary>
    /// Anmeldedaten für Netzwerkpfade
    /// </summary>
    public NetworkCredentialSettings? NetworkCredentials { get; set; }

    /// <summary>
    /// Gibt an, ob Quell- oder Ziel-Pfad ein UNC-Netzwerkpfad ist
    /// </summary>
    public bool IsNetworkPath =>
        (!string.IsNullOrWhiteSpace(SourcePath) && SourcePath.StartsWith(@"\\")) ||
        (!string.IsNullOrWhiteSpace(TargetPath) && TargetPath.StartsWith(@"\\"));

    /// <summary>
    /// Optionen für diesen Pfad
    /// </summary>
    public ProcessingOptions Options { get; set; } = new();
}

/// <summary>
/// Optionen für die Dateiverarbeitung
/// </summary>
public class ProcessingOptions
{
    /// <summary>
    /// Unterordner erstellen
    /// </summary>
    public bool CreateSubfolders { get; set; } = false;

    /// <summary>
    /// Originalname beibehalten
    /// </summary>
    public bool PreserveOriginalName { get; set; } = true;

    /// <summary>
    /// Bestehende Dateien überschreiben
    /// </summary>
    public bool OverwriteExisting { get; set; } = false;

    /// <summary>
    /// Zeitstempel zum Dateinamen hinzufügen
    /// </summary>
    public bool AddTimestampToName { get; set; } = false;

    /// <summary>
    /// Zeitstempel-Format
    /// </summary>
    public string TimestampFormat { get; set; } = "yyyyMMdd_HHmmss";

    /// <summary>
    /// Dateiintegrität überprüfen
    /// </summary>
    public bool ValidateFileIntegrity { get; set; } = true;

    /// <summary>
    /// ZIP-Dateien automatisch entpacken
    /// </summary>
    public bool UnpackZipFiles { get; set; } = false;

    /// <summary>
    /// Zusätzliche Einstellungen
    /// </summary>
    public Dictionary<string, object> CustomOptions { get; set; } = new();
}

/// <summary>
/// E-Mail-Konfiguration
/// </summary>
public class EmailConfiguration
{
    /// <summary>
    /// E-Mail-Benachrichtigungen aktiviert
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// SMTP-Server
    /// </summary>
    public string SmtpServer { get; set; } = "";

    /// <summary>
    /// SMTP-Port
    /// </summary>
    [Range(1, 65535)]
    public int SmtpPort { get; set; } = 587;

    /// <summary>
    /// SSL verwenden
    /// </summary>
    public bool UseSSL { get; set; } = true;

    /// <summary>
    /// StartTLS verwenden (Outlook.com/Office365)
    /// </summary>
    public bool UseStartTLS { get; set; } = true;

    /// <summary>
    /// SMTP-Benutzername
    /// </summary>
    [EmailAddress]
    public string Username { get; set; } = "";

    /// <summary>
    /// SMTP-Passwort
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// Absender-E-Mail-Adresse
    /// </summary>
    [EmailAddress]
    public string FromAddress { get; set; } = "";

    /// <summary>
    /// Absender-Name
    /// </summary>
    public string FromDisplayName { get; set; } = "AnhangExporter";

    /// <summary>
    /// Empfänger für Benachrichtigungen
    /// </summary>
    [Required]
    public List<string> ToAddresses { get; set; } = new();

    /// <summary>
    /// CC-Empfänger
    /// </summary>
    public List<string> CcAddresses { get; set; } = new();

    /// <summary>
    /// BCC-Empfänger
    /// </summary>
    public List<string> BccAddresses { get; set; } = new();

    /// <summary>
    /// Benachrichtigungstypen
    /// </summary>
    public NotificationSettings Notifications { get; set; } = new();

    /// <summary>
    /// Verbindungstimeout in Millisekunden
    /// </summary>
    [Range(1000, 60000)]
    public int TimeoutMs { get; set; } = 30000;

    /// <summary>
    /// Maximale Versuche bei Senden
    /// </summary>
    [Range(1, 5)]
    public int MaxRetryAttempts { get; set; } = 3;
}
