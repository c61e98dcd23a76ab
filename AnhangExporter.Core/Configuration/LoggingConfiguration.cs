using System;
using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration for application logging
/// </summary>
public class LoggingConfiguration
{
    /// <summary>
    /// Enable console logging
    /// </summary>
    public bool EnableConsoleLogging { get; set; } = false; // Disabled by default for production

    /// <summary>
    /// Enable file logging
    /// </summary>
    public bool EnableFileLogging { get; set; } = true;

    /// <summary>
    /// Enable event log logging
    /// </summary>
    public bool EnableEventLogLogging { get; set; } = true;

    /// <summary>
    /// Minimum log level
    /// </summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>
    /// Maximum log file size in MB
    /// </summary>
    [Range(1, 1000)]
    public int MaxLogFileSizeMB { get; set; } = 50;

    /// <summary>
    /// Number of days to retain log files
    /// </summary>
    [Range(1, 365)]
    public int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Log file naming pattern
    /// </summary>
    public string LogFilePattern { get; set; } = "anhangexporter-{Date}.log";

    /// <summary>
    /// Enable structured logging (JSON format)
    /// </summary>
    public bool StructuredLogging { get; set; } = true;

    /// <summary>
    /// Log categories and their minimum levels
    /// </summary>
    public Dictionary<string, string> LogCategories { get; set; } = [];
}
