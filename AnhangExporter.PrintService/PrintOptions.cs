/*
 * Carries per-call print settings with defaults: the wait limit, copies and page range for the
 * external tool, and switches for repair and fallback methods.
 */
namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Options for PDF printing
    /// </summary>
    public class PrintOptions
    {
        public int TimeoutSeconds { get; set; } = 60;
        public int Copies { get; set; } = 1;
        public string PageRange { get; set; }
        public bool AttemptRepair { get; set; } = true;
        public bool UseFallbackMethods { get; set; } = true;
        public bool AllowImageConversion { get; set; } = false;
    }
}
