/*
 * Keeps a queue of print jobs that survives restarts by writing every job as JSON to one file and
 * reading it back at startup. The same PrintJob objects are shared by an index of all jobs, a FIFO
 * of jobs waiting for a worker, a map of jobs handed out, and a map of failed or retry-scheduled
 * jobs, so a status change is seen through all of them. A worker enqueues with EnqueueJobAsync,
 * pulls with TryGetNextJob and reports with MarkJobCompletedAsync, while RetryFailedJobsAsync
 * returns due retries to the FIFO. Enqueue, completion, retry, cancel and cleanup write the file
 * at once, and a 30-second timer writes it too, with a semaphore letting only one write run at a
 * time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Serilog;
using Timer = System.Threading.Timer;

namespace AnhangExporter.PrintService.Persistence;

public class PersistentPrintQueue : IDisposable
{
    private readonly string queueFilePath;
    /// <summary>
    /// Index of every job by Id until CleanupCompletedJobsAsync removes it; lookups, statistics and
    /// the file are all built from its values.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrintJob> jobs;
    private readonly ConcurrentQueue<PrintJob> pendingQueue;
    private readonly ConcurrentDictionary<string, PrintJob> activeJobs;
    /// <summary>
    /// Holds both PendingRetry jobs and permanently Failed ones; GetStatistics tells them apart by
    /// Status.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrintJob> failedJobs;
    private readonly Timer persistenceTimer;
    /// <summary>
    /// Capacity 1, so a timer tick and an explicit call never write the temp file at the same time.
    /// </summary>
    private readonly SemaphoreSlim persistenceSemaphore;
    private bool disposed;

    public event EventHandler<PrintJobEventArgs>? JobAdded;
    public event EventHandler<PrintJobEventArgs>? JobStatusChanged;

    public PersistentPrintQueue(string? dataDirectory = null)
    {
        if (dataDirectory == null)
        {
            dataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AnhangExporter",
                "PrintService",
                "Queue"
            );
        }

        // Has no effect if the directory exists, and must run before LoadQueue or any write uses
        // the path.
        Directory.CreateDirectory(dataDirectory);
        queueFilePath = Path.Combine(dataDirectory, "printqueue.json");

        jobs = new ConcurrentDictionary<string, PrintJob>();
        pendingQueue = new ConcurrentQueue<PrintJob>();
        activeJobs = new ConcurrentDictionary<string, PrintJob>();
        failedJobs = new ConcurrentDictionary<string, PrintJob>();
        persistenceSemaphore = new SemaphoreSlim(1, 1);

        // The timer is created after loading, so every periodic write includes the restored jobs.
        LoadQueue();

        // Persist queue every 30 seconds
        persistenceTimer = new Timer(
            async _ => await PersistQueueAsync(),
            null,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30)
        );
    }

    public async Task<string> EnqueueJobAsync(string filePath, string printerName, JobPriority priority = JobPriority.Normal)
    {
        var job = new PrintJob
        {
            Id = Guid.NewGuid().ToString(),
            FilePath = filePath,
            PrinterName = printerName,
            Priority = priority,
            Status = JobStatus.Pending,
            CreatedAt = DateTime.UtcNow,
            RetryCount = 0
        };

        jobs[job.Id] = job;

        // A High job drains the FIFO and refills it sorted by higher enum value first, then oldest
        // first. For example, with Normal A and Normal B waiting, adding High C gives C, A, B,
        // assuming High's value is above Normal's. Other priorities are simply appended, so
        // ordering is only restored when a High job arrives.
        if (priority == JobPriority.High)
        {
            // Re-order queue for high priority
            var currentJobs = new List<PrintJob> { job };
            while (pendingQueue.TryDequeue(out var existingJob))
            {
                currentJobs.Add(existingJob);
            }

            foreach (var j in currentJobs.OrderByDescending(j => j.Priority).ThenBy(j => j.CreatedAt))
            {
                pendingQueue.Enqueue(j);
            }
        }
        else
        {
            pendingQueue.Enqueue(job);
        }

        // Handlers run before the job is written to disk.
        JobAdded?.Invoke(this, new PrintJobEventArgs { Job = job });
        await PersistQueueAsync();

        Log.Information("Job enqueued: {JobId} for {Printer} with priority {Priority}",
            job.Id, printerName, priority);

        return job.Id;
    }

    /// <summary>
    /// Skips over jobs whose file is gone, and returns false with a null job only once the FIFO is
    /// empty. It does not write the file, so the Processing status reaches disk on the next write.
    /// </summary>
    public bool TryGetNextJob(out PrintJob? job)
    {
        while (pendingQueue.TryDequeue(out job))
        {
            // Check if file exists
            if (!File.Exists(job.FilePath))
            {
                // These are marked Failed rather than PendingRetry, so RetryFailedJobsAsync never
                // picks them up.
                job.Status = JobStatus.Failed;
                job.ErrorMessage = "File not found";
                job.CompletedAt = DateTime.UtcNow;
                failedJobs[job.Id] = job;
                Log.Warning("Job {JobId} failed: File not found {File}", job.Id, job.FilePath);
                continue;
            }

            job.Status = JobStatus.Processing;
            job.StartedAt = DateTime.UtcNow;
            activeJobs[job.Id] = job;
            JobStatusChanged?.Invoke(this, new PrintJobEventArgs { Job = job });
            return true;
        }

        job = null;
        return false;
    }

    public async Task<bool> MarkJobCompletedAsync(string jobId, bool success, string? errorMessage = null)
    {
        // Returns false only for an unknown Id; any known job is accepted whatever its current
        // status.
        if (!jobs.TryGetValue(jobId, out var job))
            return false;

        activeJobs.TryRemove(jobId, out _);
        job.CompletedAt = DateTime.UtcNow;

        if (success)
        {
            job.Status = JobStatus.Completed;
            Log.Information("Job completed successfully: {JobId}", jobId);
        }
        else
        {
            job.Status = JobStatus.Failed;
            job.ErrorMessage = errorMessage;
            job.RetryCount++;

            // The backoff is 2^RetryCount minutes: after the first failure, NextRetryAt is now
            // plus 2 minutes, and after the second it is now plus 4 minutes. The third failure
            // makes RetryCount 3, so the job stays Failed.
            if (job.RetryCount < 3)
            {
                job.Status = JobStatus.PendingRetry;
                // Exponential backoff for retry: 2^retry minutes
                job.NextRetryAt = DateTime.UtcNow.AddMinutes(Math.Pow(2, job.RetryCount));
                failedJobs[job.Id] = job;
                Log.Warning("Job {JobId} failed, will retry (attempt {Retry}/3)", jobId, job.RetryCount);
            }
            else
            {
                failedJobs[job.Id] = job;
                Log.Error("Job {JobId} permanently failed after 3 attempts: {Error}", jobId, errorMessage);
            }
        }

        JobStatusChanged?.Invoke(this, new PrintJobEventArgs { Job = job });
        await PersistQueueAsync();

        return true;
    }

    public async Task RetryFailedJobsAsync()
    {
        // Due retries go to the back of the FIFO whatever their priority. The log shows RetryCount
        // + 1 because RetryCount counts the failures so far.
        var retryJobs = failedJobs.Values
            .Where(j => j.Status == JobStatus.PendingRetry && j.NextRetryAt <= DateTime.UtcNow)
            .ToList();

        foreach (var job in retryJobs)
        {
            failedJobs.TryRemove(job.Id, out _);
            job.Status = JobStatus.Pending;
            pendingQueue.Enqueue(job);
            Log.Information("Retrying job {JobId} (attempt {Retry}/3)", job.Id, job.RetryCount + 1);
        }

        if (retryJobs.Any())
        {
            await PersistQueueAsync();
        }
    }

    public JobStatus GetJobStatus(string jobId)
    {
        // Unknown covers Ids never enqueued and those already removed by cleanup.
        return jobs.TryGetValue(jobId, out var job) ? job.Status : JobStatus.Unknown;
    }

    public PrintJob? GetJob(string jobId)
    {
        return jobs.TryGetValue(jobId, out var job) ? job : null;
    }

    public QueueStatistics GetStatistics()
    {
        // Each count is taken separately from live collections, so they need not add up; TotalJobs
        // also includes cancelled jobs, which no other field counts.
        return new QueueStatistics
        {
            PendingJobs = pendingQueue.Count,
            ActiveJobs = activeJobs.Count,
            FailedJobs = failedJobs.Count(j => j.Value.Status == JobStatus.Failed),
            PendingRetryJobs = failedJobs.Count(j => j.Value.Status == JobStatus.PendingRetry),
            CompletedJobs = jobs.Count(j => j.Value.Status == JobStatus.Completed),
            TotalJobs = jobs.Count
        };
    }

    public List<PrintJob> GetJobsByStatus(JobStatus status)
    {
        return jobs.Values.Where(j => j.Status == status).OrderBy(j => j.CreatedAt).ToList();
    }

    public async Task<bool> CancelJobAsync(string jobId)
    {
        if (!jobs.TryGetValue(jobId, out var job))
            return false;

        // Only Processing blocks cancelling; a Completed or Failed job is still relabelled
        // Cancelled.
        if (job.Status == JobStatus.Processing)
        {
            Log.Warning("Cannot cancel job {JobId} - currently processing", jobId);
            return false;
        }

        job.Status = JobStatus.Cancelled;
        job.CompletedAt = DateTime.UtcNow;

        // Remove from queues
        activeJobs.TryRemove(jobId, out _);
        failedJobs.TryRemove(jobId, out _);

        // Remove from pending queue if present
        var tempQueue = new List<PrintJob>();
        while (pendingQueue.TryDequeue(out var queueJob))
        {
            if (queueJob.Id != jobId)
                tempQueue.Add(queueJob);
        }
        foreach (var queueJob in tempQueue)
        {
            pendingQueue.Enqueue(queueJob);
        }

        JobStatusChanged?.Invoke(this, new PrintJobEventArgs { Job = job });
        await PersistQueueAsync();

        Log.Information("Job cancelled: {JobId}", jobId);
        return true;
    }

    public async Task CleanupCompletedJobsAsync(TimeSpan maxAge)
    {
        var cutoffTime = DateTime.UtcNow.Subtract(maxAge);
        // Only Completed jobs older than the cutoff are dropped, so Failed and Cancelled jobs stay
        // indefinitely. With maxAge of 7 days, a job completed 8 days ago is removed and one
        // completed 6 days ago is kept.
        var jobsToRemove = jobs.Values
            .Where(j => j.Status == JobStatus.Completed && j.CompletedAt < cutoffTime)
            .ToList();

        foreach (var job in jobsToRemove)
        {
            jobs.TryRemove(job.Id, out _);
            Log.Debug("Removed old completed job: {JobId}", job.Id);
        }

        if (jobsToRemove.Any())
        {
            await PersistQueueAsync();
            Log.Information("Cleaned up {Count} old completed jobs", jobsToRemove.Count);
        }
    }

    private void LoadQueue()
    {
        // Any read or parse error is logged and swallowed, leaving whatever jobs were loaded
        // before it; the service then starts with that partial or empty state.
        try
        {
            if (!File.Exists(queueFilePath))
            {
                Log.Information("No existing queue file found, starting with empty queue");
                return;
            }

            var json = File.ReadAllText(queueFilePath);
            var data = JsonSerializer.Deserialize<QueuePersistenceData>(json);

            if (data?.Jobs != null)
            {
                foreach (var job in data.Jobs)
                {
                    jobs[job.Id] = job;

                    // The FIFO is rebuilt in file order, not priority order. Completed and
                    // Cancelled jobs only go into the index.
                    switch (job.Status)
                    {
                        case JobStatus.Pending:
                            pendingQueue.Enqueue(job);
                            break;
                        // A job saved as Processing was interrupted mid-print, so it is queued
                        // again; its StartedAt keeps the old value.
                        case JobStatus.Processing:
                            // Re-queue interrupted jobs
                            job.Status = JobStatus.Pending;
                            pendingQueue.Enqueue(job);
                            Log.Information("Requeued interrupted job: {JobId}", job.Id);
                            break;
                        case JobStatus.Failed:
                        case JobStatus.PendingRetry:
                            failedJobs[job.Id] = job;
                            break;
                    }
                }

                Log.Information("Loaded {Count} jobs from persistent queue", jobs.Count);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load queue from disk");
        }
    }

    private async Task PersistQueueAsync()
    {
        await persistenceSemaphore.WaitAsync();
        try
        {
            // This is a snapshot of the index's values at this moment; later changes wait for the
            // next write.
            var data = new QueuePersistenceData
            {
                Version = 1,
                SavedAt = DateTime.UtcNow,
                Jobs = jobs.Values.ToList()
            };

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Atomic write using temp file
            var tempFile = queueFilePath + ".tmp";
            await File.WriteAllTextAsync(tempFile, json);

            // File.Replace keeps the previous file as .bak. The first write has nothing to
            // replace, so it uses Move instead.
            if (File.Exists(queueFilePath))
            {
                File.Replace(tempFile, queueFilePath, queueFilePath + ".bak");
            }
            else
            {
                File.Move(tempFile, queueFilePath);
            }

            Log.Debug("Queue persisted with {Count} jobs", jobs.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged but not rethrown, so enqueue, completion and other callers carry
            // on even when the disk write fails.
            Log.Error(ex, "Failed to persist queue to disk");
        }
        finally
        {
            persistenceSemaphore.Release();
        }
    }

    public void Dispose()
    {
        if (!disposed)
        {
            // The timer is stopped before the final write so no tick starts while the semaphore is
            // being disposed. The final write is given at most 5 seconds.
            persistenceTimer?.Dispose();
            PersistQueueAsync().Wait(5000);
            persistenceSemaphore?.Dispose();
            disposed = true;
        }
    }

    private class QueuePersistenceData
    {
        /// <summary>
        /// LoadQueue does not read Version.
        /// </summary>
        public int Version { get; set; } = 1;
        public DateTime SavedAt { get; set; }
        public List<PrintJob> Jobs { get; set; } = new();
    }
}

/// <summary>
/// Serialized with default System.Text.Json options, so these property names form the file format.
/// Metadata values come back from the file as JsonElement rather than their original types.
/// </summary>
public class PrintJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string FilePath { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public JobPriority Priority { get; set; }
    public JobStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public int RetryCount { get; set; }
    public string? ErrorMessage { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
}

public class PrintJobEventArgs : EventArgs
{
    public PrintJob? Job { get; set; }
}

public class QueueStatistics
{
    public int PendingJobs { get; set; }
    public int ActiveJobs { get; set; }
    public int CompletedJobs { get; set; }
    public int FailedJobs { get; set; }
    public int PendingRetryJobs { get; set; }
    public int TotalJobs { get; set; }
}
