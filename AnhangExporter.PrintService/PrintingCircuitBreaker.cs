/*
 * Counts print failures and blocks printing once five have been recorded, until five minutes have
 * passed since the latest failure. CanExecute, RecordSuccess and RecordFailure share the failure
 * count and the last-failure time under one lock, so the service's concurrent jobs update them
 * consistently.
 */
using System;
using Serilog;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Circuit breaker implementation to prevent cascade failures in printing
    /// </summary>
    public class PrintingCircuitBreaker
    {
        private int failureCount;
        private DateTime lastFailureTime = DateTime.MinValue;
        private readonly int failureThreshold = 5;
        private readonly TimeSpan resetTimeout = TimeSpan.FromMinutes(5);
        private readonly object lockObj = new object();

        public bool CanExecute()
        {
            lock (lockObj)
            {
                if (failureCount >= failureThreshold)
                {
                    // Example: a fifth failure at 10:00 blocks calls until just after 10:05, and
                    // the first call after that clears the count and returns true. Any further
                    // failure recorded while the breaker is open pushes that time forward.
                    if (DateTime.UtcNow - lastFailureTime > resetTimeout)
                    {
                        // Reset circuit breaker
                        failureCount = 0;
                        Log.Information("Circuit breaker reset after timeout");
                        return true;
                    }
                    return false;
                }
                return true;
            }
        }

        public void RecordSuccess()
        {
            lock (lockObj)
            {
                if (failureCount > 0)
                {
                    // Reduziere Fehleranzahl bei Erfolg (graduelle Erholung)
                    failureCount = Math.Max(0, failureCount - 1);
                    Log.Debug("Circuit breaker failure count reduced to {Count}", failureCount);
                }
            }
        }

        public void RecordFailure()
        {
            lock (lockObj)
            {
                failureCount++;
                // UTC keeps the timeout comparison free of jumps caused by daylight-saving
                // changes.
                lastFailureTime = DateTime.UtcNow;
                
                if (failureCount >= failureThreshold)
                {
                    Log.Warning("Circuit breaker opened after {Count} failures", failureCount);
                }
                else
                {
                    Log.Debug("Circuit breaker failure count: {Count}/{Threshold}", 
                        failureCount, failureThreshold);
                }
            }
        }
    }
}
