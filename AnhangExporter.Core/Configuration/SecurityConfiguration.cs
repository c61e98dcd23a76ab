using System.Collections.Generic;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration for application security settings
/// </summary>
public class SecurityConfiguration
{
    /// <summary>
    /// Enable file scanning for viruses (requires virus scanner)
    /// </summary>
    public bool EnableVirusScanning { get; set; } = false;

    /// <summary>
    /// Enable path traversal protection
    /// </summary>
    public bool EnableSecurePathValidation { get; set; } = true;

    /// <summary>
    /// Enable file integrity checks
    /// </summary>
    public bool EnableFileIntegrityChecks { get; set; } = true;

    /// <summary>
    /// Allowed file extensions for processing
    /// </summary>
    public List<string> AllowedFileExtensions { get; set; } = new()
    {
        ".pdf", ".doc", ".docx", ".txt"
    };

    /// <summary>
    /// Blocked file extensions for processing
    /// </summary>
    public List<string> BlockedFileExtensions { get; set; } = new()
    {
        ".exe", ".bat", ".cmd", ".ps1"
    };

    /// <summary>
    /// Maximum allowed file size in bytes
    /// </summary>
    public long MaxFileSize { get; set; } = 100 * 1024 * 1024; // 100MB

    /// <summary>
    /// Enable encrypted storage for backups
    /// </summary>
    public bool EnableEncryptedStorage { get; set; } = true;

    /// <summary>
    /// Virus scanner path (if virus scanning enabled)
    /// </summary>
    public string VirusScannerPath { get; set; } = string.Empty;

    /// <summary>
    /// Quarantine suspicious files
    /// </summary>
    public bool QuarantineSuspiciousFiles { get; set; } = true;

    /// <summary>
    /// Quarantine path
    /// </summary>
    public string QuarantinePath { get; set; } = @"C:\AnhangExporter\Quarantine";
}
