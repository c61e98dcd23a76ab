namespace AnhangExporter.PrintService;

/// <summary>
/// The folder watcher of the improved tray: the queue reports each printed file back, so a new PDF
/// under the same name is taken at once instead of waiting out the 10-second repeat window.
/// </summary>
public class ImprovedMultiDirectoryWatcher(string basePath, PrintServiceSettings? settings) : MultiDirectoryWatcher(basePath)
{
    public void MarkFileProcessingComplete(string filePath)
    {
        lock (processedFiles)
        {
            processedFiles.Remove(filePath);
            fileLastProcessed.Remove(filePath);
        }
    }
}
