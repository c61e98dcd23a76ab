/*
 * Carries a detected PDF's path and its target printer name.
 */
namespace AnhangExporter.PrintService;

public class PrintFileEventArgs : EventArgs
{
    public string FilePath { get; set; } = "";
    public string PrinterName { get; set; } = "";
}
