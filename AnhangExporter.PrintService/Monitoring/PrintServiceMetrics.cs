/*
 * Keeps in-memory counters and gauges for a print service, both service-wide under dotted string
 * keys and per printer, and writes them as indented JSON to a dated file in a metrics directory.
 * The public Record methods are called as jobs start and finish, errors occur, health checks run
 * and system or disk readings are wanted. They funnel into a few private helpers that add to,
 * overwrite, average or keep the maximum of entries in one shared concurrent dictionary, while
 * per-printer state lives in a second dictionary of PrinterMetrics objects created on first use. A
 * timer serializes a snapshot of both dictionaries every minute and prunes old metrics files, and
 * Dispose stops the timer and writes one last snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Serilog;
using Timer = System.Threading.Timer;

namespace AnhangExporter.PrintService.Monitoring;

/// <summary>
/// Service for collecting and exposing metrics
/// </summary>
public class PrintServiceMetrics : IDisposable
{
    /// <summary>
    /// Service-wide values keyed by dotted names such as jobs.total; a key that was never written
    /// reads as 0 through GetMetric.
    /// </summary>
    private readonly ConcurrentDictionary<string, MetricValue> metrics = new();
    /// <summary>
    /// Keyed by the printer name exactly as passed in, with the default case-sensitive comparer, so
    /// names differing only in case get separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrinterMetrics> printerMetrics = new();
    private readonly Timer persistenceTimer;
    /// <summary>
    /// Built once from the UTC date at construction, so every persist during the life of this
    /// instance overwrites the same file.
    /// </summary>
    private readonly string metricsFilePath;
    /// <summary>
    /// Null when counter creation failed; RecordSystemMetrics then skips the matching metric.
    /// </summary>
    private readonly PerformanceCounter? cpuCounter;
    private readonly PerformanceCounter? memoryCounter;
    private bool disposed;

    /// <summary>
    /// With no directory given, a Metrics folder under local application data is used; a failure
    /// creating the directory propagates out of the constructor, unlike counter setup failures,
    /// which are only logged.
    /// </summary>
    public PrintServiceMetrics(string? metricsDirectory = null)
    {
        if (metricsDirectory == null)
        {
            metricsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AnhangExporter", "PrintService", "Metrics");
        }

        Log.Debug("Initializing PrintServiceMetrics with directory: {Directory}", metricsDirectory);

        Directory.CreateDirectory(metricsDirectory);
        metricsFilePath = Path.Combine(metricsDirectory, $"metrics_{DateTime.UtcNow:yyyyMMdd}.json");

        // Initialize performance counters
        try
        {
            // If either counter constructor throws, the warning below is logged and any counter
            // not yet assigned stays null.
            cpuCounter = new PerformanceCounter("Process", "% Processor Time", Process.GetCurrentProcess().ProcessName);
            memoryCounter = new PerformanceCounter("Process", "Working Set", Process.GetCurrentProcess().ProcessName);
            Log.Debug("Performance counters initialized successfully");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not initialize performance counters");
        }

        // Start persistence timer (persist every minute)
        persistenceTimer = new Timer(PersistMetrics, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        // The timer created above first fires one minute after construction and then every minute
        // on a thread-pool thread, so PersistMetrics can run concurrently with Record calls.
        Log.Debug("Metrics persistence timer started (1 minute interval)");

        // Initialize default metrics
        InitializeDefaultMetrics();

        Log.Information("PrintServiceMetrics initialized successfully");
    }

    /// <summary>
    /// Seeds counters with zeros so snapshots show them before any event; jobs.active and the
    /// averages are not seeded and appear only after their first update. service.start_time is a
    /// Unix time in seconds.
    /// </summary>
    private void InitializeDefaultMetrics()
    {
        SetMetric("service.start_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        SetMetric("jobs.total", 0);
        SetMetric("jobs.successful", 0);
        SetMetric("jobs.failed", 0);
        SetMetric("jobs.queued", 0);
        SetMetric("errors.total", 0);
        SetMetric("errors.transient", 0);
        SetMetric("errors.critical", 0);
        SetMetric("health.checks.total", 0);
        SetMetric("health.checks.failed", 0);
    }

    /// <summary>
    /// Record a job start
    /// </summary>
    public void RecordJobStarted(string printerName)
    {
        // jobs.total counts starts, not completions, so jobs still running are part of the
        // denominator in CalculateSuccessRate.
        IncrementMetric("jobs.total");
        IncrementMetric("jobs.active");

        // The printer entry is created on the first job for that name and is never removed.
        var printerMetrics = GetOrCreatePrinterMetrics(printerName);
        printerMetrics.TotalJobs++;
        printerMetrics.ActiveJobs++;
        printerMetrics.LastJobStartTime = DateTime.UtcNow;

        Log.Debug("Job started recorded for printer {Printer} (Active: {Active})",
            printerName, printerMetrics.ActiveJobs);
    }

    /// <summary>
    /// Record a job completion
    /// </summary>
    public void RecordJobCompleted(string printerName, TimeSpan duration, bool success)
    {
        // The global active count is decremented with no floor, while the per-printer count below
        // is clamped at zero.
        DecrementMetric("jobs.active");

        if (success)
        {
            IncrementMetric("jobs.successful");
            RecordMetric("jobs.last_success_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        else
        {
            IncrementMetric("jobs.failed");
            RecordMetric("jobs.last_failure_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        // Both outcomes feed one running mean over every completed job since start, unlike the
        // per-printer mean, which covers only the last 100.
        RecordAverageMetric("jobs.average_duration_ms", duration.TotalMilliseconds);

        var printerMetrics = GetOrCreatePrinterMetrics(printerName);
        printerMetrics.ActiveJobs = Math.Max(0, printerMetrics.ActiveJobs - 1);

        if (success)
        {
            printerMetrics.SuccessfulJobs++;
            printerMetrics.LastSuccessTime = DateTime.UtcNow;
        }
        else
        {
            printerMetrics.FailedJobs++;
            printerMetrics.LastFailureTime = DateTime.UtcNow;
        }

        printerMetrics.UpdateAverageDuration(duration);

        Log.Debug("Job completed for printer {Printer}: Success={Success}, Duration={Duration}ms",
            printerName, success, duration.TotalMilliseconds);
    }

    /// <summary>
    /// Record queue size
    /// </summary>
    public void RecordQueueSize(int size)
    {
        // jobs.queued is the latest reported size and jobs.max_queue_size the highest ever
        // reported; reports of 3, 9, 4 leave 4 and 9.
        SetMetric("jobs.queued", size);
        RecordMaxMetric("jobs.max_queue_size", size);

        Log.Debug("Queue size recorded: {Size}", size);
    }

    /// <summary>
    /// Record an error
    /// </summary>
    public void RecordError(string errorType, Exception? exception = null)
    {
        IncrementMetric("errors.total");
        // The error type is lowercased to form its own key, so Transient and transient share
        // errors.transient, one of the seeded keys; errorType must not be null. An exception adds
        // another counter keyed by its short type name, e.g. errors.type.IOException.
        IncrementMetric($"errors.{errorType.ToLower()}");

        if (exception != null)
        {
            var exceptionType = $"errors.type.{exception.GetType().Name}";
            IncrementMetric(exceptionType);

            Log.Debug("Error recorded: Type={Type}, Exception={ExceptionType}",
                errorType, exception.GetType().Name);
        }
        else
        {
            Log.Debug("Error recorded: Type={Type}", errorType);
        }
    }

    /// <summary>
    /// Record health check
    /// </summary>
    public void RecordHealthCheck(bool success, TimeSpan duration)
    {
        IncrementMetric("health.checks.total");
        if (!success)
            IncrementMetric("health.checks.failed");

        RecordAverageMetric("health.check_duration_ms", duration.TotalMilliseconds);
        SetMetric("health.last_check_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // health.status reflects only the latest check: 1 for success, 0 for failure.
        SetMetric("health.status", success ? 1 : 0);
    }

    /// <summary>
    /// Record system metrics
    /// </summary>
    public void RecordSystemMetrics()
    {
        try
        {
            // CPU usage
            var cpuPercent = 0.0;
            if (cpuCounter != null)
            {
                // NextValue on a rate counter such as % Processor Time compares against the
                // previous sample, so the first reading after construction is 0.
                cpuPercent = cpuCounter.NextValue();
                SetMetric("system.cpu_percent", cpuPercent);
            }

            // Memory usage
            var memoryMB = 0.0;
            if (memoryCounter != null)
            {
                // Working Set is in bytes; two divisions by 1024 give megabytes, e.g. 524288000
                // bytes becomes 500 MB.
                memoryMB = memoryCounter.NextValue() / 1024 / 1024;
                SetMetric("system.memory_mb", memoryMB);
            }

            // Process threads
            var process = Process.GetCurrentProcess();
            // Thread and handle counts come from a fresh Process object, not the counters, so they
            // are recorded even when counter setup failed.
            SetMetric("system.threads", process.Threads.Count);
            SetMetric("system.handles", process.HandleCount);

            // Uptime
            var uptimeHours = (DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalHours;
            // Uptime runs from the process start time, converted from local time to UTC before
            // subtracting, not from service.start_time.
            SetMetric("system.uptime_hours", uptimeHours);

            Log.Debug("System metrics recorded: CPU={CPU:F1}%, Memory={Memory:F1}MB, Threads={Threads}, Uptime={Uptime:F2}h",
                cpuPercent, memoryMB, process.Threads.Count, uptimeHours);
        }
        catch (Exception ex)
        {
            // Values set before the failure are kept and later ones keep their previous readings;
            // the failure is logged only at Debug level.
            Log.Debug(ex, "Error recording system metrics");
        }
    }

    /// <summary>
    /// Record file system metrics
    /// </summary>
    public void RecordFileSystemMetrics(string path)
    {
        try
        {
            // Measures the drive holding path, falling back to C:\ only when GetPathRoot returns
            // null.
            var drive = new DriveInfo(Path.GetPathRoot(path) ?? "C:\\");
            SetMetric("filesystem.free_space_gb", drive.AvailableFreeSpace / 1024.0 / 1024 / 1024);
            SetMetric("filesystem.total_space_gb", drive.TotalSize / 1024.0 / 1024 / 1024);
            // Derived from the same two readings, e.g. 25 GB free of 100 GB gives (1 - 0.25) * 100
            // = 75.
            SetMetric("filesystem.used_percent",
                (1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize) * 100);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error recording filesystem metrics");
        }
    }

    /// <summary>
    /// Get metrics snapshot
    /// </summary>
    public MetricsSnapshot GetSnapshot()
    {
        // Copies current values into new dictionaries and snapshot objects for callers and the
        // JSON writer; LastUpdated is not included.
        return new MetricsSnapshot
        {
            Timestamp = DateTime.UtcNow,
            Metrics = metrics.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value),
            PrinterMetrics = printerMetrics.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToSnapshot())
        };
    }

    /// <summary>
    /// Get printer metrics
    /// </summary>
    public PrinterMetricsSnapshot GetPrinterMetrics(string printerName)
    {
        // An unknown printer yields a zero-filled snapshot carrying just the name, without
        // creating an entry.
        if (!printerMetrics.TryGetValue(printerName, out var metrics))
        {
            return new PrinterMetricsSnapshot { PrinterName = printerName };
        }

        return metrics.ToSnapshot();
    }

    /// <summary>
    /// Get key performance indicators
    /// </summary>
    public Dictionary<string, double> GetKeyMetrics()
    {
        // Keys never written, such as system.uptime_hours before RecordSystemMetrics runs, come
        // back as 0.
        return new Dictionary<string, double>
        {
            ["TotalJobs"] = GetMetric("jobs.total"),
            ["SuccessfulJobs"] = GetMetric("jobs.successful"),
            ["FailedJobs"] = GetMetric("jobs.failed"),
            ["QueuedJobs"] = GetMetric("jobs.queued"),
            ["ActiveJobs"] = GetMetric("jobs.active"),
            ["SuccessRate"] = CalculateSuccessRate(),
            ["AverageJobDuration"] = GetMetric("jobs.average_duration_ms"),
            ["SystemUptime"] = GetMetric("system.uptime_hours"),
            ["ErrorsTotal"] = GetMetric("errors.total")
        };
    }

    private double CalculateSuccessRate()
    {
        var total = GetMetric("jobs.total");
        var successful = GetMetric("jobs.successful");
        // E.g. 8 started and 6 successful gives 75; with no jobs the rate is 0 rather than a
        // division by zero.
        return total > 0 ? (successful / total) * 100 : 0;
    }

    private void IncrementMetric(string key, double value = 1)
    {
        metrics.AddOrUpdate(key, new MetricValue { Value = value },
            // A new value each time, so a concurrent update makes AddOrUpdate retry instead of
            // losing an increment.
            (k, existing) => new MetricValue { Value = existing.Value + value });
    }

    /// <summary>
    /// Adds the negated amount through the same atomic update path as IncrementMetric.
    /// </summary>
    private void DecrementMetric(string key, double value = 1)
    {
        IncrementMetric(key, -value);
    }

    /// <summary>
    /// Overwrites the value and stamps LastUpdated, reusing the stored object when the key already
    /// exists.
    /// </summary>
    private void SetMetric(string key, double value)
    {
        metrics.AddOrUpdate(key, new MetricValue { Value = value, LastUpdated = DateTime.UtcNow },
            (k, existing) =>
            {
                existing.Value = value;
                existing.LastUpdated = DateTime.UtcNow;
                return existing;
            });
    }

    /// <summary>
    /// Same as SetMetric; used for the last success and failure Unix times.
    /// </summary>
    private void RecordMetric(string key, double value)
    {
        SetMetric(key, value);
    }

    /// <summary>
    /// Keeps a running mean through two extra entries, key_count and key_sum, which also appear in
    /// snapshots. E.g. durations of 200 and 400 ms leave count 2, sum 600 and the mean 300.
    /// </summary>
    private void RecordAverageMetric(string key, double newValue)
    {
        var countKey = key + "_count";
        var sumKey = key + "_sum";

        IncrementMetric(countKey);
        IncrementMetric(sumKey, newValue);

        var count = GetMetric(countKey);
        var sum = GetMetric(sumKey);

        if (count > 0)
        {
            SetMetric(key, sum / count);
        }
    }

    /// <summary>
    /// Creates the entry with the first value and afterwards replaces it only with a larger one;
    /// LastUpdated moves only when the maximum changes.
    /// </summary>
    private void RecordMaxMetric(string key, double value)
    {
        metrics.AddOrUpdate(key, new MetricValue { Value = value, LastUpdated = DateTime.UtcNow },
            (k, existing) =>
            {
                if (value > existing.Value)
                {
                    existing.Value = value;
                    existing.LastUpdated = DateTime.UtcNow;
                }
                return existing;
            });
    }

    private double GetMetric(string key)
    {
        return metrics.TryGetValue(key, out var value) ? value.Value : 0;
    }

    private PrinterMetrics GetOrCreatePrinterMetrics(string printerName)
    {
        // A new PrinterMetrics is built on every call but stored only when the name is absent, so
        // all callers share one object per name.
        return printerMetrics.GetOrAdd(printerName, new PrinterMetrics { PrinterName = printerName });
    }

    /// <summary>
    /// Runs as the timer callback and as the last step of Dispose; every exception is caught and
    /// logged, so a failed write does not escape on the timer thread.
    /// </summary>
    private void PersistMetrics(object? state)
    {
        try
        {
            Log.Debug("Persisting metrics to {File}", Path.GetFileName(metricsFilePath));

            var snapshot = GetSnapshot();
            var json = System.Text.Json.JsonSerializer.Serialize(snapshot,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // WriteAllText replaces the whole file, so it holds only the latest snapshot.
            File.WriteAllText(metricsFilePath, json);

            Log.Debug("Metrics persisted successfully ({Size} bytes)", json.Length);

            // Cleanup old metrics files (keep last 7 days)
            CleanupOldMetricFiles();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to persist metrics");
        }
    }

    private void CleanupOldMetricFiles()
    {
        try
        {
            var directory = Path.GetDirectoryName(metricsFilePath);
            if (directory == null) return;

            // Files last written more than seven days ago are deleted; the current file was just
            // written, so it survives. The pattern limits deletion to metrics_*.json files in this
            // directory.
            var cutoff = DateTime.UtcNow.AddDays(-7);
            var deletedCount = 0;

            foreach (var file in Directory.GetFiles(directory, "metrics_*.json"))
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LastWriteTimeUtc < cutoff)
                {
                    File.Delete(file);
                    deletedCount++;
                    Log.Debug("Deleted old metrics file: {File}", Path.GetFileName(file));
                }
            }

            if (deletedCount > 0)
            {
                Log.Information("Cleaned up {Count} old metrics files", deletedCount);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error cleaning up old metric files");
        }
    }

    public void Dispose()
    {
        // The disposed flag makes repeat calls do nothing. The timer is disposed first, then the
        // counters, and the final snapshot is written on the calling thread.
        if (!disposed)
        {
            Log.Information("Disposing PrintServiceMetrics");
            persistenceTimer?.Dispose();
            cpuCounter?.Dispose();
            memoryCounter?.Dispose();
            PersistMetrics(null); // Final persist
            disposed = true;
            Log.Debug("PrintServiceMetrics disposed");
        }
    }

    /// <summary>
    /// Mutable holder for one service-wide value; only Value reaches snapshots.
    /// </summary>
    private class MetricValue
    {
        public double Value { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }

    private class PrinterMetrics
    {
        public string PrinterName { get; set; } = string.Empty;
        public int TotalJobs { get; set; }
        public int SuccessfulJobs { get; set; }
        public int FailedJobs { get; set; }
        public int ActiveJobs { get; set; }
        public DateTime LastJobStartTime { get; set; }
        public DateTime LastSuccessTime { get; set; }
        public DateTime LastFailureTime { get; set; }
        /// <summary>
        /// Durations in milliseconds, guarded by lockObj because completions and snapshots can run
        /// on different threads.
        /// </summary>
        private readonly List<double> recentDurations = new();
        private readonly object lockObj = new();

        public void UpdateAverageDuration(TimeSpan duration)
        {
            lock (lockObj)
            {
                recentDurations.Add(duration.TotalMilliseconds);
                // The 101st add drops the oldest entry, so the average always covers at most the
                // last 100 jobs.
                if (recentDurations.Count > 100) // Keep last 100 measurements
                {
                    recentDurations.RemoveAt(0);
                }
            }
        }

        public double GetAverageDuration()
        {
            lock (lockObj)
            {
                // An empty list gives 0 instead of the exception LINQ Average throws on an empty
                // sequence.
                return recentDurations.Count > 0 ? recentDurations.Average() : 0;
            }
        }

        /// <summary>
        /// SuccessRate divides by TotalJobs, which counts starts, e.g. 4 started and 3 succeeded
        /// gives 75; the times are UTC and stay at their default when that event never happened.
        /// </summary>
        public PrinterMetricsSnapshot ToSnapshot()
        {
            return new PrinterMetricsSnapshot
            {
                PrinterName = PrinterName,
                TotalJobs = TotalJobs,
                SuccessfulJobs = SuccessfulJobs,
                FailedJobs = FailedJobs,
                ActiveJobs = ActiveJobs,
                SuccessRate = TotalJobs > 0 ? (double)SuccessfulJobs / TotalJobs * 100 : 0,
                AverageDuration = GetAverageDuration(),
                LastJobStartTime = LastJobStartTime,
                LastSuccessTime = LastSuccessTime,
                LastFailureTime = LastFailureTime
            };
        }
    }
}

/// <summary>
/// Snapshot of all metrics
/// </summary>
public class MetricsSnapshot
{
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Flat copy of the service-wide values, including helper keys such as
    /// jobs.average_duration_ms_count and jobs.average_duration_ms_sum.
    /// </summary>
    public Dictionary<string, double> Metrics { get; set; } = new();
    public Dictionary<string, PrinterMetricsSnapshot> PrinterMetrics { get; set; } = new();
}

/// <summary>
/// AverageDuration is in milliseconds over at most the last 100 completed jobs, and SuccessRate is
/// a percentage of started jobs.
/// </summary>
public class PrinterMetricsSnapshot
{
    public string PrinterName { get; set; } = string.Empty;
    public int TotalJobs { get; set; }
    public int SuccessfulJobs { get; set; }
    public int FailedJobs { get; set; }
    public int ActiveJobs { get; set; }
    public double SuccessRate { get; set; }
    public double AverageDuration { get; set; }
    public DateTime LastJobStartTime { get; set; }
    public DateTime LastSuccessTime { get; set; }
    public DateTime LastFailureTime { get; set; }
}
