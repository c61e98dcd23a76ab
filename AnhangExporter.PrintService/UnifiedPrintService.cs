using System.Collections.Concurrent;
using System.Diagnostics;
using AnhangExporter.PrintService.LoadBalancing;
using AnhangExporter.PrintService.Monitoring;
using AnhangExporter.PrintService.Persistence;
using AnhangExporter.PrintService.Resilience;
using AnhangExporter.PrintService.Security;
using PDFtoPrinter;
using Serilog;
using Timer = System.Threading.Timer;

namespace AnhangExporter.PrintService;

/// <summary>
/// Unified print service that consolidates all printing features.
/// Combines queue management, health monitoring, circuit breakers, and failover capabilities.
/// </summary>
public class UnifiedPrintService : IDisposable
{
    /// <summary>
    /// Settings are kept for the life of the service; a null argument throws before any component
    /// or timer is created.
    /// </summary>
    private readonly PrintServiceSettings settings;
    private readonly PDFtoPrinterPrinter pdfPrinter;
    private readonly PersistentPrintQueue printQueue;
    private readonly PrintServiceMetrics metrics;
    private readonly PrinterFailoverService failoverService;
    private readonly PrinterLoadBalancer loadBalancer;
    private readonly PrintJobValidator validator;
    private readonly PrintServiceHealthMonitor healthMonitor;
    private readonly PrintingCircuitBreaker globalCircuitBreaker;
    private readonly ConcurrentDictionary<string, PrintingCircuitBreaker> printerCircuitBreakers;
    /// <summary>
    /// Maps a file path to the UTC time it was last submitted; used to turn away repeat submissions
    /// of the same path for 5 minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> fileProcessingTracker;
    /// <summary>
    /// Maps a lowercase hex SHA-256 of file content to the UTC time it was first accepted; blocks
    /// the same content under another name for 10 minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> fileHashTracker;
    private readonly SemaphoreSlim concurrencyLimiter;
    private readonly Timer queueProcessorTimer;
    private readonly Timer healthCheckTimer;
    private readonly Timer cleanupTimer;
    private readonly CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Makes Dispose idempotent, so a second call does not dispose the components again.
    /// </summary>
    private bool disposed = false;

    public UnifiedPrintService(PrintServiceSettings settings)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Initialize components
        this.pdfPrinter = new PDFtoPrinterPrinter(maxConcurrentPrints: Math.Max(settings.MaxConcurrentPrints ?? 1, 1));
        this.printQueue = new PersistentPrintQueue();
        this.metrics = new PrintServiceMetrics();
        // The same folder literal is passed to the file system metrics in PerformHealthCheckAsync;
        // change both together.
        this.healthMonitor = new PrintServiceHealthMonitor("C:\\AnhangExporter-Print");
        this.failoverService = new PrinterFailoverService();
        this.loadBalancer = new PrinterLoadBalancer(LoadBalancingStrategy.WeightedRoundRobin);
        // Unset settings fall back to a 100 MB size limit with content validation on.
        this.validator = new PrintJobValidator(new PrintJobValidatorConfig
        {
            MaxFileSizeMB = settings.MaxFileSizeMB ?? 100,
            EnableContentValidation = settings.EnableContentValidation ?? true
        });
        // Shared by every printer: each job failure counts here, and while it is open no queue
        // processing starts at all.
        this.globalCircuitBreaker = new PrintingCircuitBreaker();
        // Per-printer breakers are created on first use and kept for the life of the service.
        this.printerCircuitBreakers = new ConcurrentDictionary<string, PrintingCircuitBreaker>();
        this.fileProcessingTracker = new ConcurrentDictionary<string, DateTime>();
        this.fileHashTracker = new ConcurrentDictionary<string, DateTime>();
        // Initial and maximum count are equal, so every slot starts free. MaxConcurrentPrints must
        // be at least 1 here; SemaphoreSlim rejects a maximum of 0.
        this.concurrencyLimiter = new SemaphoreSlim(settings.MaxConcurrentPrints ?? 3, settings.MaxConcurrentPrints ?? 3);
        this.cancellationTokenSource = new CancellationTokenSource();

        // Setup event handlers
        printQueue.JobStatusChanged += OnJobStatusChanged;
        failoverService.PrinterStatusChanged += OnPrinterStatusChanged;

