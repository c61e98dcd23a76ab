/*
 * Copies files from a source location into a target folder, one at a time or many at once, and
 * reports progress through events and a per-file status map. Each ProcessFileAsync call registers
 * a linked cancellation source and a status under a generated file id. It then waits for a slot on
 * a semaphore sized from configuration, validates the file, copies it through
 * ProcessFileInternalAsync and runs the print step if asked. ProcessFilesAsync starts all files
 * together and relies on the semaphore to throttle them, while ProcessDirectoryAsync streams
 * directory entries through a channel and handles them one after another. Status entries and
 * cancellation sources exist only while a file is in flight, and the completion event fires from
 * ProcessFileAsync's finally block on each call.
 */
using AnhangExporter.Core.Configuration;
using AnhangExporter.Core.ErrorHandling;
using AnhangExporter.Core.Security;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace AnhangExporter.Core.Services;

/// <summary>
/// Asynchronous file processing service with concurrent processing and progress reporting
/// </summary>
public class AsyncFileProcessor : IAsyncFileProcessor, IDisposable
{
    private readonly ILogger<AsyncFileProcessor> _logger;
    private readonly IErrorHandler _errorHandler;
    /// <summary>
    /// Limits how many files can be between WaitAsync and Release at once; ProcessFilesAsync starts
    /// every task immediately and relies on this to throttle them.
    /// </summary>
    private readonly SemaphoreSlim _concurrencySemaphore;
    /// <summary>
    /// Maps each in-flight file id to its linked cancellation source so CancelProcessingAsync and
    /// Dispose can reach it; entries are removed in ProcessFileAsync's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _processingFiles;
    /// <summary>
    /// Holds the last status written by UpdateStatus for each in-flight file id; it is cleared when
    /// the file finishes, so later lookups fall back to Pending.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProcessingStatus> _fileStatuses;
    private readonly AnhangExporterConfiguration _configuration;
    private readonly NetworkFileOperations _networkFileOps;
    
    /// <summary>
    /// The three events are raised synchronously on whatever thread runs the current step, so a
    /// slow handler also slows the copy loop that raises progress events.
    /// </summary>
    public event EventHandler<FileProcessingStartedEventArgs>? ProcessingStarted;
    public event EventHandler<FileProcessingCompletedEventArgs>? ProcessingCompleted;
    public event EventHandler<FileProcessingProgressEventArgs>? ProcessingProgress;
    
    public AsyncFileProcessor(
        ILogger<AsyncFileProcessor> logger,
        IErrorHandler errorHandler,
        AnhangExporterConfiguration configuration)
    {
        _logger = logger;
        _errorHandler = errorHandler;
        _configuration = configuration;
        // The initial count comes from MaxConcurrentFiles and no maximum is set; a value of zero
        // makes every WaitAsync wait until its token is cancelled.
        _concurrencySemaphore = new SemaphoreSlim(configuration.Performance.MaxConcurrentFiles);
        _processingFiles = new ConcurrentDictionary<string, CancellationTokenSource>();
        _fileStatuses = new ConcurrentDictionary<string, ProcessingStatus>();
        
        // Initialize network file operations with logger wrapper
        _networkFileOps = new NetworkFileOperations(logger as ILogger<NetworkFileOperations>);
    }
    
