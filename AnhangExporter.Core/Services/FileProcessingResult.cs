/*
 * Defines an immutable per-file outcome record with factory methods for completed, failed and
 * skipped outcomes, plus three EventArgs types for start, progress and completion notifications.
 * Each event args object stamps its own UTC time in its constructor, so the time marks when the
 * object was built. The completion args wrap a result record. Failed and skipped results have a
 * null target path, and Skipped stores its reason in ErrorMessage with zero duration and size.
 */
using AnhangExporter.Core.Configuration;

namespace AnhangExporter.Core.Services;

/// <summary>
/// Represents the result of processing a single file
/// </summary>
public record FileProcessingResult(
    string FileId,
    string SourcePath,
    string? TargetPath,
    ProcessingStatus Status,
    string? ErrorMessage = null,
    TimeSpan ProcessingDuration = default,
    long FileSizeBytes = 0,
    Dictionary<string, object>? Metadata = null)
{
    /// <summary>
    /// Create a successful result
    /// </summary>
    public static FileProcessingResult Success(string fileId, string sourcePath, string targetPath, TimeSpan duration, long fileSize = 0)
        => new(fileId, sourcePath, targetPath, ProcessingStatus.Completed, null, duration, fileSize);

    /// <summary>
    /// Create a failed result
    /// </summary>
    public static FileProcessingResult Failed(string fileId, string sourcePath, string errorMessage, TimeSpan duration = default)
        => new(fileId, sourcePath, null, ProcessingStatus.Failed, errorMessage, duration);

    /// <summary>
    /// Create a skipped result
    /// </summary>
    public static FileProcessingResult Skipped(string fileId, string sourcePath, string reason)
        => new(fileId, sourcePath, null, ProcessingStatus.Skipped, reason);
}

/// <summary>
/// Event args for file processing started
/// </summary>
public class FileProcessingStartedEventArgs : EventArgs
{
    public string FileId { get; }
    public string SourcePath { get; }
    public ProcessingPath ProcessingPath { get; }
    /// <summary>
    /// Set from DateTime.UtcNow, so compare it only with other UTC values such as CompletionTime.
    /// </summary>
    public DateTime StartTime { get; }

    public FileProcessingStartedEventArgs(string fileId, string sourcePath, ProcessingPath processingPath)
    {
        FileId = fileId;
        SourcePath = sourcePath;
        ProcessingPath = processingPath;
        StartTime = DateTime.UtcNow;
    }
}

/// <summary>
/// Event args for file processing completed
/// </summary>
public class FileProcessingCompletedEventArgs : EventArgs
{
    public FileProcessingResult Result { get; }
    /// <summary>
    /// Result.ProcessingDuration is supplied separately by the caller and need not equal
    /// CompletionTime minus a matching StartTime.
    /// </summary>
    public DateTime CompletionTime { get; }

    public FileProcessingCompletedEventArgs(FileProcessingResult result)
    {
        Result = result;
        CompletionTime = DateTime.UtcNow;
    }
}

/// <summary>
/// Event args for file processing progress
/// </summary>
public class FileProcessingProgressEventArgs : EventArgs
{
    public string FileId { get; }
    public ProcessingStatus Status { get; }
    /// <summary>
    /// Stored as given with no clamping, so values outside 0 to 100 pass through unchanged.
    /// </summary>
    public int ProgressPercentage { get; }
    public string? StatusMessage { get; }
    public DateTime Timestamp { get; }

    public FileProcessingProgressEventArgs(string fileId, ProcessingStatus status, int progressPercentage, string? statusMessage = null)
    {
        FileId = fileId;
        Status = status;
        ProgressPercentage = progressPercentage;
        StatusMessage = statusMessage;
        // UTC like the other event args, so progress entries can be ordered against start and
        // completion times.
        Timestamp = DateTime.UtcNow;
    }
}
