using AnhangExporter.Core.Configuration;

namespace AnhangExporter.Core.Services;

/// <summary>
/// Interface for asynchronous file processing operations
/// </summary>
public interface IAsyncFileProcessor
{
    /// <summary>
    /// Process a single file asynchronously
    /// </summary>
    /// <param name="sourceFilePath">Source file path</param>
    /// <param name="processingPath">Processing path configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Processing result</returns>
    Task<FileProcessingResult> ProcessFileAsync(string sourceFilePath, ProcessingPath processingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process multiple files concurrently
    /// </summary>
    /// <param name="sourceFilePaths">Collection of source file paths</param>
    /// <param name="processingPath">Processing path configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of processing results</returns>
    Task<IEnumerable<FileProcessingResult>> ProcessFilesAsync(IEnumerable<string> sourceFilePaths, ProcessingPath processingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process files in a directory asynchronously
    /// </summary>
    /// <param name="directoryPath">Directory path to process</param>
    /// <param name="processingPath">Processing path configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async enumerable of processing results</returns>
    IAsyncEnumerable<FileProcessingResult> ProcessDirectoryAsync(string directoryPath, ProcessingPath processingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate a file before processing
    /// </summary>
    /// <param name="filePath">File path to validate</param>
    /// <param name="processingPath">Processing path configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<ValidationResult> ValidateFileAsync(string filePath, ProcessingPath processingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get processing status for a file
    /// </summary>
    /// <param name="fileId">File processing identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Processing status</returns>
    Task<ProcessingStatus> GetProcessingStatusAsync(string fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel processing for a specific file
    /// </summary>
    /// <param name="fileId">File processing identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if cancellation was successful</returns>
    Task<bool> CancelProcessingAsync(string fileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Event raised when file processing starts
    /// </summary>
    event EventHandler<FileProcessingStartedEventArgs>? ProcessingStarted;

    /// <summary>
    /// Event raised when file processing completes
    /// </summary>
    event EventHandler<FileProcessingCompletedEventArgs>? ProcessingCompleted;

    /// <summary>
    /// Event raised when file processing progresses
    /// </summary>
    event EventHandler<FileProcessingProgressEventArgs>? ProcessingProgress;
}

/// <summary>
/// Processing status enumeration
/// </summary>
public enum ProcessingStatus
{
    /// <summary>
    /// Zero value, so a default ProcessingStatus is Pending. Values are positional from Pending 0
    /// to Skipped 6. Inserting a member renumbers all later ones, which changes stored or
    /// serialized numbers.
    /// </summary>
    Pending,
    Validating,
    Processing,
    Completed,
    Failed,
    Cancelled,
    Skipped
}
