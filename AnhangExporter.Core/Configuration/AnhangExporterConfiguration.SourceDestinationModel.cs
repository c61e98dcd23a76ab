/*
 * Holds the application's top-level settings: source and destination paths, polling interval,
 * protocol, backup switches and one nested settings object per area. Each nested object is created
 * up front, so a fresh instance has no null section.
 */
using AnhangExporter.Core.Authentication;
using AnhangExporter.Core.Validation;
using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Main configuration class for AnhangExporter application
/// </summary>
public class AnhangExporterConfiguration
{
    /// <summary>
    /// Both attributes apply under DataAnnotations validation. The empty default fails Required,
    /// and DirectoryExists also accepts a rooted path whose folder does not exist yet.
    /// </summary>
    [Required]
    [DirectoryExists]
    public string SourcePath { get; set; } = string.Empty;

    [Required]
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 15 minutes, and no range attribute limits it.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 15;

    public ProtocolType Protocol { get; set; } = ProtocolType.FileWatching;

    public bool EnableBackup { get; set; } = true;

    public string BackupPath { get; set; } = string.Empty;

    public bool SilentMode { get; set; } = false;

    public NotificationSettings NotificationSettings { get; set; } = new();

    public PrintingConfiguration PrintingConfiguration { get; set; } = new();

    public LoggingConfiguration LoggingConfiguration { get; set; } = new();

    public PerformanceConfiguration PerformanceConfiguration { get; set; } = new();

    public SecurityConfiguration SecurityConfiguration { get; set; } = new();

    public ProcessingConfiguration ProcessingConfiguration { get; set; } = new();

    public OAuth2Config OAuth2Config { get; set; } = new();
}
