/*
 * Wraps operations in a retry loop that asks an IErrorHandler how to react to each failure, and
 * runs a hosted monitor that tracks reported errors over time. The four ExecuteWithHandlingAsync
 * overloads all end in the generic Task-returning one, which builds an ErrorContext per attempt,
 * follows the handler's verdict and turns a final failure into OperationFailedException or
 * ServiceRestartRequiredException. ErrorMonitor gathers ReportError events in a concurrent queue;
 * its loop prunes and recounts that queue each minute and sets the health state, while two
 * constructor-started timers log a health check and an hourly report.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Extension methods for error handling to simplify common patterns
/// </summary>
public static class ErrorHandlerExtensions
{
    /// <summary>
    /// Execute an operation with automatic error handling and retry logic
    /// </summary>
    public static async Task<T> ExecuteWithHandlingAsync<T>(
        this IErrorHandler errorHandler,
        Func<Task<T>> operation,
        string operationName,
        string? filePath = null,
        int maxAttempts = 3)
    {
        // Attempts are numbered from 1 so the number passed in ErrorContext and the one in the
        // failure message are the count of tries made so far.
        var attempt = 1;
        Exception? lastException = null;

        // With maxAttempts of zero or less the body never runs and control falls straight to the
        // throw after the loop, carrying a null inner exception.
        while (attempt <= maxAttempts)
        {
            try
            {
                // A delegate that throws synchronously is caught here too, because the call
                // happens inside the try.
                return await operation();
            }
            catch (Exception ex)
            {
                lastException = ex;
                // A fresh context per attempt lets the handler see which try failed and base its
                // verdict on it.
                var context = new ErrorContext(operationName, filePath, attempt);
                var result = await errorHandler.HandleErrorAsync(ex, context);

                // Stops when the handler says not to continue or this was the last allowed try;
                // with maxAttempts 3 and a handler that always continues, tries 1 and 2 loop again
                // and try 3 throws "failed after 3 attempts".
                if (!result.CanContinue || attempt >= maxAttempts)
                {
                    // RestartService only changes the exception type on the stopping path; if the
                    // handler still allows continuing on an earlier try, the loop simply retries.
                    if (result.RecommendedAction == RecoveryAction.RestartService)
                    {
                        throw new ServiceRestartRequiredException(result.Message, ex);
                    }
                    throw new OperationFailedException(
                        $"Operation '{operationName}' failed after {attempt} attempts: {result.Message}", ex);
                }

                // Handle recovery action
                if (result.RecommendedAction == RecoveryAction.Retry && result.RetryAfter.HasValue)
                {
                    // Waiting happens only for Retry with a RetryAfter value; any other continuing
                    // verdict retries immediately.
                    await Task.Delay(result.RetryAfter.Value);
                }

                attempt++;
            }
        }

        // Reached only when the loop body never ran, since every last failed attempt throws from
        // inside the catch.
        throw new OperationFailedException(
            $"Operation '{operationName}' failed after {maxAttempts} attempts", lastException);
    }

    /// <summary>
    /// Execute an operation without returning a value
    /// </summary>
    public static async Task ExecuteWithHandlingAsync(
        this IErrorHandler errorHandler,
        Func<Task> operation,
        string operationName,
        string? filePath = null,
        int maxAttempts = 3)
    {
        // Adapts a Task-only operation to the generic version so the retry logic lives in one
        // place; the boolean result is discarded.
        await errorHandler.ExecuteWithHandlingAsync(async () =>
        {
            await operation();
            return true; // Dummy return value
        }, operationName, filePath, maxAttempts);
    }

    /// <summary>
    /// Execute a synchronous operation with error handling
    /// </summary>
    public static async Task<T> ExecuteWithHandlingAsync<T>(
        this IErrorHandler errorHandler,
        Func<T> operation,
        string operationName,
        string? filePath = null,
        int maxAttempts = 3)
    {
        // The synchronous call is made inside the lambda on each attempt, so every retry runs the
        // operation again rather than reusing a first result.
        return await errorHandler.ExecuteWithHandlingAsync(() =>
        {
            return Task.FromResult(operation());
        }, operationName, filePath, maxAttempts);
    }

    /// <summary>
    /// Execute a synchronous operation without returning a value
    /// </summary>
    public static async Task ExecuteWithHandlingAsync(
        this IErrorHandler errorHandler,
        Action operation,
        string operationName,
        string? filePath = null,
        int maxAttempts = 3)
    {
        // Adapts an Action to a Task-returning delegate so it goes through the same retry path.
        await errorHandler.ExecuteWithHandlingAsync(() =>
        {
            operation();
            return Task.CompletedTask;
        }, operationName, filePath, maxAttempts);
    }

    /// <summary>
    /// Handle an error with minimal context
    /// </summary>
    public static async Task<ErrorHandlingResult> HandleErrorAsync(
        this IErrorHandler errorHandler,
        Exception exception,
        string operationName,
        string? filePath = null,
        int attemptNumber = 1)
    {
        // Builds the context from plain values for callers that handle an error once, outside the
        // retry loop.
        var context = new ErrorContext(operationName, filePath, attemptNumber);
        return await errorHandler.HandleErrorAsync(exception, context);
    }

    /// <summary>
    /// Log error statistics
    /// </summary>
    public static void LogStatistics(this IErrorHandler errorHandler, ILogger logger)
    {
        var stats = errorHandler.GetStatistics();

        logger.LogInformation("Error Statistics - Total: {Total}, Recovered: {Recovered}, Fatal: {Fatal}, Recovery Rate: {Rate:P2}",
            stats.TotalErrors, stats.RecoveredErrors, stats.FatalErrors, stats.RecoveryRate);

        // The most common type and the last error time are optional in the statistics and are
        // logged only when present.
        if (stats.MostCommonExceptionType != null)
        {
            logger.LogInformation("Most common exception: {ExceptionType}", stats.MostCommonExceptionType.Name);
        }

        if (stats.LastError.HasValue)
        {
            logger.LogInformation("Last error occurred: {LastError}", stats.LastError.Value);
        }
    }
}

/// <summary>
/// Exception thrown when an operation fails after all recovery attempts
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message) { }
    public OperationFailedException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception thrown when a service restart is recommended
/// </summary>
public class ServiceRestartRequiredException : Exception
{
    public ServiceRestartRequiredException(string message) : base(message) { }
    public ServiceRestartRequiredException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Background service for monitoring errors and health
/// </summary>
public class ErrorMonitor : BackgroundService
{
    /// <summary>
    /// Shared across the ExecuteAsync loop, both timer callbacks and any ReportError caller, which
    /// can run on different threads.
    /// </summary>
    private readonly IErrorHandler _errorHandler;
    private readonly ILogger<ErrorMonitor> _logger;
    private readonly ConcurrentQueue<ErrorEvent> _recentErrors;
    private readonly Timer _healthCheckTimer;
    private readonly Timer _reportTimer;
    /// <summary>
    /// Incremented atomically by ReportError and rebuilt from the queue by CleanupOldErrors on each
    /// monitor pass, so between passes they can include events older than 24 hours.
    /// </summary>
    private int _errorCount24h;
    private int _criticalErrorCount24h;
    private DateTime _lastHealthCheck;
    private HealthStatus _currentHealth;

    public ErrorMonitor(IErrorHandler errorHandler, ILogger<ErrorMonitor> logger)
    {
        _errorHandler = errorHandler;
        _logger = logger;
        _recentErrors = new ConcurrentQueue<ErrorEvent>();
        _lastHealthCheck = DateTime.UtcNow;
        _currentHealth = HealthStatus.Healthy;

        // Both timers start when the object is constructed, not when ExecuteAsync begins, and
        // their callbacks run on thread-pool threads.
        _healthCheckTimer = new Timer(PerformHealthCheck, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        _reportTimer = new Timer(GenerateHourlyReport, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Error Monitor started");

        // Each pass prunes and recounts first, then evaluates health, so the pattern checks see
        // the queue already trimmed to 24 hours.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Clean up old error events (older than 24 hours)
                CleanupOldErrors();

                // Monitor for error patterns
                await MonitorErrorPatterns();

                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the one-minute delay ends the loop; cancellation during the
                // five-minute back-off below leaves the method through that exception instead.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in ErrorMonitor execution");
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
        }

        _logger.LogInformation("Error Monitor stopped");
    }

    public void ReportError(Exception exception, string operation, bool isCritical = false)
    {
        // Timestamps use UtcNow to match the UTC cutoffs used for every window count.
        var errorEvent = new ErrorEvent(exception, operation, isCritical, DateTime.UtcNow);
        _recentErrors.Enqueue(errorEvent);

        if (isCritical)
        {
            Interlocked.Increment(ref _criticalErrorCount24h);
            _logger.LogWarning("Critical error reported: {Operation} - {Exception}",
                operation, exception.Message);
        }

        // Increment 24h counter
        Interlocked.Increment(ref _errorCount24h);
    }

    public ErrorHealthStatus GetHealthStatus()
    {
        var stats = _errorHandler.GetStatistics();
        // The last-hour figures are counted from the queue at call time, while the 24-hour figures
        // are the stored counters.
        var lastHourErrors = GetErrorCount(TimeSpan.FromHours(1));
        var lastHourCriticalErrors = GetCriticalErrorCount(TimeSpan.FromHours(1));

        return new ErrorHealthStatus(
            Status: _currentHealth,
            ErrorCount24h: _errorCount24h,
            CriticalErrorCount24h: _criticalErrorCount24h,
            ErrorCountLastHour: lastHourErrors,
            CriticalErrorCountLastHour: lastHourCriticalErrors,
            RecoveryRate: stats.RecoveryRate,
            LastHealthCheck: _lastHealthCheck,
            TopErrorTypes: GetTopErrorTypes().Take(5).ToList()
        );
    }

    private void CleanupOldErrors()
    {
        // Runs once per monitor pass, about every minute; the counters are zeroed and then
        // recounted from the events that survive the cutoff.
        var cutoff = DateTime.UtcNow.AddHours(-24);

        // Reset counters daily
        _errorCount24h = 0;
        _criticalErrorCount24h = 0;

        // Remove old error events
        var errorsToKeep = new List<ErrorEvent>();
        // Drains the whole queue and re-enqueues survivors, keeping their original order.
        while (_recentErrors.TryDequeue(out var errorEvent))
        {
            if (errorEvent.Timestamp > cutoff)
            {
                errorsToKeep.Add(errorEvent);
                _errorCount24h++;
                if (errorEvent.IsCritical)
                {
                    _criticalErrorCount24h++;
                }
            }
        }

        foreach (var errorEvent in errorsToKeep)
        {
            _recentErrors.Enqueue(errorEvent);
        }
    }

    private Task MonitorErrorPatterns()
    {
        // Despite the variable names, these windows are five minutes for all errors and fifteen
        // minutes for critical ones.
        var lastHourErrors = GetErrorCount(TimeSpan.FromMinutes(5));
        var lastHourCriticalErrors = GetCriticalErrorCount(TimeSpan.FromMinutes(15));

        // Check for error bursts
        if (lastHourErrors > 10) // More than 10 errors in last 5 minutes
        {
            _logger.LogWarning("Error burst detected: {ErrorCount} errors in last 5 minutes", lastHourErrors);
            // Burst and critical checks only raise severity; the critical check runs second, so
            // when both fire the result is Unhealthy.
            _currentHealth = HealthStatus.Degraded;
        }

        // Check for critical error patterns
        if (lastHourCriticalErrors > 3) // More than 3 critical errors in 15 minutes
        {
            _logger.LogError("Multiple critical errors detected: {CriticalCount} in last 15 minutes", lastHourCriticalErrors);
            _currentHealth = HealthStatus.Unhealthy;
        }

        // Check if errors have stopped (system recovering)
        if (_currentHealth != HealthStatus.Healthy && GetErrorCount(TimeSpan.FromMinutes(10)) == 0)
        {
            _logger.LogInformation("System appears to have recovered - no errors in last 10 minutes");
            _currentHealth = HealthStatus.Healthy;
        }

        return Task.CompletedTask;
    }

    private void PerformHealthCheck(object? state)
    {
        try
        {
            // Recorded before logging so GetHealthStatus reports the time of the latest attempt
            // even if the rest of the check throws.
            _lastHealthCheck = DateTime.UtcNow;

            // Check error statistics
            var stats = _errorHandler.GetStatistics();
            // Exceptions are caught and logged because an unhandled exception in a timer callback
            // would not reach any caller.
            _logger.LogInformation("Health Check - Status: {Status}, 24h Errors: {Errors}, Critical: {Critical}, Recovery Rate: {Rate:P}",
                _currentHealth, _errorCount24h, _criticalErrorCount24h, stats.RecoveryRate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during health check");
        }
    }

    private void GenerateHourlyReport(object? state)
    {
        try
        {
            var stats = _errorHandler.GetStatistics();
            // Only the three most frequent exception types from the last hour appear in the
            // report, shown as TypeName(count).
            var topErrorTypes = GetTopErrorTypes().Take(3).ToList();

            _logger.LogInformation("Hourly Error Report - Total: {Total}, Recovered: {Recovered}, Fatal: {Fatal}, Top Errors: {TopErrors}",
                stats.TotalErrors, stats.RecoveredErrors, stats.FatalErrors,
                string.Join(", ", topErrorTypes.Select(e => $"{e.Key.Name}({e.Value})")));

            // Clear statistics periodically to prevent memory issues
            if (stats.TotalErrors > 10000)
            {
                _logger.LogInformation("Clearing error statistics to manage memory usage");
                _errorHandler.ClearStatistics();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating hourly report");
        }
    }

    private int GetErrorCount(TimeSpan timespan)
    {
        var cutoff = DateTime.UtcNow - timespan;
        // Counts by walking a snapshot of the queue, so the cost grows with the number of retained
        // events.
        return _recentErrors.Count(e => e.Timestamp > cutoff);
    }

    private int GetCriticalErrorCount(TimeSpan timespan)
    {
        var cutoff = DateTime.UtcNow - timespan;
        return _recentErrors.Count(e => e.Timestamp > cutoff && e.IsCritical);
    }

    private IEnumerable<KeyValuePair<Type, int>> GetTopErrorTypes()
    {
        // Groups last-hour events by runtime exception type and sorts by count descending; callers
        // take the first few with Take.
        var cutoff = DateTime.UtcNow.AddHours(-1);
        return _recentErrors
            .Where(e => e.Timestamp > cutoff)
            .GroupBy(e => e.Exception.GetType())
            .Select(g => new KeyValuePair<Type, int>(g.Key, g.Count()))
            .OrderByDescending(kvp => kvp.Value);
    }

    public override void Dispose()
    {
        // Timers are disposed before the base service so no callback starts on a monitor being
        // torn down.
        _healthCheckTimer?.Dispose();
        _reportTimer?.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// Health status information
/// </summary>
public record ErrorHealthStatus(
    HealthStatus Status,
    int ErrorCount24h,
    int CriticalErrorCount24h,
    int ErrorCountLastHour,
    int CriticalErrorCountLastHour,
    double RecoveryRate,
    DateTime LastHealthCheck,
    List<KeyValuePair<Type, int>> TopErrorTypes);

/// <summary>
/// Error event for tracking
/// </summary>
internal record ErrorEvent(Exception Exception, string Operation, bool IsCritical, DateTime Timestamp);
