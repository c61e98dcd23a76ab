using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration for automatic printing features
/// </summary>
public class PrintingConfiguration
{
    /// <summary>
    /// Enable automatic file printing
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Default printer name (empty for system default)
    /// </summary>
    public string DefaultPrinter { get; set; } = string.Empty;

    /// <summary>
    /// Print files in color (if supported)
    /// </summary>
    public bool PrintInColor { get; set; } = false;

    /// <summary>
    /// Print files in duplex mode (if supported)
    /// </summary>
    public bool PrintDuplex { get; set; } = false;

    /// <summary>
    /// Number of copies to print per file
    /// </summary>
    public int PrintCopies { get; set; } = 1;

    /// <summary>
    /// Paper size for printing
    /// </summary>
    public string PaperSize { get; set; } = "A4";

    /// <summary>
    /// Printer mappings for different file types or sources
    /// </summary>
    public List<PrinterMapping> PrinterMappings { get; set; } = [];

    /// <summary>
    /// Maximum print retry attempts
    /// </summary>
    [Range(1, 10)]
    public int PrintRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Timeout for print operations in milliseconds
    /// </summary>
    [Range(1000, 60000)]
    public int PrintTimeoutMs { get; set; } = 30000;
}

/// <summary>
/// Mapping between file patterns and specific printers
/// </summary>
public class PrinterMapping
{
    /// <summary>
    /// File pattern to match (supports wildcards)
    /// </summary>
    public string FilePattern { get; set; } = string.Empty;

    /// <summary>
    /// Source path to match (supports wildcards and regex)
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Printer to use for matching files
    /// </summary>
    public string PrinterName { get; set; } = string.Empty;

    /// <summary>
    /// Print settings specific to this printer
    /// </summary>
    public PrintSettings Settings { get; set; } = new();
}

/// <summary>
/// Specific print settings for a printer mapping
/// </summary>
public class PrintSettings
{
    /// <summary>
    /// Each mapping gets its own defaults. A mapping with no Settings keeps these values, and they
    /// do not follow the global PrintingConfiguration values.
    /// </summary>
    public bool Color { get; set; } = false;
    public bool Duplex { get; set; } = false;
    /// <summary>
    /// PaperSize is a free string. Nothing here limits it to known sizes.
    /// </summary>
    public string PaperSize { get; set; } = "A4";
    /// <summary>
    /// There is no Range attribute here, so attribute validation accepts any int, including zero or
    /// negative copies.
    /// </summary>
    public int Copies { get; set; } = 1;
    /// <summary>
    /// The listed values are only a convention. Any string is accepted, so consumers must handle
    /// unknown values.
    /// </summary>
    public string Quality { get; set; } = "Normal"; // Draft, Normal, High
}