    /// <summary>
    /// Validation failures, cancellation and unexpected exceptions are all turned into Failed
    /// results, and the same result object is passed to ProcessingCompleted.
    /// </summary>
    public async Task<FileProcessingResult> ProcessFileAsync(
        string sourceFilePath, 
        ProcessingPath processingPath, 
        CancellationToken cancellationToken = default)
    {
        // The id is the file name plus a UTC timestamp down to milliseconds; it keys both
        // dictionaries for this call and appears in every event raised for it.
        var fileId = GenerateFileId(sourceFilePath);
        
        var startTime = DateTime.UtcNow;
        // Assigned inside every return expression so the finally block can hand the same result to
        // ProcessingCompleted.
        FileProcessingResult? finalResult = null;
        
        try
        {
            // Create cancellation token for this file
            using var processingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Registered before waiting on the semaphore, so a file queued behind others can
            // already be cancelled through CancelProcessingAsync.
            _processingFiles[fileId] = processingCts;
            
            // Update status
            UpdateStatus(fileId, ProcessingStatus.Validating, 0, "Validating file");
            
            // Fire started event
            ProcessingStarted?.Invoke(this, new FileProcessingStartedEventArgs(fileId, sourceFilePath, processingPath));
            
            // While the file waits here for a slot, its status already reads Validating and the
            // started event has already fired; cancelling during the wait throws before the inner
            // try is entered.
            await _concurrencySemaphore.WaitAsync(processingCts.Token);
            
            // The inner try is entered only after the slot is acquired, which keeps Release paired
            // with a successful WaitAsync and never frees a slot that was not taken.
            try
            {
                // The work runs through the error handler along with an operation name built from
                // the file id and the configured retry count; what the handler does with them is
                // decided inside it.
                var result = await _errorHandler.ExecuteWithHandlingAsync(
                    async () =>
                    {
                        // Validate file
                        var validationResult = await ValidateFileAsync(sourceFilePath, processingPath, processingCts.Token);
                        // A validation failure returns early with zero duration and no Failed
                        // status update, so the last status seen for this file stays Validating
                        // until cleanup.
                        if (!validationResult.IsValid)
                        {
                            // Joins the messages of every entry, warnings included, e.g. "File is
                            // currently locked by another process, File matches exclusion
                            // pattern".
                            var validationErrors = string.Join(", ", validationResult.Errors.Select(e => e.Message));
                            return FileProcessingResult.Failed(fileId, sourceFilePath, $"Validation failed: {validationErrors}", TimeSpan.Zero);
                        }
                        
                        UpdateStatus(fileId, ProcessingStatus.Processing, 25, "Processing file");
                        
                        // Process the file
                        var result = await ProcessFileInternalAsync(fileId, sourceFilePath, processingPath, processingCts.Token);
                        
                        // ProcessFileInternalAsync has already set a status; this repeats the
                        // result's status with progress 100, so a run that returns normally ends
                        // with a closing progress event.
                        UpdateStatus(fileId, result.Status, 100, "Processing completed");
                        return result;
                    },
                    $"ProcessFile-{fileId}",
                    sourceFilePath,
                    _configuration.Performance.MaxRetryAttempts
                );
                
                return finalResult = result;
            }
            finally
            {
                _concurrencySemaphore.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the caller's token or CancelProcessingAsync cancels the linked source,
            // for example during the semaphore wait or when ProcessFileInternalAsync rethrows; the
            // duration is counted from entry and so includes time spent queued.
            var duration = DateTime.UtcNow - startTime;
            return finalResult = FileProcessingResult.Failed(fileId, sourceFilePath, "Operation was cancelled", duration);
        }
        catch (Exception ex)
        {
            var duration = DateTime.UtcNow - startTime;
            _logger.LogError(ex, "Failed to process file {FilePath}", sourceFilePath);
            return finalResult = FileProcessingResult.Failed(fileId, sourceFilePath, ex.Message, duration);
        }
        finally
        {
            // Clean up
            _processingFiles.TryRemove(fileId, out _);
            // Removing the status here means GetProcessingStatusAsync reports Pending for a
            // finished file, the same as for an unknown id.
            _fileStatuses.TryRemove(fileId, out _);
            
            // Subscribers get the same result as the caller, failures included.
            ProcessingCompleted?.Invoke(this, new FileProcessingCompletedEventArgs(finalResult!));
        }
    }
    
    /// <summary>
    /// All files are started at once, and the semaphore inside ProcessFileAsync limits how many
    /// actually copy in parallel; on the normal path, results keep the input order.
    /// </summary>
    public async Task<IEnumerable<FileProcessingResult>> ProcessFilesAsync(
        IEnumerable<string> sourceFilePaths, 
        ProcessingPath processingPath, 
        CancellationToken cancellationToken = default)
    {
        var results = new List<FileProcessingResult>();
        // Materialized once, so the catch below inspects these tasks instead of starting new ones.
        var tasks = sourceFilePaths.Select(filePath => 
            ProcessFileAsync(filePath, processingPath, cancellationToken)).ToList();
        
        try
        {
            var fileResults = await Task.WhenAll(tasks);
            results.AddRange(fileResults);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing multiple files");
            
            // Collect successful results even if some failed
            foreach (var task in tasks)
            {
                // In this fallback, only completed and faulted tasks produce entries; cancelled
                // tasks are left out, so the list can be shorter than the input.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    results.Add(task.Result);
                }
                else if (task.IsFaulted)
                {
                    // Create failed result for faulted tasks
                    var filePath = sourceFilePaths.ElementAt(tasks.IndexOf(task));
                    // A fresh id is generated here, so it carries a new timestamp rather than the
                    // one the failed call used.
                    var fileId = GenerateFileId(filePath);
                    results.Add(FileProcessingResult.Failed(fileId, filePath, "Task faulted", TimeSpan.Zero));
                }
            }
        }
        
        return results;
    }
    
