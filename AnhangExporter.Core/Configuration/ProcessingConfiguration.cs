using System.Collections.Generic;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration for Smart Document Processing service
/// </summary>
public class ProcessingConfiguration
{
    /// <summary>
    /// Enable file type validation and filtering
    /// </summary>
    public bool EnableFileTypeValidation { get; set; } = true;

    /// <summary>
    /// Automatically delete source file after successful processing
    /// </summary>
    public bool DeleteSourceAfterProcessing { get; set; } = false;

    /// <summary>
    /// Create processing log for each file
    /// </summary>
    public bool CreateProcessingLog { get; set; } = true;

    /// <summary>
    /// Enable automatic file backup before processing
    /// </summary>
    public bool EnableFileBackup { get; set; } = true;

    /// <summary>
    /// Enable duplicate file detection
    /// </summary>
    public bool EnableDuplicateDetection { get; set; } = true;

    /// <summary>
    /// Strategy for handling duplicate files
    /// </summary>
    public string DuplicateHandlingStrategy { get; set; } = "Skip"; // Skip, Overwrite, Rename

    /// <summary>
    /// Enable real-time file monitoring
    /// </summary>
    public bool EnableFileWatching { get; set; } = true;

    /// <summary>
    /// Supported file formats
    /// </summary>
    public List<string> SupportedFormats { get; set; } = new() { "PDF", "DOC", "DOCX", "TXT" };

    /// <summary>
    /// Rules for automatic file organization
    /// </summary>
    public Dictionary<string, ProcessingRule> ProcessingRules { get; set; } = new();
}

/// <summary>
/// Processing rule for file handling
/// </summary>
public class ProcessingRule
{
    /// <summary>
    /// Rules are keyed by dictionary key, and nothing here keeps Name equal to that key or unique.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string FilePattern { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    /// <summary>
    /// A rule whose JSON omits Enabled is active by default.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// With System.Text.Json, values bound to object arrive as JsonElement rather than string or
    /// number, so readers must convert them explicitly.
    /// </summary>
    public Dictionary<string, object> Actions { get; set; } = new();
}
