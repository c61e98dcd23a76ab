using System;
using System.ComponentModel.DataAnnotations;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration for application performance settings
/// </summary>
public class PerformanceConfiguration
{
    /// <summary>
    /// Buffer size for file watching operations
    /// </summary>
    [Range(1024, int.MaxValue)]
    public int FileWatcherBufferSize { get; set; } = 8192;

    /// <summary>
    /// Maximum concurrent file processing threads
    /// </summary>
    [Range(1, 1000)]
    public int MaxConcurrentFiles { get; set; } = 10;

    /// <summary>
    /// Timeout for file processing operations in milliseconds
    /// </summary>
    [Range(100, 30000)]
    public int FileProcessingTimeoutMs { get; set; } = 30000;

    /// <summary>
    /// Maximum number of retry attempts for failed operations
    /// </summary>
    [Range(1, 100)]
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// Delay between retry attempts in milliseconds
    /// </summary>
    [Range(100, 60000)]
    public int RetryDelayMs { get; set; } = 1000;

    /// <summary>
    /// Enable performance counters and monitoring
    /// </summary>
    public bool EnablePerformanceCounters { get; set; } = true;

    /// <summary>
    /// Enable health checks
    /// </summary>
    public bool EnableHealthChecks { get; set; } = true;

    /// <summary>
    /// Health check interval in milliseconds
    /// </summary>
    [Range(1000, 300000)]
    public int HealthCheckIntervalMs { get; set; } = 60000;

    /// <summary>
    /// Maximum memory usage percentage before cleanup
    /// </summary>
    public double MaxMemoryUsagePercent { get; set; } = 80.0;

    /// <summary>
    /// Maximum CPU usage percentage before throttling
    /// </summary>
    public double MaxCpuUsagePercent { get; set; } = 70.0;
}