    /// <summary>
    /// Yields results one at a time as files are found; a missing directory yields a single Failed
    /// result keyed by the directory path instead of throwing.
    /// </summary>
    public async IAsyncEnumerable<FileProcessingResult> ProcessDirectoryAsync(
        string directoryPath, 
        ProcessingPath processingPath, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(directoryPath))
        {
            var fileId = GenerateFileId(directoryPath);
            yield return FileProcessingResult.Failed(fileId, directoryPath, "Directory does not exist", TimeSpan.Zero);
            yield break;
        }
        
        // The channel is unbounded, so the enumeration task never waits for the consumer, and
        // paths found faster than they are processed accumulate in memory.
        var channel = Channel.CreateUnbounded<string>();
        var writer = channel.Writer;
        var reader = channel.Reader;
        
        // Start directory enumeration
        var enumerationTask = Task.Run(async () =>
        {
            try
            {
                // Each pattern is searched separately and only at the top level; subfolders are
                // not visited.
                foreach (var pattern in processingPath.FilePatterns)
                {
                    var files = Directory.EnumerateFiles(directoryPath, pattern, SearchOption.TopDirectoryOnly);
                    
                    foreach (var file in files)
                    {
                        // This filter drops disabled paths, excluded names and oversize files
                        // before they reach the channel; ValidateFileAsync still runs on each
                        // queued file later.
                        if (ShouldProcessFile(file, processingPath))
                        {
                            await writer.WriteAsync(file, cancellationToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Enumeration errors are logged and not rethrown, so paths already written are
                // still processed and the sequence simply ends early.
                _logger.LogError(ex, "Error enumerating directory {Directory}", directoryPath);
            }
            finally
            {
                // Completing the writer on every exit lets ReadAllAsync below finish; without it,
                // the await foreach would wait forever.
                writer.Complete();
            }
        }, cancellationToken);
        
        // Process files as they become available
        await foreach (var filePath in reader.ReadAllAsync(cancellationToken))
        {
            // Each file is awaited before the next is read, so this loop on its own never holds
            // more than one semaphore slot.
            yield return await ProcessFileAsync(filePath, processingPath, cancellationToken);
        }
        
        // Observes the producer task after the channel drains; its body catches its own errors,
        // but this await can still throw if Task.Run was cancelled before the task started.
        await enumerationTask;
    }
    
    /// <summary>
    /// Collects every problem instead of stopping at the first, except for a missing file, which
    /// returns at once because the later checks need the file; any exception is caught and added as
    /// an Error entry.
    /// </summary>
    public async Task<ValidationResult> ValidateFileAsync(
        string filePath, 
        ProcessingPath processingPath, 
        CancellationToken cancellationToken = default)
    {
        var errors = new List<ValidationError>();
        
        try
        {
            // File existence check
            if (!File.Exists(filePath))
            {
                errors.Add(new ValidationError("File", $"File does not exist", ValidationSeverity.Error));
                return ValidationResult.Invalid(errors);
            }
            
            // Path validation
            if (OperatingSystem.IsWindows())
            {
                // The path safety check runs only on Windows; on other systems this step is
                // skipped.
                if (!SecurePathValidator.IsValidPath(filePath))
                {
                    errors.Add(new ValidationError("Path", "File path is invalid or unsafe", ValidationSeverity.Error));
                }
            }
            
            var fileInfo = new FileInfo(filePath);
            
            // File size check
            if (fileInfo.Length > processingPath.MaxFileSizeBytes)
            {
                errors.Add(new ValidationError("Size", 
                    $"File size ({fileInfo.Length:N0} bytes) exceeds maximum allowed size ({processingPath.MaxFileSizeBytes:N0} bytes)", 
                    ValidationSeverity.Error));
            }
            
            // Extension check
            var extension = fileInfo.Extension.ToLowerInvariant();
            // Each pattern loses its asterisks and is compared with the lowercased extension:
            // "*.pdf" becomes ".pdf" and matches "Scan.PDF", while "scan*.pdf" becomes "scan.pdf"
            // and matches nothing.
            if (!processingPath.FilePatterns.Any(pattern => 
                pattern.Replace("*", "").Equals(extension, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add(new ValidationError("Extension", 
                    $"File extension '{extension}' is not supported", 
                    ValidationSeverity.Warning));
            }
            
            // Exclude patterns check
            if (processingPath.ExcludePatterns.Any(pattern => 
                fileInfo.Name.Contains(pattern.Replace("*", ""), StringComparison.OrdinalIgnoreCase)))
            {
                // Exclude patterns are matched as substrings of the file name after their
                // asterisks are removed, so "*temp*" excludes "attempt.txt" as well as "temp.pdf".
                errors.Add(new ValidationError("Pattern", 
                    $"File matches exclusion pattern", 
                    ValidationSeverity.Warning));
            }
            
            // File lock check
            if (IsFileLocked(filePath))
            {
                errors.Add(new ValidationError("Lock", 
                    $"File is currently locked by another process", 
                    ValidationSeverity.Warning));
            }
            
            // Security validation
            if (_configuration.Security.EnableFileIntegrityChecks)
            {
                // Adds its own entry on failure instead of throwing, so the count below includes
                // it.
                await ValidateFileIntegrityAsync(filePath, errors, cancellationToken);
            }
            
            // Any entry, Warning or Error, leads to Invalid; Valid is returned only when no check
            // added anything.
            return errors.Count == 0 ? ValidationResult.Valid : ValidationResult.Invalid(errors);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating file {FilePath}", filePath);
            errors.Add(new ValidationError("Validation", $"Validation error: {ex.Message}", ValidationSeverity.Error));
            return ValidationResult.Invalid(errors);
        }
    }
    
    /// <summary>
    /// Sees only in-flight statuses; ids never seen and ids already finished both return Pending.
    /// </summary>
    public Task<ProcessingStatus> GetProcessingStatusAsync(string fileId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_fileStatuses.GetValueOrDefault(fileId, ProcessingStatus.Pending));
    }
    
    /// <summary>
    /// Returns true only while the id is still registered; after the cancel, ProcessFileAsync ends
    /// through its cancellation path and removes the entry.
    /// </summary>
    public Task<bool> CancelProcessingAsync(string fileId, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_processingFiles.TryGetValue(fileId, out var cts))
            {
                cts.Cancel();
                UpdateStatus(fileId, ProcessingStatus.Cancelled, 100, "Processing cancelled");
                _logger.LogInformation("Cancelled processing for file {FileId}", fileId);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling processing for file {FileId}", fileId);
            return Task.FromResult(false);
        }
    }
    
    // Private methods
    private async Task<FileProcessingResult> ProcessFileInternalAsync(
        string fileId, 
        string sourceFilePath, 
        ProcessingPath processingPath, 
        CancellationToken cancellationToken)
    {
        // This duration covers only the copy and print steps, not validation or time spent queued.
        var startTime = DateTime.UtcNow;
        var fileInfo = new FileInfo(sourceFilePath);
        
        try
        {
            // Generate target path
            var targetFilePath = GenerateTargetFilePath(sourceFilePath, processingPath);
            
            UpdateStatus(fileId, ProcessingStatus.Processing, 50, "Copying file");
            
            // Ensure target directory exists
            var targetDirectory = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(targetDirectory))
            {
                // UNC targets go through the network helper only when credentials are set; a UNC
                // target without credentials falls through to Directory.CreateDirectory.
                if (NetworkFileOperations.IsUncPath(targetDirectory) && processingPath.NetworkCredentials != null)
                {
                    var (success, error) = await _networkFileOps.CreateDirectoryAsync(targetDirectory, processingPath.NetworkCredentials);
                    if (!success)
                    {
                        // Turned into an exception so the general catch below reports it as a
                        // Failed result, like any other I/O error.
                        throw new IOException($"Failed to create directory: {error}");
                    }
                }
                else if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }
            }
            
            // Copy file with progress reporting
            await CopyFileWithProgressAsync(sourceFilePath, targetFilePath, fileId, processingPath, cancellationToken);
            
            UpdateStatus(fileId, ProcessingStatus.Processing, 75, "Finalizing");
            
            // Print if requested
            if (processingPath.PrintAfterProcessing && !string.IsNullOrEmpty(processingPath.PrinterName))
            {
                // Printing errors are caught inside PrintFileAsync, so they never change the
                // result.
                await PrintFileAsync(targetFilePath, processingPath.PrinterName, cancellationToken);
            }
            
            var duration = DateTime.UtcNow - startTime;
            UpdateStatus(fileId, ProcessingStatus.Completed, 100, "Completed successfully");
            
            return FileProcessingResult.Success(fileId, sourceFilePath, targetFilePath, duration, fileInfo.Length);
        }
        catch (OperationCanceledException)
        {
            UpdateStatus(fileId, ProcessingStatus.Cancelled, 100, "Cancelled");
            // Rethrown so cancellation leaves this method as an exception rather than as a Failed
            // result.
            throw;
        }
        catch (Exception ex)
        {
            var duration = DateTime.UtcNow - startTime;
            UpdateStatus(fileId, ProcessingStatus.Failed, 100, $"Failed: {ex.Message}");
            // Other exceptions become a Failed result that is returned normally, so callers learn
            // of the failure through the result.
            return FileProcessingResult.Failed(fileId, sourceFilePath, ex.Message, duration);
        }
    }
    
    /// <summary>
    /// Maps copy progress into the 50 to 75 band of overall progress; the credentialed network
    /// helper is used when either end is a UNC path, and a buffered stream copy otherwise.
    /// </summary>
    private async Task CopyFileWithProgressAsync(
        string sourcePath, 
        string targetPath, 
        string fileId, 
        ProcessingPath processingPath,
        CancellationToken cancellationToken)
    {
        // Check if we need network file operations
        bool isNetworkPath = NetworkFileOperations.IsUncPath(sourcePath) || NetworkFileOperations.IsUncPath(targetPath);
        
        if (isNetworkPath && processingPath.NetworkCredentials != null)
        {
            // Use network file operations with progress reporting
            var progress = new Progress<long>(bytesRead =>
            {
                // The length is read from disk again on every report to turn the byte count into a
                // percentage.
                var fileInfo = new FileInfo(sourcePath);
                var percentComplete = (int)((bytesRead * 100) / fileInfo.Length);
                // The math is integer: at 40 percent copied, 50 + 40*25/100 = 60; at 10 percent,
                // 250/100 truncates to 2, giving 52; at 100 percent it reaches 75.
                var progressPercent = 50 + (percentComplete * 25 / 100); // 50-75% range
                UpdateStatus(fileId, ProcessingStatus.Processing, progressPercent, $"Copying: {percentComplete}%");
            });
            
            var (success, error) = await _networkFileOps.CopyFileAsync(
                sourcePath, targetPath, true, processingPath.NetworkCredentials, progress);
            
            if (!success)
            {
                throw new IOException($"Failed to copy file: {error}");
            }
        }
        else
        {
            // Fallback to traditional file copy
            const int bufferSize = 65536; // 64KB buffer for better performance
            var buffer = new byte[bufferSize];
            
            using var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, true);
            // FileMode.Create truncates an existing target, which is how OverwriteExisting takes
            // effect when GenerateTargetFilePath keeps the original name.
            using var targetStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true);
            
            var totalBytes = sourceStream.Length;
            var totalBytesRead = 0L;
            
            int bytesRead;
            // Each pass copies up to 64 KB and raises one progress event, so a 1 MB file read in
            // full 64 KB chunks produces 16 events.
            while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await targetStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                totalBytesRead += bytesRead;
                
                // Report progress
                var percentComplete = (int)((totalBytesRead * 100) / totalBytes);
                var progress = 50 + (percentComplete * 25 / 100); // 50-75% range
                UpdateStatus(fileId, ProcessingStatus.Processing, progress, $"Copying: {percentComplete}%");
            }
            