        // Setup timers
        queueProcessorTimer = new Timer(async _ => await ProcessQueueAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
        // Health checks start after 30 seconds and then run every minute. Timer callbacks are not
        // serialized, so a slow run can overlap the next tick.
        healthCheckTimer = new Timer(async _ => await PerformHealthCheckAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
        // Cleanup first runs after 5 minutes, then hourly.
        cleanupTimer = new Timer(async _ => await PerformCleanupAsync(), null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(1));

        Log.Information("Unified Print Service initialized with enhanced reliability features");
    }

    /// <summary>
    /// Submits a print job to the queue with comprehensive validation and error handling.
    /// </summary>
    public async Task<string> SubmitPrintJobAsync(string filePath, string requestedPrinter, JobPriority priority = JobPriority.Normal)
    {
        // Returns the job id on success, an empty string when the file is skipped or rejected, and
        // null when an exception was thrown.
        try
        {
            // Check and mark happen in one step under a lock, so two concurrent submissions of
            // the same path or content cannot both pass (race condition protection)
            lock (fileProcessingTracker)
            {
                if (IsFileBeingProcessed(filePath))
                {
                    Log.Warning("File already being processed: {File}", Path.GetFileName(filePath));
                    return string.Empty; // Already processing
                }

                // Mark file as being processed
                MarkFileAsProcessing(filePath);
            }

            // Check for duplicate content using hash
            var fileHash = await ComputeFileHashAsync(filePath);
            // An empty hash means the content could not be read; the content check and hash mark
            // are then skipped and only the path tracker guards the file.
            lock (fileHashTracker)
            {
                if (!string.IsNullOrEmpty(fileHash) && IsFileHashProcessed(fileHash))
                {
                    Log.Warning("Duplicate file detected (same content already processed): {File}", Path.GetFileName(filePath));
                    return string.Empty; // Duplicate content
                }

                // Path and hash are marked before validation, so a file that fails validation or
                // finds no printer is still held off for the tracker windows.
                if (!string.IsNullOrEmpty(fileHash))
                {
                    MarkFileHashAsProcessed(fileHash);
                }
            }

            // Validate file
            var validationResult = await validator.ValidateFileAsync(filePath);
            if (!validationResult.IsValid)
            {
                Log.Error("File validation failed: {File} - {Reason}", Path.GetFileName(filePath), validationResult.FailureReason);
                metrics.RecordError("validation", null);
                return string.Empty;
            }

            foreach (var warning in validationResult.Warnings)
            {
                Log.Warning("File validation warning for {File}: {Warning}", Path.GetFileName(filePath), warning);
            }

            // Determine printer with failover support
            var availablePrinter = await GetAvailablePrinterWithFailoverAsync(requestedPrinter);
            if (string.IsNullOrEmpty(availablePrinter))
            {
                Log.Error("No available printers for job: {File}", Path.GetFileName(filePath));
                metrics.RecordError("no_printer", null);
                return string.Empty;
            }

            // Enqueue the job
            var jobId = await printQueue.EnqueueJobAsync(filePath, availablePrinter, priority);

            Log.Information("Print job submitted: {JobId} for {File} to {Printer} with priority {Priority}",
                jobId, Path.GetFileName(filePath), availablePrinter, priority);

            // Record metrics
            metrics.RecordQueueSize(printQueue.GetStatistics().PendingJobs);

            // Immediately trigger queue processing for high priority jobs
            if (priority >= JobPriority.High)
            {
                // Fire-and-forget: this run can overlap a timer tick; the semaphore still bounds
                // how many jobs print at once.
                _ = Task.Run(ProcessQueueAsync);
            }

            return jobId;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error submitting print job: {File}", filePath);
            metrics.RecordError("submission", ex);
            // Null, not empty, so callers can tell a failure from a skipped or rejected file.
            return null;
        }
        finally
        {
            // Clean up file tracking after a delay (remove from processing set)
            // This prevents immediate re-processing but allows retries after a reasonable time
            Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(t =>
            {
                // Runs 5 minutes after every call, early returns included, matching the 5-minute
                // window in IsFileBeingProcessed.
                fileProcessingTracker.TryRemove(filePath, out _);
            });
        }
    }

    /// <summary>
    /// Processes pending jobs from the queue.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        // After Dispose has cancelled, ticks already queued return without touching disposed
        // components.
        if (cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Check system health first
            if (!await healthMonitor.CanPrintAsync())
            {
                Log.Warning("System health check failed, deferring queue processing");
                // A failed pre-print check is recorded as an unhealthy health check with zero
                // duration.
                metrics.RecordHealthCheck(false, TimeSpan.Zero);
                return;
            }

            // Check global circuit breaker
            if (!globalCircuitBreaker.CanExecute())
            {
                Log.Warning("Global circuit breaker is open, deferring queue processing");
                return;
            }

            // Retry failed jobs first
            await printQueue.RetryFailedJobsAsync();

            // Process pending jobs
            while (printQueue.TryGetNextJob(out var job) && !cancellationTokenSource.IsCancellationRequested)
            {
                // Try to acquire semaphore
                if (!await concurrencyLimiter.WaitAsync(0))
                {
                    // Re-enqueue job if we can't process it immediately
                    await printQueue.EnqueueJobAsync(job.FilePath, job.PrinterName, job.Priority);
                    // The dequeued job is handed back to the queue so it is not lost; the rest
                    // wait for the next tick.
                    break; // Stop processing for now
                }

                // Process job asynchronously
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessPrintJobAsync(job);
                    }
                    finally
                    {
                        // Released in finally so a job that throws still frees its slot.
                        concurrencyLimiter.Release();
                    }
                });
            }

            // Record queue size after processing
            var stats = printQueue.GetStatistics();
            metrics.RecordQueueSize(stats.PendingJobs);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error processing print queue");
            metrics.RecordError("queue_processing", ex);
        }
    }

    /// <summary>
    /// Processes a single print job with comprehensive error handling.
    /// </summary>
    private async Task<bool> ProcessPrintJobAsync(PrintJob job)
    {
        // UTC start time; the duration goes to both metrics and the load balancer.
        var startTime = DateTime.UtcNow;
        var success = false;

        try
        {
            Log.Information("Processing job {JobId}: {File} to {Printer}",
                job.Id, Path.GetFileName(job.FilePath), job.PrinterName);

            metrics.RecordJobStarted(job.PrinterName);

            // Check printer circuit breaker
            var printerCircuitBreaker = GetPrinterCircuitBreaker(job.PrinterName);
            // An open breaker on the assigned printer moves the job to another printer instead of
            // failing it straight away.
            if (!printerCircuitBreaker.CanExecute())
            {
                Log.Warning("Printer circuit breaker open for {Printer}, failing over", job.PrinterName);

                // Try failover
                var alternativePrinter = await GetAvailablePrinterWithFailoverAsync(job.PrinterName);
                // A failover result that names the same printer counts as no alternative.
                if (!string.IsNullOrEmpty(alternativePrinter) && alternativePrinter != job.PrinterName)
                {
                    Log.Information("Failing over job {JobId} from {OldPrinter} to {NewPrinter}",
                        job.Id, job.PrinterName, alternativePrinter);

                    // Update job to use alternative printer
                    job.PrinterName = alternativePrinter;
                    // From here on the job, its metrics and its breaker bookkeeping use the new
                    // printer.
                    printerCircuitBreaker = GetPrinterCircuitBreaker(job.PrinterName);
                }
                else
                {
                    // Goes through the shared failure path, so the open printer's breaker and the
                    // global breaker both record another failure.
                    throw new Exception($"No alternative printer available for failover from {job.PrinterName}");
                }
            }

            // Check file exists
            if (!File.Exists(job.FilePath))
            {
                // A missing file is also counted as a failure against the printer and the global
                // breaker.
                throw new FileNotFoundException($"Print file not found: {job.FilePath}");
            }

            // Check printer availability
            var printerHealth = await failoverService.RefreshPrinterHealthAsync(job.PrinterName);
            if (!printerHealth)
            {
                throw new Exception($"Printer {job.PrinterName} is not available");
            }

            // Execute print with comprehensive retry logic
            success = await PrintWithIntelligentRetryAsync(job.FilePath, job.PrinterName);

            if (success)
            {
                // Record success with circuit breakers
                globalCircuitBreaker.RecordSuccess();
                printerCircuitBreaker.RecordSuccess();
                failoverService.RecordPrintSuccess(job.PrinterName);

                // Delete file after confirmed success
                await DeletePrintedFileAsync(job.FilePath);

                Log.Information("Job {JobId} completed successfully", job.Id);
            }
            else
            {
                // A false result is turned into an exception so the failure is recorded in one
                // place, the catch below.
                throw new Exception("Print operation failed after all retry attempts");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error processing job {JobId}", job.Id);

            // Record failure in circuit breakers
            globalCircuitBreaker.RecordFailure();
            // Uses the printer name after any failover, so the replacement printer is charged with
            // the failure.
            var printerCircuitBreaker = GetPrinterCircuitBreaker(job.PrinterName);
            printerCircuitBreaker.RecordFailure();
            failoverService.RecordPrintFailure(job.PrinterName, ex.Message);

            metrics.RecordError("print_job", ex);
            success = false;
        }
        finally
        {
            // Update job status
            await printQueue.MarkJobCompletedAsync(job.Id, success, success ? null : "Print operation failed");

            // Record metrics
            var duration = DateTime.UtcNow - startTime;
            // The finally block runs for every outcome, so each dequeued job is marked completed
            // or failed exactly once here.
            metrics.RecordJobCompleted(job.PrinterName, duration, success);
            loadBalancer.RecordJobCompletion(job.PrinterName, duration, 1, success);
            metrics.RecordSystemMetrics();
        }

        return success;
    }

    /// <summary>
    /// Prints with intelligent retry logic and exponential backoff.
    /// </summary>
    private async Task<bool> PrintWithIntelligentRetryAsync(string filePath, string printerName)
    {
        // Up to 3 attempts. With three timeouts, the waits are 2 s after the first and 4 s after
        // the second, none after the last, then false is returned.
        const int maxAttempts = 3;
        var retryCount = 0;
        var currentDelay = TimeSpan.FromSeconds(2);

        while (retryCount < maxAttempts)
        {
            try
            {
                // Calculate dynamic timeout
                var timeout = CalculatePrintTimeout(filePath);

                // Attempt printing
                var options = new PrintingOptions(printerName, filePath);
                await pdfPrinter.Print(options, timeout);

                // CRITICAL: Wait for spool delay to ensure print job completes
                var spoolDelay = CalculateSpoolDelay(filePath);
                // The file is deleted right after success is reported, so this wait gives the
                // spooler time to take the file first.
                await Task.Delay(spoolDelay);

                return true; // Success!
            }
            catch (TimeoutException ex)
            {
                retryCount++;
                Log.Warning(ex, "Print timeout (attempt {Retry}/{MaxRetries}): {File}",
                    retryCount, maxAttempts, Path.GetFileName(filePath));

                if (retryCount < maxAttempts)
                {
                    await Task.Delay(currentDelay);
                    // Doubles up to 30 s; the delay is shared with the transient-error branch, so
                    // mixed errors keep growing it.
                    currentDelay = TimeSpan.FromSeconds(Math.Min(currentDelay.TotalSeconds * 2, 30)); // Exponential backoff
                }
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1722)
            {
                // Print spooler not running
                Log.Error("Print spooler service not running, attempting restart");
                // A successful restart uses up an attempt but skips the backoff delay; a failed
                // restart rethrows and ends the job.
                if (await healthMonitor.TryRestartPrintSpoolerAsync())
                {
                    await Task.Delay(5000); // Wait for spooler to start
                    retryCount++;
                    continue;
                }
                // Rethrows the original error so the job fails through ProcessPrintJobAsync's
                // catch.
                throw;
            }
            catch (Exception ex) when (IsTransientError(ex))
            {
                // Other transient errors
                retryCount++;
                Log.Warning(ex, "Transient error (attempt {Retry}/{MaxRetries}): {File}",
                    retryCount, maxAttempts, Path.GetFileName(filePath));

                if (retryCount < maxAttempts)
                {
                    await Task.Delay(currentDelay);
                    currentDelay = TimeSpan.FromSeconds(Math.Min(currentDelay.TotalSeconds * 2, 30));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Non-transient error printing: {File}", filePath);
                // Any error not matched above ends the retries at once and propagates to the
                // caller.
                throw; // Don't retry non-transient errors
            }
        }

        // Reached only when every attempt failed with a retried error.
        return false;
    }

    /// <summary>
    /// Attempts to delete printed file with locking retry.
    /// </summary>
    private async Task DeletePrintedFileAsync(string filePath)
    {
        // Five attempts with waits of 1, 2, 4 and 8 s between them (capped at 10 s), about 15 s in
        // total.
        const int maxRetries = 5; // More retries for file locking
        int retryCount = 0;
        TimeSpan delay = TimeSpan.FromSeconds(1);

        while (retryCount < maxRetries)
        {
            try
            {
                // Try to delete the file
                if (await TryDeleteFileAsync(filePath))
                {
                    Log.Information("Deleted printed file: {File}", Path.GetFileName(filePath));
                    return;
                }

                retryCount++;
                if (retryCount < maxRetries)
                {
                    Log.Debug("File still locked, retry {Retry}/{MaxRetries}: {File}",
                        retryCount, maxRetries, Path.GetFileName(filePath));
                    await Task.Delay(delay);
                    delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 10));
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error deleting file: {File}", filePath);
                // An unexpected error ends deletion without retrying; the job still counts as
                // printed.
                return;
            }
        }

        // Leaving the file in place does not change the job's success.
        Log.Warning("Could not delete file after {Retries} attempts: {File}",
            maxRetries, Path.GetFileName(filePath));
    }

    /// <summary>
    /// Attempts to delete a file without holding locks.
    /// </summary>
    private async Task<bool> TryDeleteFileAsync(string filePath)
    {
        // File.Open and File.Delete are synchronous, so they run on the thread pool.
        return await Task.Run(() =>
        {
            try
            {
                // Try to open file with exclusive access
                using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                // File is available, delete it
                File.Delete(filePath);
                // Opening with FileShare.None first confirms that no other process still holds the
                // file.
                return true;
            }
            catch (IOException)
            {
                // File still locked
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // No permission
                Log.Warning("No permission to delete file: {File}", filePath);
                // A permission failure is treated like a lock and retried by the caller.
                return false;
            }
        });
    }

    /// <summary>
    /// Gets an available printer with failover support.
    /// </summary>
    private async Task<string> GetAvailablePrinterWithFailoverAsync(string preferredPrinter)
    {
        // Order: the failover service's pick, then a load-balanced choice among installed printers
        // the failover service reports available, then null.
        try
        {
            // Use failover service to get available printer
            var availablePrinter = await failoverService.GetAvailablePrinterAsync(preferredPrinter);
            if (!string.IsNullOrEmpty(availablePrinter))
            {
                return availablePrinter;
            }

            // If no available printer, try load balancer on all installed printers
            var installedPrinters = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .ToList();

            // Get healthy printers from installed printers
            var healthyPrinters = new List<string>();
            foreach (var p in installedPrinters)
            {
                if (failoverService.IsPrinterAvailable(p))
                {
                    healthyPrinters.Add(p);
                }
            }

            if (healthyPrinters.Any())
            {
                return await loadBalancer.SelectPrinterAsync(healthyPrinters);
            }

            // Null makes SubmitPrintJobAsync reject the job and makes ProcessPrintJobAsync fail
            // it.
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting available printer");
            // On error the preferred printer comes back unchanged; during failover that counts as
            // no alternative.
            return preferredPrinter; // Fallback to original printer
        }
    }

    /// <summary>
    /// Performs periodic health checks.
    /// </summary>
    private async Task PerformHealthCheckAsync()
    {
        try
        {
            var startTime = DateTime.UtcNow;
            var health = await healthMonitor.CheckHealthAsync();
            var duration = DateTime.UtcNow - startTime;

            // Any status other than Healthy is recorded as a failed check, but recovery runs only
            // for Unhealthy.
            metrics.RecordHealthCheck(health.Status == HealthStatus.Healthy, duration);

            if (health.Status == HealthStatus.Unhealthy)
            {
                Log.Warning("Health check failed: {Issues}", string.Join("; ", health.Issues));

                // Auto-recovery attempts
                foreach (var issue in health.Issues)
                {
                    // Matched by case-sensitive substring on the issue text; every matching issue
                    // triggers its own restart attempt.
                    if (issue.Contains("Print Spooler"))
                    {
                        await healthMonitor.TryRestartPrintSpoolerAsync();
                    }
                }
            }

            // Record file system metrics
            metrics.RecordFileSystemMetrics("C:\\AnhangExporter-Print");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during health check");
        }
    }

    /// <summary>
    /// Performs periodic cleanup tasks.
    /// </summary>
    private async Task PerformCleanupAsync()
    {
        try
        {
            // Cleanup old completed jobs
            await printQueue.CleanupCompletedJobsAsync(TimeSpan.FromHours(24));

            // Cleanup orphaned files
            healthMonitor.CleanupOrphanedFiles(TimeSpan.FromHours(2));

            // Cleanup old file processing tracking (older than 1 hour)
            var cutoffTime = DateTime.UtcNow.AddHours(-1);
            // Path entries are dropped after 1 hour and hashes after 30 minutes; the lookups
            // themselves only honor 5 and 10 minutes.
            var oldFiles = fileProcessingTracker
                .Where(kvp => kvp.Value < cutoffTime)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var file in oldFiles)
            {
                fileProcessingTracker.TryRemove(file, out _);
            }

            // Cleanup old hash tracking (older than 30 minutes)
            var hashCutoffTime = DateTime.UtcNow.AddMinutes(-30);
            var oldHashes = fileHashTracker
                .Where(kvp => kvp.Value < hashCutoffTime)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var hash in oldHashes)
            {
                fileHashTracker.TryRemove(hash, out _);
            }

            // The count covers path entries only, not removed hashes.
            Log.Debug("Cleanup completed: removed {Count} old tracking entries", oldFiles.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during cleanup");
        }
    }

    /// <summary>
    /// Checks if a file is currently being processed.
    /// </summary>
    private bool IsFileBeingProcessed(string filePath)
    {
        if (fileProcessingTracker.ContainsKey(filePath))
        {
            // Within 5 minutes of the last mark the path is treated as in progress; after that it
            // may be submitted again.
            var timeSinceProcessing = DateTime.UtcNow - fileProcessingTracker[filePath];
            // Consider file still being processed if it was processed less than 5 minutes ago
            return timeSinceProcessing.TotalMinutes < 5;
        }
        return false;
    }

    /// <summary>
    /// Marks a file as being processed.
    /// </summary>
    private void MarkFileAsProcessing(string filePath)
    {
        // Overwrites any older entry, restarting the 5-minute window.
        fileProcessingTracker[filePath] = DateTime.UtcNow;
    }

    /// <summary>
    /// Computes SHA-256 hash of a file for duplicate detection.
    /// </summary>
    private async Task<string> ComputeFileHashAsync(string filePath)
    {
        try
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            // FileShare.Read allows other readers but fails while another process has the file
            // open for writing.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hashBytes = sha256.ComputeHash(fileStream);
            // Produces 64 lowercase hex characters, the key format used by fileHashTracker.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not compute hash for file: {File}", filePath);
            // Empty means unknown content and turns off duplicate detection for this call.
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks if a file with the same content (hash) has been processed recently.
    /// </summary>
    private bool IsFileHashProcessed(string fileHash)
    {
        if (fileHashTracker.ContainsKey(fileHash))
        {
            // The 10-minute window is counted from the first acceptance of the content.
            var timeSinceProcessing = DateTime.UtcNow - fileHashTracker[fileHash];
            // Consider file still being processed if it was processed less than 10 minutes ago
            // Longer window for duplicate content detection
            return timeSinceProcessing.TotalMinutes < 10;
        }
        return false;
    }

    /// <summary>
    /// Marks a file hash as being processed.
    /// </summary>
    private void MarkFileHashAsProcessed(string fileHash)
    {
        // Overwrites the timestamp, restarting the 10-minute window.
        fileHashTracker[fileHash] = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets or creates circuit breaker for a specific printer.
    /// </summary>
    private PrintingCircuitBreaker GetPrinterCircuitBreaker(string printerName)
    {
        // Under contention the factory may run more than once, but only one breaker is stored and
        // returned.
        return printerCircuitBreakers.GetOrAdd(printerName, _ => new PrintingCircuitBreaker());
    }

    /// <summary>
    /// Calculates dynamic timeout based on file characteristics.
    /// </summary>
    private TimeSpan CalculatePrintTimeout(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            // Example: a 10 MB file gets 30 + 20 = 50 s; from 135 MB upward the timeout is capped
            // at 5 minutes.
            var fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);

            // Base timeout: 30 seconds + 2 seconds per MB
            var baseTimeout = TimeSpan.FromSeconds(30);
            var sizeBasedTimeout = TimeSpan.FromSeconds(Math.Max(fileSizeMB * 2, 0));

            // Total timeout: base + size-based (max 5 minutes)
            var totalTimeout = baseTimeout.Add(sizeBasedTimeout);
            return totalTimeout > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : totalTimeout;
        }
        catch
        {
            // An unreadable or missing file gets a fixed 60 s.
            return TimeSpan.FromSeconds(60); // Default fallback
        }
    }

    /// <summary>
    /// Calculates spool delay based on file size to ensure print job completion before file deletion.
    /// </summary>
    private int CalculateSpoolDelay(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var fileSizeMB = fileInfo.Length / (1024.0 * 1024.0);

            // Base delay: 2 seconds + 0.5 seconds per MB
            // This accounts for Windows spooling + printer processing + network transfer
            var baseDelay = 2000; // 2 seconds
            // Example: a 4 MB file waits 2000 + 2000 = 4000 ms; the 10 s cap is reached at 16 MB.
            var sizeBasedDelay = (int)(fileSizeMB * 500); // 500ms per MB

            // Max delay: 10 seconds (for very large files)
            var totalDelay = baseDelay + sizeBasedDelay;
            return Math.Min(totalDelay, 10000); // Max 10 seconds
        }
        catch
        {
            // An unreadable or missing file gets a fixed 3 s.
            return 3000; // Default 3 seconds
        }
    }

    /// <summary>
    /// Determines if an exception represents a transient error.
    /// </summary>
    private bool IsTransientError(Exception ex)
    {
        // File locked errors
        if (ex is IOException || ex is UnauthorizedAccessException)
            return true;

        // Network errors
        if (ex is TimeoutException)
            return true;

        // Win32 printer errors
        if (ex is System.ComponentModel.Win32Exception win32Ex)
        {
            return win32Ex.NativeErrorCode == 5 || // Access Denied
                   win32Ex.NativeErrorCode == 32 || // File in use
                   win32Ex.NativeErrorCode == 1722; // Service not running
        }

        // Everything else, including unlisted Win32 codes, is treated as permanent and not
        // retried.
        return false;
    }

    /// <summary>
    /// Event handler for job status changes.
    /// </summary>
    private void OnJobStatusChanged(object sender, PrintJobEventArgs e)
    {
        Log.Debug("Job {JobId} status changed to {Status}", e.Job.Id, e.Job.Status);
    }

    /// <summary>
    /// Event handler for printer status changes.
    /// </summary>
    private void OnPrinterStatusChanged(object sender, PrinterStatusChangedEventArgs e)
    {
        Log.Information("Printer {Printer} status changed to {Status}",
            e.PrinterName, e.IsAvailable ? "Available" : "Unavailable");
    }

    /// <summary>
    /// Gets queue statistics for monitoring.
    /// </summary>
    public QueueStatistics GetQueueStatistics()
    {
        return printQueue.GetStatistics();
    }

    /// <summary>
    /// Gets current metrics snapshot.
    /// </summary>
    public Dictionary<string, double> GetMetrics()
    {
        return metrics.GetKeyMetrics();
    }

    /// <summary>
    /// Gets printer health information.
    /// </summary>
    public List<PrinterHealthSnapshot> GetPrinterHealth()
    {
        return failoverService.GetAllPrinterHealth();
    }

    /// <summary>
    /// Disposes the service and cleans up resources.
    /// </summary>
    public void Dispose()
    {
        if (!disposed)
        {
            // Cancel first so in-flight queue runs stop dispatching before their components are
            // disposed.
            cancellationTokenSource?.Cancel();
            // Timer disposal does not wait for callbacks that are already running.
            queueProcessorTimer?.Dispose();
            healthCheckTimer?.Dispose();
            cleanupTimer?.Dispose();
            printQueue?.Dispose();
            metrics?.Dispose();
            failoverService?.Dispose();
            loadBalancer?.Dispose();
            concurrencyLimiter?.Dispose();
            cancellationTokenSource?.Dispose();

            disposed = true;
            Log.Information("Unified Print Service disposed");
        }
    }
}
