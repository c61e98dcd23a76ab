/*
 * Holds the settings tree that the configuration service reads from and writes to one JSON file
 * per environment; System.Text.Json maps each property through its JsonPropertyName, so the file
 * keys are fixed by these attributes and not by the property names. Defaults come from the
 * property initializers and stay in place when a key is missing. The DataAnnotations attributes
 * only take effect where the recursive validator reaches them: on the root, and on the section
 * objects one level down. Attributes on items inside lists or dictionaries are not evaluated.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Zentrale Konfiguration für Anhang Exporter mit verbesserter Struktur
/// </summary>
public class AnhangExporterConfiguration
{
    /// <summary>
    /// Metadaten zur Konfiguration
    /// </summary>
    [JsonPropertyName("metadata")]
    [Required]
    public ConfigurationMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Service-Konfiguration
    /// </summary>
    [JsonPropertyName("service")]
    [Required]
    public ServiceConfiguration Service { get; set; } = new();

    /// <summary>
    /// Ordner- und Pfad-Konfiguration
    /// </summary>
    [JsonPropertyName("paths")]
    [Required]
    public PathConfiguration Paths { get; set; } = new();

    /// <summary>
    /// E-Mail-Konfiguration
    /// </summary>
    [JsonPropertyName("email")]
    [Required]
    public EmailConfiguration Email { get; set; } = new();

    /// <summary>
    /// Druck-Konfiguration
    /// </summary>
    [JsonPropertyName("printing")]
    [Required]
    public PrintingConfiguration Printing { get; set; } = new();

    /// <summary>
    /// Sicherheits-Konfiguration
    /// </summary>
    [JsonPropertyName("security")]
    [Required]
    public SecurityConfiguration Security { get; set; } = new();

    /// <summary>
    /// Protokollierungs-Konfiguration
    /// </summary>
    [JsonPropertyName("logging")]
    [Required]
    public LoggingConfiguration Logging { get; set; } = new();

    /// <summary>
    /// Leistungs- und Skalierungs-Konfiguration
    /// </summary>
    [JsonPropertyName("performance")]
    [Required]
    public PerformanceConfiguration Performance { get; set; } = new();

    /// <summary>
    /// Netzwerk-Anmeldedaten für UNC-Pfade (SMB)
    /// </summary>
    [JsonPropertyName("networkCredentials")]
    public NetworkCredentialSettings NetworkCredentials { get; set; } = new();
}

/// <summary>
/// Konfigurationsmetadaten
/// </summary>
public class ConfigurationMetadata
{
    /// <summary>
    /// UpdateConfigurationAsync raises the third part by one on each save, so "1.0.0" becomes
    /// "1.0.1". A value that doesn't parse as a Version is replaced by "1.0.1".
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// The initializer records the construction time in UTC, so a file without this key gets the
    /// time it was loaded, not its real creation time.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// UpdateConfigurationAsync overwrites this with UtcNow before it writes the file.
    /// </summary>
    [JsonPropertyName("lastModified")]
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Templates and generated defaults fill this with the current user name.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = string.Empty;

    [JsonPropertyName("modifiedBy")]
    public string ModifiedBy { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Picks the file. The service lowercases the value into "{environment}.json", so "Production"
    /// reads production.json. The file watcher also compares changed file names against this value.
    /// </summary>
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "Production";
}

/// <summary>
/// Service-bezogene Konfiguration
/// </summary>
public class ServiceConfiguration
{
    /// <summary>
    /// Required also fails on an empty or whitespace string, not only on null. A blank name is
    /// therefore reported when validation reaches this section.
    /// </summary>
    [JsonPropertyName("serviceName")]
    [Required]
    public string ServiceName { get; set; } = "AnhangExporter";

    [JsonPropertyName("displayName")]
    [Required]
    public string DisplayName { get; set; } = "Anhang Exporter";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "Datei-Export-, E-Mail-, Druck- und API-Import-Service";

    [JsonPropertyName("startupType")]
    public string StartupType { get; set; } = "Automatic";

    /// <summary>
    /// The items are the configuration RecoveryAction class with a string action, not the
    /// ErrorHandling enum of the same name. A JSON array here replaces the three defaults (restart
    /// after 1000 ms, restart after 5000 ms, then "None" after 30000 ms) instead of adding to them.
    /// </summary>
    [JsonPropertyName("recoveryActions")]
    public List<RecoveryAction> RecoveryActions { get; set; } = 
    [
        new RecoveryAction { Action = "Restart", DelayMs = 1000 },
        new RecoveryAction { Action = "Restart", DelayMs = 5000 },
        new RecoveryAction { Action = "None", DelayMs = 30000 }
    ];

    /// <summary>
    /// The range 1–50 is checked, because Service is one level below the root.
    /// </summary>
    [JsonPropertyName("maxWorkerThreads")]
    [Range(1, 50)]
    public int MaxWorkerThreads { get; set; } = 10;

    /// <summary>
    /// The business rules compare this with Performance.MaxConcurrentFiles. The defaults 3 and 10
    /// pass, while 12 against 10 adds a Warning.
    /// </summary>
    [JsonPropertyName("workerThreads")]
    [Range(1, 50)]
    public int WorkerThreads { get; set; } = 3;

    /// <summary>
    /// The range is checked at the section level, so 0 or 31 is reported as an Error.
    /// </summary>
    [JsonPropertyName("shutdownTimeoutSeconds")]
    [Range(1, 30)]
    public int ShutdownTimeoutSeconds { get; set; } = 10;

    [JsonPropertyName("enableStartupDelay")]
    public bool EnableStartupDelay { get; set; } = false;

    /// <summary>
    /// The range 0–300 is checked whatever value EnableStartupDelay has.
    /// </summary>
    [JsonPropertyName("startupDelaySeconds")]
    [Range(0, 300)]
    public int StartupDelaySeconds { get; set; } = 0;
}

/// <summary>
/// Recovery-Aktion für Service-Fehler
/// </summary>
public class RecoveryAction
{
    [JsonPropertyName("action")]
    [Required]
    public string Action { get; set; } = "Restart";

    /// <summary>
    /// The validator doesn't reach list items, so this range is not evaluated for entries in
    /// RecoveryActions.
    /// </summary>
    [JsonPropertyName("delayMs")]
    [Range(0, int.MaxValue)]
    public int DelayMs { get; set; } = 1000;
}

/// <summary>
/// Pfad-Konfiguration
/// </summary>
public class PathConfiguration
{
    /// <summary>
    /// Required together with an empty default means that a freshly constructed configuration fails
    /// validation until this is set. The same holds for every built-in template.
    /// </summary>
    [JsonPropertyName("defaultBasePath")]
    [Required]
    public string DefaultBasePath { get; set; } = string.Empty;

    /// <summary>
    /// Source paths must be unique, ignoring case, or validation adds one Error per duplicate. On
    /// Windows each item's source and target path also goes through SecurePathValidator. The
    /// attributes on the items themselves are not evaluated.
    /// </summary>
    [JsonPropertyName("processingPaths")]
    public List<ProcessingPath> ProcessingPaths { get; set; } = new();

    [JsonPropertyName("networkPaths")]
    public List<NetworkPath> NetworkPaths { get; set; } = new();

    [JsonPropertyName("temporaryDirectory")]
    public string TemporaryDirectory { get; set; } = string.Empty;

    [JsonPropertyName("archivePath")]
    public string? ArchivePath { get; set; }

    [JsonPropertyName("backupPath")]
    public string? BackupPath { get; set; }
}

/// <summary>
/// Verarbeitungspfad-Definition
/// </summary>
public class ProcessingPath
{
    /// <summary>
    /// Appears inside validation error keys such as "Paths.ProcessingPaths[Default
    /// Processing].SourcePath", so two entries with the same name produce keys that look the same.
    /// </summary>
    [JsonPropertyName("name")]
    [Required]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Duplicate detection lowercases this value, so "C:\In" and "c:\in" count as the same path. A
    /// null value throws there, and the validation catch reports that as a Critical error.
    /// </summary>
    [JsonPropertyName("sourcePath")]
    [Required]
    public string SourcePath { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    [Required]
    public string TargetPath { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The "*.*" default is kept only when the key is absent. An empty JSON array leaves the list
    /// with no patterns at all.
    /// </summary>
    [JsonPropertyName("filePatterns")]
    public List<string> FilePatterns { get; set; } = new() { "*.*" };

    [JsonPropertyName("excludePatterns")]
    public List<string> ExcludePatterns { get; set; } = new();

    /// <summary>
    /// The JSON key is "subfolders", not the property name, so hand-edited files must use that key.
    /// </summary>
    [JsonPropertyName("subfolders")]
    public bool IncludeSubfolders { get; set; } = true;

    [JsonPropertyName("oeTag")]
    public string? OeTag { get; set; }

    [JsonPropertyName("batchTag")]
    public string? BatchTag { get; set; }

    /// <summary>
    /// The file stores this under the key "deleteSource".
    /// </summary>
    [JsonPropertyName("deleteSource")]
    public bool DeleteSourceAfterProcessing { get; set; } = false;

    /// <summary>
    /// The file stores this under the key "archiveSource".
    /// </summary>
    [JsonPropertyName("archiveSource")]
    public bool ArchiveSourceAfterProcessing { get; set; } = false;

    [JsonPropertyName("postProcessingAction")]
    public string? PostProcessingAction { get; set; }

    /// <summary>
    /// This list is not validated item by item, so Required on an entry is not checked.
    /// </summary>
    [JsonPropertyName("destinations")]
    [Required]
    public List<DestinationConfig> Destinations { get; set; } = new();
}

/// <summary>
/// Netzwerk-Pfad-Konfiguration
/// </summary>
public class NetworkPath
{
    [JsonPropertyName("name")]
    [Required]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("uncPath")]
    [Required]
    public string UncPath { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// This per-path credential type is separate from the root NetworkCredentialSettings. Leaving
    /// it null is allowed.
    /// </summary>
    [JsonPropertyName("credentials")]
    public NetworkCredentials? Credentials { get; set; }

    /// <summary>
    /// The file stores this under the key "mapping".
    /// </summary>
    [JsonPropertyName("mapping")]
    public string? DriveMapping { get; set; }

    /// <summary>
    /// The file stores this under the key "connectTimeout". The value is in seconds. The range
    /// 1–300 applies only where the validator reaches it, and list items are not reached.
    /// </summary>
    [JsonPropertyName("connectTimeout")]
    [Range(1, 300)]
    public int ConnectTimeoutSeconds { get; set; } = 30;

    [JsonPropertyName("retryDelay")]
    [Range(1, 60)]
    public int RetryDelaySeconds { get; set; } = 5;

    [JsonPropertyName("maxRetries")]
    [Range(0, 10)]
    public int MaxRetries { get; set; } = 3;
}

/// <summary>
/// Netzwerk-Anmeldedaten
/// </summary>
public class NetworkCredentials
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Serialized exactly as given, so the value appears in the environment file and in every
    /// backup copy of it.
    /// </summary>
    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    [JsonPropertyName("domain")]
    public string? Domain { get; set; }
}

/// <summary>
/// E-Mail-Konfiguration
/// </summary>
public class EmailConfiguration
{
    /// <summary>
    /// Defaults to true. While it is true, validation requires a non-blank SmtpServer and at least
    /// one ToAddresses entry, and a fresh configuration fails both checks.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Checked only when Enabled is true: blank or whitespace adds an Error.
    /// </summary>
    [JsonPropertyName("smtpServer")]
    public string SmtpServer { get; set; } = string.Empty;

    /// <summary>
    /// The range 1–65535 is checked even when Enabled is false.
    /// </summary>
    [JsonPropertyName("smtpPort")]
    [Range(1, 65535)]
    public int SmtpPort { get; set; } = 587;

    [JsonPropertyName("enableSsl")]
    public bool EnableSsl { get; set; } = true;

    [JsonPropertyName("useAuthentication")]
    public bool UseAuthentication { get; set; } = false;

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// Required applies whatever Enabled is set to, so an empty sender address fails validation
    /// even with email turned off.
    /// </summary>
    [JsonPropertyName("fromAddress")]
    [Required]
    public string FromAddress { get; set; } = string.Empty;

    [JsonPropertyName("fromDisplayName")]
    public string FromDisplayName { get; set; } = "Anhang Exporter";

    /// <summary>
    /// When Enabled is true, an empty list adds an Error. The addresses themselves are not
    /// format-checked here.
    /// </summary>
    [JsonPropertyName("toAddresses")]
    public List<string> ToAddresses { get; set; } = new();

    [JsonPropertyName("ccAddresses")]
    public List<string> CcAddresses { get; set; } = new();

    [JsonPropertyName("bccAddresses")]
    public List<string> BccAddresses { get; set; } = new();

    /// <summary>
    /// The brace tokens are stored as literal text. Nothing in this model replaces them.
    /// </summary>
    [JsonPropertyName("subjectTemplate")]
    public string SubjectTemplate { get; set; } = "[{SERVER}] Email_Export successfully";

    [JsonPropertyName("bodyTemplate")]
    public string BodyTemplate { get; set; } = @"Server: {SERVER}
Job: {JOBNAME}
Category: {KATEGORIE}
Operation/Batch: {OPERATION}
Time: {TIME}

Files successfully processed: {VALUE}
Files with errors: {ERROREMAILS}";

    [JsonPropertyName("emailForErrorEnabled")]
    public bool EmailForErrorEnabled { get; set; } = true;

    #region Error Email Specific Settings
    [JsonPropertyName("errorMailInterface")]
    public bool? ErrorMailInterface { get; set; }

    [JsonPropertyName("errorSmtpServer")]
    public string ErrorSmtpServer { get; set; } = string.Empty;

    /// <summary>
    /// The range 1–65535 is checked like SmtpPort, even though the error-mail settings may be
    /// unused.
    /// </summary>
    [JsonPropertyName("errorPort")]
    [Range(1, 65535)]
    public int ErrorPort { get; set; } = 587;

    [JsonPropertyName("errorFromAddress")]
    public string ErrorFromAddress { get; set; } = string.Empty;

    [JsonPropertyName("errorEnableSSL")]
    public bool ErrorEnableSSL { get; set; } = true;

    [JsonPropertyName("errorInterval")]
    [Range(0, int.MaxValue)]
    public int ErrorInterval { get; set; } = 1800000; // 30 * 60 * 1000 = 30 minutes in milliseconds

    [JsonPropertyName("errorDeleteAfterSend")]
    public bool ErrorDeleteAfterSend { get; set; } = true;

    [JsonPropertyName("errorSecureAuth")]
    public bool? ErrorSecureAuth { get; set; }

    [JsonPropertyName("errorUsername")]
    public string ErrorUsername { get; set; } = string.Empty;

    [JsonPropertyName("errorPassword")]
    public string ErrorPassword { get; set; } = string.Empty;

    [JsonPropertyName("errorToAddresses")]
    public List<string> ErrorToAddresses { get; set; } = new();

    [JsonPropertyName("errorCcAddresses")]
    public List<string> ErrorCcAddresses { get; set; } = new();

    [JsonPropertyName("errorBccAddresses")]
    public List<string> ErrorBccAddresses { get; set; } = new();

    [JsonPropertyName("errorSubjectTemplate")]
    public string ErrorSubjectTemplate { get; set; } = "[{SERVER}] Email_Export error";

    [JsonPropertyName("errorBodyTemplate")]
    public string ErrorBodyTemplate { get; set; } = @"Server: {SERVER}
Job: {JOBNAME}
Category: {KATEGORIE}
Operation/Batch: {OPERATION}
Time: {TIME}

Files with errors: {ERROREMAILS}";
    #endregion

    /// <summary>
    /// Anzahl der Wiederholungsversuche bei fehlgeschlagenem E-Mail-Versand
    /// </summary>
    [JsonPropertyName("maxRetryAttempts")]
    [Range(0, 10)]
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Verzögerung zwischen Wiederholungsversuchen in Sekunden
    /// </summary>
    [JsonPropertyName("retryDelaySeconds")]
    [Range(5, 300)]
    public int RetryDelaySeconds { get; set; } = 30;

    /// <summary>
    /// Debug-Modus mit erweiterten Logging-Funktionen
    /// </summary>
    [JsonPropertyName("debugMode")]
    public bool DebugMode { get; set; } = false;

    /// <summary>
    /// Gesamter E-Mail-Versand deaktiviert (Master-Schalter)
    /// </summary>
    [JsonPropertyName("disableAllEmails")]
    public bool DisableAllEmails { get; set; } = false;
}

/// <summary>
/// Druck-Konfiguration
/// </summary>
public class PrintingConfiguration
{
    /// <summary>
    /// When true, ValidateConfigurationAsync also checks DefaultPrinter against the installed
    /// printers.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// A blank value only adds a Warning. On Windows 6.1 or later any other value must match an
    /// installed printer name exactly, with case-sensitive comparison.
    /// </summary>
    [JsonPropertyName("defaultPrinter")]
    public string? DefaultPrinter { get; set; }

    /// <summary>
    /// The values are not validated, because the dictionary is one level too deep. The class name
    /// clashes with System.Drawing.Printing.PrinterSettings, so the service writes that one fully
    /// qualified.
    /// </summary>
    [JsonPropertyName("printerSettings")]
    public Dictionary<string, PrinterSettings> PrinterSettings { get; set; } = new();

    [JsonPropertyName("printOnSuccess")]
    public bool PrintOnSuccess { get; set; } = false;

    [JsonPropertyName("printOnError")]
    public bool PrintOnError { get; set; } = false;

    [JsonPropertyName("printTargetFiles")]
    public bool PrintTargetFiles { get; set; } = true;

    [JsonPropertyName("printProcessingReport")]
    public bool PrintProcessingReport { get; set; } = false;

    [JsonPropertyName("skipPrintingEnabled")]
    public bool SkipPrintingEnabled { get; set; } = false;
}

/// <summary>
/// Drucker-Einstellungen
/// </summary>
public class PrinterSettings
{
    /// <summary>
    /// The range 1–10 is not evaluated for entries reached through the PrinterSettings dictionary.
    /// </summary>
    [JsonPropertyName("copies")]
    [Range(1, 10)]
    public int Copies { get; set; } = 1;

    [JsonPropertyName("paperSource")]
    public string PaperSource { get; set; } = "AutomaticFeed";

    [JsonPropertyName("paperSize")]
    public string PaperSize { get; set; } = "A4";

    [JsonPropertyName("orientation")]
    public string Orientation { get; set; } = "Portrait";

    [JsonPropertyName("duplex")]
    public bool Duplex { get; set; } = false;

    [JsonPropertyName("color")]
    public bool Color { get; set; } = false;

    [JsonPropertyName("quality")]
    public string Quality { get; set; } = "Normal";
}

/// <summary>
/// Sicherheits-Konfiguration
/// </summary>
public class SecurityConfiguration
{
    [JsonPropertyName("enableFileIntegrityChecks")]
    public bool EnableFileIntegrityChecks { get; set; } = true;

    [JsonPropertyName("enableVirusScanning")]
    public bool EnableVirusScanning { get; set; } = false;

    /// <summary>
    /// Entries carry their leading dot, as in ".pdf", so they compare against extensions that
    /// include the dot.
    /// </summary>
    [JsonPropertyName("allowedFileExtensions")]
    public List<string> AllowedFileExtensions { get; set; } = new()
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".txt", ".rtf", ".jpg", ".jpeg", ".png", ".tiff"
    };

    [JsonPropertyName("blockedFileExtensions")]
    public List<string> BlockedFileExtensions { get; set; } = new()
    {
        ".exe", ".bat", ".cmd", ".scr", ".pif", ".com", ".vbs", ".js", ".jar"
    };

    /// <summary>
    /// The file stores this under the key "maxFileSize". The default is 100 × 1024 × 1024 =
    /// 104,857,600 bytes.
    /// </summary>
    [JsonPropertyName("maxFileSize")]
    [Range(1, int.MaxValue)]
    public long MaxFileSizeBytes { get; set; } = 100 * 1024 * 1024; // 100 MB

    [JsonPropertyName("quarantineSuspiciousFiles")]
    public bool QuarantineSuspiciousFiles { get; set; } = true;

    [JsonPropertyName("quarantinePath")]
    public string? QuarantinePath { get; set; }
}

/// <summary>
/// Protokollierungs-Konfiguration
/// </summary>
public class LoggingConfiguration
{
    [JsonPropertyName("logLevel")]
    public string LogLevel { get; set; } = "Information";

    [JsonPropertyName("enableConsoleLogging")]
    public bool EnableConsoleLogging { get; set; } = false;

    [JsonPropertyName("enableEventLogging")]
    public bool EnableEventLogging { get; set; } = true;

    [JsonPropertyName("enableFileLogging")]
    public bool EnableFileLogging { get; set; } = true;

    /// <summary>
    /// The default is an absolute Windows path.
    /// </summary>
    [JsonPropertyName("logDirectory")]
    public string LogDirectory { get; set; } = @"C:\AnhangExporter\Logs";

    [JsonPropertyName("logFileName")]
    public string LogFileName { get; set; } = "AnhangExporter.log";

    [JsonPropertyName("maxLogFileSizeMB")]
    [Range(1, 1000)]
    public int MaxLogFileSizeMB { get; set; } = 10;

    [JsonPropertyName("maxLogFiles")]
    [Range(1, 100)]
    public int MaxLogFiles { get; set; } = 10;

    [JsonPropertyName("enableAuditLogging")]
    public bool EnableAuditLogging { get; set; } = true;

    [JsonPropertyName("auditLogPath")]
    public string? AuditLogPath { get; set; }

    [JsonPropertyName("structuredLogging")]
    public bool StructuredLogging { get; set; } = true;
}

/// <summary>
/// Leistungs-Konfiguration
/// </summary>
public class PerformanceConfiguration
{
    /// <summary>
    /// The range 1–100 is checked. The templates set 5 (Basic), 15 (Professional) and 50
    /// (Enterprise).
    /// </summary>
    [JsonPropertyName("maxConcurrentFiles")]
    [Range(1, 100)]
    public int MaxConcurrentFiles { get; set; } = 10;

    /// <summary>
    /// The file stores this under the key "bufferSize". The valid range is 1,024 to 1,048,576
    /// bytes, and the default is 65,536.
    /// </summary>
    [JsonPropertyName("bufferSize")]
    [Range(1024, 1024 * 1024)]
    public int BufferSizeBytes { get; set; } = 64 * 1024; // 64 KB

    /// <summary>
    /// The range is 30–3600 seconds, so a value below 30 fails validation.
    /// </summary>
    [JsonPropertyName("timeoutSeconds")]
    [Range(30, 3600)]
    public int TimeoutSeconds { get; set; } = 300; // 5 minutes

    [JsonPropertyName("retryCount")]
    [Range(0, 10)]
    public int RetryCount { get; set; } = 3;

    [JsonPropertyName("retryDelaySeconds")]
    [Range(1, 60)]
    public int RetryDelaySeconds { get; set; } = 5;

    [JsonPropertyName("enablePerformanceCounters")]
    public bool EnablePerformanceCounters { get; set; } = true;

    [JsonPropertyName("performanceCounterCategory")]
    public string PerformanceCounterCategory { get; set; } = "AnhangExporter";

    [JsonPropertyName("enableHealthChecks")]
    public bool EnableHealthChecks { get; set; } = true;

    /// <summary>
    /// The range 10–3600 seconds is checked. The default is 30.
    /// </summary>
    [JsonPropertyName("healthCheckIntervalSeconds")]
    [Range(10, 3600)]
    public int HealthCheckIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Gets the effective maximum number of worker threads
    /// </summary>
    public int EffectiveMaxWorkerThreads => Math.Min(16, Environment.ProcessorCount * 2);
}