            // Ensure data is flushed
            await targetStream.FlushAsync(cancellationToken);
        }
    }
    
    /// <summary>
    /// Logs the request and waits one second; any exception, cancellation included, is logged as a
    /// warning and not rethrown.
    /// </summary>
    private async Task PrintFileAsync(string filePath, string printerName, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Printing file {FilePath} to {Printer}", filePath, printerName);
            
            // Simulate printing delay
            await Task.Delay(1000, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to print file {FilePath}", filePath);
            // Don't fail the entire process if printing fails
        }
    }
    
    private string GenerateTargetFilePath(string sourceFilePath, ProcessingPath processingPath)
    {
        var fileName = Path.GetFileName(sourceFilePath);
        // UseDefaultPath replaces the path's own TargetPath with the configured export folder.
        var targetDirectory = processingPath.UseDefaultPath ? _configuration.Paths.DefaultExportPath : processingPath.TargetPath;
        
        // Add timestamp if requested
        if (processingPath.Options.AddTimestampToName)
        {
            // Uses local time with the path's format string; e.g. "invoice.pdf" with format
            // "yyyyMMdd" becomes "invoice_", then the eight-digit date, then ".pdf".
            var timestamp = DateTime.Now.ToString(processingPath.Options.TimestampFormat);
            var nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            fileName = $"{nameWithoutExtension}_{timestamp}{extension}";
        }
        
        var targetFilePath = Path.Combine(targetDirectory, fileName);
        
        // Handle file name conflicts
        if (File.Exists(targetFilePath) && !processingPath.Options.OverwriteExisting)
        {
            // When OverwriteExisting is set, the existing name is kept and the copy replaces that
            // file.
            targetFilePath = GenerateUniqueFileName(targetFilePath);
        }
        
        return targetFilePath;
    }
    
    private string GenerateUniqueFileName(string basePath)
    {
        var directory = Path.GetDirectoryName(basePath) ?? "";
        var nameWithoutExtension = Path.GetFileNameWithoutExtension(basePath);
        var extension = Path.GetExtension(basePath);
        var counter = 1;
        
        string newPath;
        do
        {
            // Counts up from 1 until a free name is found: if "report.pdf" and "report (1).pdf"
            // exist, the result is "report (2).pdf".
            newPath = Path.Combine(directory, $"{nameWithoutExtension} ({counter}){extension}");
            counter++;
        } while (File.Exists(newPath));
        
        return newPath;
    }
    
    private bool ShouldProcessFile(string filePath, ProcessingPath processingPath)
    {
        // Called only while enumerating a directory; a disabled path yields no files at all.
        if (!processingPath.Enabled)
            return false;
            
        var fileName = Path.GetFileName(filePath);
        
        // Check exclude patterns
        if (processingPath.ExcludePatterns.Any(pattern => 
            fileName.Contains(pattern.Replace("*", ""), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        
        // Check file size
        var fileInfo = new FileInfo(filePath);
        // Matches the size check in ValidateFileAsync, so oversize files are dropped before they
        // are queued instead of failing validation later.
        if (fileInfo.Length > processingPath.MaxFileSizeBytes)
        {
            return false;
        }
        
        return true;
    }
    
    private bool IsFileLocked(string filePath)
    {
        try
        {
            // Opening with FileShare.None fails with an IOException if another handle is open,
            // which counts as locked; other errors, such as missing permissions, count as not
            // locked.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    private async Task ValidateFileIntegrityAsync(string filePath, List<ValidationError> errors, CancellationToken cancellationToken)
    {
        try
        {
            // Basic file integrity check
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Reads at most the first 1024 bytes; the check passes if the file can be opened and
            // read, and any exception becomes an Error entry.
            var buffer = new byte[1024];
            await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
        }
        catch (Exception ex)
        {
            errors.Add(new ValidationError("Integrity", $"File integrity check failed: {ex.Message}", ValidationSeverity.Error));
        }
    }
    
    private string GenerateFileId(string filePath)
    {
        // For example, "scan.pdf_" followed by 17 digits running from year to milliseconds, in
        // UTC.
        return $"{Path.GetFileName(filePath)}_{DateTime.UtcNow:yyyyMMddHHmmssfff}";
    }
    
    private void UpdateStatus(string fileId, ProcessingStatus status, int progress, string message)
    {
        // Overwrites any earlier status for the id and raises ProcessingProgress synchronously
        // before returning.
        _fileStatuses[fileId] = status;
        ProcessingProgress?.Invoke(this, new FileProcessingProgressEventArgs(fileId, status, progress, message));
    }
    
    /// <summary>
    /// Cancels every in-flight file, then clears both maps and disposes the semaphore; an error
    /// from one source is logged so the remaining sources are still cancelled.
    /// </summary>
    public void Dispose()
    {
        // Cancel all processing operations
        foreach (var cts in _processingFiles.Values)
        {
            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error cancelling file processing during disposal");
            }
        }
        
        _processingFiles.Clear();
        _fileStatuses.Clear();
        _concurrencySemaphore?.Dispose();
    }
}
