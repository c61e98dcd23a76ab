/*
 * Picks one printer from a caller-supplied list using a strategy fixed at construction, scoring
 * candidates against per-printer load counters and rolling performance metrics. SelectPrinterAsync
 * registers each listed printer lazily, dispatches to the strategy's selector, charges the job to
 * the winner and raises JobRouted. RecordJobCompletion releases that load and feeds success
 * counts, response time and pages per minute back into later scoring. Every five minutes a timer
 * reports overloaded against underutilized printers and decays the estimated workload of printers
 * idle for over thirty minutes. All state lives in two concurrent dictionaries keyed by printer
 * name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Timer = System.Threading.Timer;

namespace AnhangExporter.PrintService.LoadBalancing
{
    /// <summary>
    /// Load balancing strategies
    /// </summary>
    public enum LoadBalancingStrategy
    {
        RoundRobin,
        LeastJobs,
        LeastWorkload,
        WeightedRoundRobin,
        ResponseTimeBased,
        CapabilityBased
    }

    /// <summary>
    /// Intelligent printer selection system with load balancing capabilities
    /// </summary>
    public class PrinterLoadBalancer : IDisposable
    {
        /// <summary>
        /// Fixed for the lifetime of the instance; every SelectPrinterAsync call dispatches on it.
        /// </summary>
        private readonly LoadBalancingStrategy strategy;
        /// <summary>
        /// Per-printer load counters keyed by printer name. Entries are added lazily on first sight
        /// and never removed, so a printer that leaves the caller's list still counts in statistics
        /// and in rebalance checks.
        /// </summary>
        private readonly ConcurrentDictionary<string, PrinterWorkload> printerWorkloads;
        /// <summary>
        /// Per-printer success counts, rolling averages and capabilities, keyed the same way and
        /// created through ForPrinter.
        /// </summary>
        private readonly ConcurrentDictionary<string, PrinterPerformanceMetrics> printerMetrics;
        /// <summary>
        /// Runs RebalanceWorkloads on a thread-pool thread, first after five minutes and then every
        /// five minutes, until Dispose.
        /// </summary>
        private readonly Timer rebalanceTimer;
        private bool disposed;

        /// <summary>
        /// Raised synchronously on the calling thread after each selection among two or more
        /// printers.
        /// </summary>
        public event EventHandler<LoadBalancingEventArgs>? JobRouted;
        /// <summary>
        /// Raised from the timer thread, so its handlers can run at the same time as selection
        /// calls.
        /// </summary>
        public event EventHandler<RebalancingEventArgs>? WorkloadRebalanced;

        public PrinterLoadBalancer(LoadBalancingStrategy strategy = LoadBalancingStrategy.WeightedRoundRobin)
        {
            this.strategy = strategy;
            this.printerWorkloads = new ConcurrentDictionary<string, PrinterWorkload>();
            this.printerMetrics = new ConcurrentDictionary<string, PrinterPerformanceMetrics>();

            // Start periodic rebalancing
            this.rebalanceTimer = new Timer(RebalanceWorkloads, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Select the best printer for a job based on current strategy
        /// </summary>
        public async Task<string> SelectPrinterAsync(List<string> availablePrinters, PrintJobCharacteristics? jobCharacteristics = null)
        {
            // Null or empty input is rejected with ArgumentException, because every selector below
            // indexes or aggregates the list.
            if (availablePrinters == null || !availablePrinters.Any())
            {
                throw new ArgumentException("No available printers provided");
            }

            // A single printer is returned at once. No tracking entry is created, no workload is
            // charged and JobRouted is not raised.
            if (availablePrinters.Count == 1)
            {
                return availablePrinters[0];
            }

            // Initialize workloads for new printers
            InitializePrinterWorkloads(availablePrinters);

            // LeastWorkload and CapabilityBased need job data. Without it they fall back to the
            // first listed printer, as does any unlisted strategy value. The other strategies
            // ignore the job.
            var selectedPrinter = strategy switch
            {
                LoadBalancingStrategy.RoundRobin => SelectRoundRobin(availablePrinters),
                LoadBalancingStrategy.LeastJobs => SelectLeastJobs(availablePrinters),
                LoadBalancingStrategy.LeastWorkload => jobCharacteristics != null ? SelectLeastWorkload(availablePrinters, jobCharacteristics) : availablePrinters[0],
                LoadBalancingStrategy.WeightedRoundRobin => await SelectWeightedRoundRobinAsync(availablePrinters),
                LoadBalancingStrategy.ResponseTimeBased => await SelectByResponseTimeAsync(availablePrinters),
                LoadBalancingStrategy.CapabilityBased => jobCharacteristics != null ? await SelectByCapabilityAsync(availablePrinters, jobCharacteristics) : availablePrinters[0],
                _ => availablePrinters[0]
            };

            // Update workload tracking
            if (jobCharacteristics != null)
            {
                // Only jobs that come with characteristics update the counters that RoundRobin,
                // LeastJobs and the weight formulas read.
                UpdateWorkload(selectedPrinter, jobCharacteristics);
            }

            // Trigger event
            JobRouted?.Invoke(this, new LoadBalancingEventArgs
            {
                SelectedPrinter = selectedPrinter,
                Strategy = strategy,
                JobCharacteristics = jobCharacteristics
            });

            Log.Debug("Load balancer selected printer {Printer} using {Strategy} strategy", selectedPrinter, strategy);

            return selectedPrinter;
        }

        /// <summary>
        /// Initialize workload tracking for new printers
        /// </summary>
        private void InitializePrinterWorkloads(List<string> printers)
        {
            foreach (var printer in printers)
            {
                // GetOrAdd keeps an existing entry, so calling this again for a known printer
                // never resets its counters.
                printerWorkloads.GetOrAdd(printer, new PrinterWorkload { PrinterName = printer });
                // The factory overload runs ForPrinter, and with it the printer capability query,
                // when the name is not yet present.
                printerMetrics.GetOrAdd(printer, PrinterPerformanceMetrics.ForPrinter);
            }
        }

        /// <summary>
        /// Round-robin selection
        /// </summary>
        private string SelectRoundRobin(List<string> printers)
        {
            // Simple round-robin based on total job count
            var minJobCount = printers.Min(p => GetPrinterWorkload(p).TotalJobsProcessed);
            // Every printer that shares the lowest lifetime assignment count is a candidate.
            // Example: counts A=4, B=3 and C=3 give a minimum of 3 and the candidates B and C.
            var candidatePrinters = printers.Where(p => GetPrinterWorkload(p).TotalJobsProcessed == minJobCount).ToList();
            
            // A uniform random pick breaks the tie among the least-used printers.
            return candidatePrinters[new Random().Next(candidatePrinters.Count)];
        }

        /// <summary>
        /// Select printer with least active jobs
        /// </summary>
        private string SelectLeastJobs(List<string> printers)
        {
            // Fewest active jobs wins, then fewest queued jobs. OrderBy is stable, so any
            // remaining tie goes to the earliest printer in the caller's list.
            return printers
                .OrderBy(p => GetPrinterWorkload(p).ActiveJobs)
                .ThenBy(p => GetPrinterWorkload(p).QueuedJobs)
                .First();
        }

        /// <summary>
        /// Select printer with least estimated workload
        /// </summary>
        private string SelectLeastWorkload(List<string> printers, PrintJobCharacteristics jobCharacteristics)
        {
            // Lowest CalculateWorkloadScore wins; a tie keeps list order.
            return printers
                .OrderBy(p => CalculateWorkloadScore(p, jobCharacteristics))
                .First();
        }

        /// <summary>
        /// Weighted round-robin based on printer performance
        /// </summary>
        private async Task<string> SelectWeightedRoundRobinAsync(List<string> printers)
        {
            // Every weight is computed before the draw, and each is at least 1, so every printer
            // keeps a nonzero chance.
            var weights = new Dictionary<string, double>();
            
            foreach (var printer in printers)
            {
                weights[printer] = await CalculatePrinterWeightAsync(printer);
            }

            var totalWeight = weights.Values.Sum();
            // The draw is uniform over [0, totalWeight), so a printer's chance is its weight
            // divided by the total.
            var random = new Random().NextDouble() * totalWeight;
            var currentWeight = 0.0;

            // Weights are walked from heaviest to lightest and summed; the first printer whose
            // running total reaches the draw wins. Example: weights A=110 and B=50 give a total of
            // 160. A draw of 120 passes A's 110 and stops at B's running total of 160, while any
            // draw up to 110 picks A.
            foreach (var weight in weights.OrderByDescending(w => w.Value))
            {
                currentWeight += weight.Value;
                if (random <= currentWeight)
                {
                    return weight.Key;
                }
            }

            // Fallback after the loop: the first listed printer.
            return printers[0];
        }

        /// <summary>
        /// Select printer based on historical response times
        /// </summary>
        private async Task<string> SelectByResponseTimeAsync(List<string> printers)
        {
            var responseTimes = new Dictionary<string, double>();

            foreach (var printer in printers)
            {
                var metrics = GetPrinterMetrics(printer);
                // A printer with no recorded completions averages 0 and is scored as 1000 ms. It
                // therefore beats any printer averaging over one second and loses to faster ones.
                responseTimes[printer] = metrics.AverageResponseTime > 0 ? metrics.AverageResponseTime : 1000.0; // Default 1 second
            }

            return responseTimes.OrderBy(rt => rt.Value).First().Key;
        }

        /// <summary>
        /// Select printer based on capability matching
        /// </summary>
        private async Task<string> SelectByCapabilityAsync(List<string> printers, PrintJobCharacteristics jobCharacteristics)
        {
            if (jobCharacteristics == null)
            {
                return await SelectWeightedRoundRobinAsync(printers);
            }

            var scores = new Dictionary<string, double>();

            foreach (var printer in printers)
            {
                scores[printer] = await CalculateCapabilityScoreAsync(printer, jobCharacteristics);
            }

            // Highest score wins. If every printer scores 0, for example a colour job where none
            // reports colour support, a zero-scored printer is still returned.
            return scores.OrderByDescending(s => s.Value).First().Key;
        }

        /// <summary>
        /// Calculate workload score for printer selection
        /// </summary>
        private double CalculateWorkloadScore(string printerName, PrintJobCharacteristics? jobCharacteristics)
        {
            var workload = GetPrinterWorkload(printerName);
            var metrics = GetPrinterMetrics(printerName);

            // Lower is better. The score is built from current load and job size, then scaled by
            // error rate and response time.
            var score = 0.0;

            // Base workload (lower is better)
            score += workload.ActiveJobs * 100;
            // Each active job weighs 100, each queued job 50 and each estimated workload minute
            // 10.
            score += workload.QueuedJobs * 50;
            score += workload.EstimatedWorkloadMinutes * 10;

            // Job complexity consideration
            if (jobCharacteristics != null)
            {
                // The job adds two points per page and five per processing minute.
                score += jobCharacteristics.EstimatedPages * 2;
                score += jobCharacteristics.EstimatedProcessingTime * 5;

                // Urgent jobs prefer less loaded printers more strongly
                if (jobCharacteristics.IsUrgent)
                {
                    score *= 0.5;
                }
            }

            // Performance penalty (poor performing printers get higher scores = less preferred)
            score *= (1 + metrics.ErrorRate);
            // An error rate of 0.25 has already scaled the score by 1.25. An average of 2000 ms
            // then doubles it, an average under 1000 ms shrinks it, and a printer with no timing
            // history is left unscaled. Example: 1 active job and 4 estimated minutes give 140. A
            // 10-page, 2-minute job adds 30 for 170, and with no errors and 2000 ms the result is
            // 340.
            if (metrics.AverageResponseTime > 0)
            {
                score *= metrics.AverageResponseTime / 1000.0; // Normalize to seconds
            }

            return score;
        }

        /// <summary>
        /// Calculate printer weight for weighted round-robin
        /// </summary>
        private async Task<double> CalculatePrinterWeightAsync(string printerName)
        {
            var workload = GetPrinterWorkload(printerName);
            var metrics = GetPrinterMetrics(printerName);

            // Higher weight makes a printer more likely to be drawn.
            var weight = 100.0; // Base weight

            // Reduce weight based on current workload
            weight -= workload.ActiveJobs * 20;
            weight -= workload.QueuedJobs * 10;
            // Each active job costs 20 and each queued job 10. Estimated workload minutes cost 2
            // each, up to a cap of 50.
            weight -= Math.Min(workload.EstimatedWorkloadMinutes * 2, 50);

            // Boost weight based on performance
            weight += metrics.SuccessRate * 50;
            // Success rate adds up to 50 and error rate removes up to 100. A printer with no
            // history has a success rate of 1 and gains the full 50.
            weight -= metrics.ErrorRate * 100;

            // Performance consideration
            if (metrics.AverageResponseTime > 0)
            {
                // Each 100 ms of average response time costs one point, until the cap of 20 is
                // reached at 2000 ms.
                weight -= Math.Min(metrics.AverageResponseTime / 100.0, 20.0); // Cap at 20
            }

            // Utilization consideration
            var utilizationRate = workload.GetUtilizationRate();
            // Utilization below 0.5 earns 20 and above 0.8 costs 30; the band in between is
            // neutral.
            if (utilizationRate < 0.5)
            {
                weight += 20.0; // Bonus for underutilized printers
            }
            else if (utilizationRate > 0.8)
            {
                weight -= 30.0; // Penalty for overutilized printers
            }

            // Example: 2 active jobs, 10 estimated minutes, no history and utilization 0.2 give
            // 100 - 40 - 20 + 50 + 20 = 110. The floor of 1 keeps the cumulative draw from summing
            // negative or zero weights.
            return Math.Max(weight, 1.0); // Minimum weight of 1
        }

        /// <summary>
        /// Calculate capability score for job characteristics matching
        /// </summary>
        private async Task<double> CalculateCapabilityScoreAsync(string printerName, PrintJobCharacteristics jobCharacteristics)
        {
            var score = 100.0;

            // Basic workload consideration
            var workload = GetPrinterWorkload(printerName);
            // Each active job costs 10 of the starting 100 before the capability checks.
            score -= workload.ActiveJobs * 10;
            
            var printerMetrics = this.GetPrinterMetrics(printerName);
            
            // Check capability matching
            if (jobCharacteristics.RequiresColor && !printerMetrics.SupportsColor)
            {
                // A colour job scores 0 outright on a printer that does not report colour support,
                // and that includes printers whose capabilities could not be queried.
                return 0; // Printer cannot handle this job
            }

            if (jobCharacteristics.RequiresDuplex && !printerMetrics.SupportsDuplex)
            {
                // Missing duplex costs 30 but leaves the printer eligible.
                score -= 30; // Less preferred but possible
            }

            // Page count and printer speed matching
            if (jobCharacteristics.EstimatedPages > 50 && printerMetrics.AveragePagesPerMinute > 0)
            {
                // Expected minutes are pages divided by the rolling pages-per-minute average, with
                // the penalty capped at 20. Example: 120 pages at 10 pages per minute cost 12
                // points. Jobs of 50 pages or fewer, and printers with no speed history, skip this
                // penalty.
                var expectedTime = jobCharacteristics.EstimatedPages / printerMetrics.AveragePagesPerMinute;
                score -= Math.Min(expectedTime, 20); // Penalty for slow printing
            }

            // Clamped at 0, so heavy load cannot push a score negative.
            return Math.Max(score, 0);
        }

        /// <summary>
        /// Update printer workload after job assignment
        /// </summary>
        private void UpdateWorkload(string printerName, PrintJobCharacteristics jobCharacteristics)
        {
            var workload = GetPrinterWorkload(printerName);

            workload.ActiveJobs++;
            // ActiveJobs is later reduced by RecordJobCompletion. TotalJobsProcessed only grows
            // and drives RoundRobin.
            workload.TotalJobsProcessed++;
            // The assignment time feeds the thirty-minute inactivity decay in RebalanceWorkloads.
            workload.LastJobAssignedAt = DateTime.UtcNow;

            // Update workload estimation
            if (jobCharacteristics != null)
            {
                // Pages and estimated minutes added here are drawn down by RecordJobCompletion.
                workload.QueuedPages += jobCharacteristics.EstimatedPages;
                workload.EstimatedWorkloadMinutes += jobCharacteristics.EstimatedProcessingTime;
            }
        }

        /// <summary>
        /// Record job completion to update workload tracking
        /// </summary>
        public void RecordJobCompletion(string printerName, TimeSpan duration, int pages, bool success)
        {
            // An unknown printer name gets fresh entries here, so a completion can be recorded for
            // a printer that was never selected.
            var workload = GetPrinterWorkload(printerName);
            var metrics = GetPrinterMetrics(printerName);

            // Update workload
            workload.ActiveJobs = Math.Max(0, workload.ActiveJobs - 1);
            // Both counters are clamped at 0, so a completion reported twice, or for a job never
            // charged, cannot drive them negative.
            workload.QueuedPages = Math.Max(0, workload.QueuedPages - pages);

            // Update performance metrics
            if (success)
            {
                metrics.SuccessfulJobs++;
            }
            else
            {
                metrics.FailedJobs++;
            }

            // The duration in milliseconds enters the 20-sample response-time window that the
            // response-time strategy and both scoring formulas read.
            metrics.UpdateResponseTime(duration.TotalMilliseconds);
            metrics.UpdatePagesPerMinute(pages, duration);

            // Update workload estimation
            var estimatedReduction = pages * 0.5; // Rough estimation
            // Each finished page removes half a minute of estimated workload, whatever the actual
            // duration, clamped at 0. Example: a 10-page job removes 5 minutes.
            workload.EstimatedWorkloadMinutes = Math.Max(0, workload.EstimatedWorkloadMinutes - estimatedReduction);
        }

        /// <summary>
        /// Periodic workload rebalancing
        /// </summary>
        private void RebalanceWorkloads(object? state)
        {
            // Exceptions are logged and swallowed. An exception escaping a System.Threading.Timer
            // callback would go unhandled on a thread-pool thread and end the process.
            try
            {
                // Above 0.8 means more than 8 active-job equivalents out of the assumed 10.
                var overloadedPrinters = printerWorkloads.Values
                    .Where(w => w.GetUtilizationRate() > 0.8)
                    .ToList();

                // Below 0.3 means fewer than 3 active-job equivalents.
                var underutilizedPrinters = printerWorkloads.Values
                    .Where(w => w.GetUtilizationRate() < 0.3)
                    .ToList();

                // The event reports names only, and it fires only when both groups are non-empty;
                // no job is moved here.
                if (overloadedPrinters.Any() && underutilizedPrinters.Any())
                {
                    WorkloadRebalanced?.Invoke(this, new RebalancingEventArgs
                    {
                        OverloadedPrinters = overloadedPrinters.Select(p => p.PrinterName).ToList(),
                        UnderutilizedPrinters = underutilizedPrinters.Select(p => p.PrinterName).ToList()
                    });

                    Log.Information("Workload rebalancing needed: {Overloaded} overloaded, {Underutilized} underutilized",
                        overloadedPrinters.Count, underutilizedPrinters.Count);
                }

                // Decay workload estimates of inactive printers
                foreach (var workload in printerWorkloads.Values)
                {
                    // Printers never charged a job keep the default DateTime, so they always
                    // qualify. Each qualifying tick keeps 90 percent of the estimate, so 10
                    // minutes become 9 and then 8.1 on the next five-minute tick.
                    if ((DateTime.UtcNow - workload.LastJobAssignedAt).TotalMinutes > 30)
                    {
                        // Reset some metrics for inactive printers
                        workload.EstimatedWorkloadMinutes = Math.Max(0, workload.EstimatedWorkloadMinutes * 0.9);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during workload rebalancing");
            }
        }

        /// <summary>
        /// Get or create printer workload tracking
        /// </summary>
        private PrinterWorkload GetPrinterWorkload(string printerName)
        {
            // Any lookup by an unseen name registers that printer, just as
            // InitializePrinterWorkloads does.
            return printerWorkloads.GetOrAdd(printerName, new PrinterWorkload 
            { 
                PrinterName = printerName 
            });
        }

        /// <summary>
        /// Get or create printer performance metrics
        /// </summary>
        private PrinterPerformanceMetrics GetPrinterMetrics(string printerName)
        {
            // For an unseen name this triggers the ForPrinter capability query.
            return printerMetrics.GetOrAdd(printerName, PrinterPerformanceMetrics.ForPrinter);
        }

        /// <summary>
        /// Get current load balancing statistics
        /// </summary>
        public LoadBalancerStatistics GetStatistics()
        {
            // ActivePrinters counts printers with at least one active job. AverageUtilization is 0
            // when nothing is tracked, because Average throws InvalidOperationException on an
            // empty sequence.
            return new LoadBalancerStatistics
            {
                TotalPrinters = printerWorkloads.Count,
                ActivePrinters = printerWorkloads.Count(p => p.Value.ActiveJobs > 0),
                TotalActiveJobs = printerWorkloads.Values.Sum(w => w.ActiveJobs),
                TotalQueuedPages = printerWorkloads.Values.Sum(w => w.QueuedPages),
                AverageUtilization = printerWorkloads.IsEmpty ? 0.0 : printerWorkloads.Values.Average(w => w.GetUtilizationRate()),
                Strategy = this.strategy
            };
        }

        /// <summary>
        /// Get detailed workload information
        /// </summary>
        public List<PrinterWorkloadSnapshot> GetWorkloadSnapshots()
        {
            // Copies each tracked printer's counters into a public snapshot, busiest first by
            // utilization, so callers never hold the private tracking objects.
            return printerWorkloads.Values
                .Select(w => new PrinterWorkloadSnapshot
                {
                    PrinterName = w.PrinterName,
                    ActiveJobs = w.ActiveJobs,
                    QueuedJobs = w.QueuedJobs,
                    QueuedPages = w.QueuedPages,
                    EstimatedWorkloadMinutes = w.EstimatedWorkloadMinutes,
                    UtilizationRate = w.GetUtilizationRate(),
                    TotalJobsProcessed = w.TotalJobsProcessed
                })
                .OrderByDescending(w => w.UtilizationRate)
                .ToList();
        }

        /// <summary>
        /// Stops the rebalance timer, and the flag makes repeated calls harmless. Selection and
        /// completion recording still work afterwards; only the periodic check stops.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                this.rebalanceTimer?.Dispose();
                disposed = true;
            }
        }

        /// <summary>
        /// Printer workload tracking
        /// </summary>
        private class PrinterWorkload
        {
            /// <summary>
            /// Raised by UpdateWorkload and lowered by RecordJobCompletion, which never lets it go
            /// below 0.
            /// </summary>
            public int ActiveJobs { get; set; }
            public int QueuedJobs { get; set; }
            public int QueuedPages { get; set; }
            public double EstimatedWorkloadMinutes { get; set; }
            public int TotalJobsProcessed { get; set; }
            /// <summary>
            /// Holds DateTime.MinValue until the first charged job.
            /// </summary>
            public DateTime LastJobAssignedAt { get; set; }
            public string PrinterName { get; set; } = string.Empty;

            public double GetUtilizationRate()
            {
                // Estimate utilization based on active jobs and estimated workload
                var maxConcurrentJobs = 10; // Assume max 10 concurrent jobs per printer
                // Active jobs plus half the queued jobs, divided by an assumed ten concurrent jobs
                // and capped at 1. Example: 3 active and 2 queued give (3 + 1) / 10 = 0.4, and 12
                // active give 1.0.
                return Math.Min((ActiveJobs + (QueuedJobs * 0.5)) / maxConcurrentJobs, 1.0);
            }
        }

        /// <summary>
        /// Printer performance metrics
        /// </summary>
        private class PrinterPerformanceMetrics
        {
            public int SuccessfulJobs { get; set; }
            public int FailedJobs { get; set; }
            /// <summary>
            /// Milliseconds, averaged over the last 20 completions; 0 until the first completion.
            /// </summary>
            public double AverageResponseTime { get; set; }
            /// <summary>
            /// Averaged over the last 20 completions with a nonzero duration; 0 until then.
            /// </summary>
            public double AveragePagesPerMinute { get; set; }
            public bool SupportsColor { get; set; }
            public bool SupportsDuplex { get; set; }
            public string PrinterName { get; set; } = string.Empty;

            /// <summary>
            /// Colour and duplex come from the installed printer; a printer that cannot be queried
            /// supports neither.
            /// </summary>
            public static PrinterPerformanceMetrics ForPrinter(string printerName)
            {
                var metrics = new PrinterPerformanceMetrics { PrinterName = printerName };
                // PrinterSettings reads capabilities for the named installed printer. On any
                // exception both flags stay false, and the metrics are still returned and stored
                // under that name.
                try
                {
                    var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
                    metrics.SupportsColor = settings.SupportsColor;
                    metrics.SupportsDuplex = settings.CanDuplex;
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Failed to get capabilities for printer: {Printer}", printerName);
                }
                return metrics;
            }

            /// <summary>
            /// Rolling windows of at most 20 samples each, updated under lockObj so that concurrent
            /// completions cannot interleave list changes.
            /// </summary>
            private readonly List<double> recentResponseTimes = new List<double>();
            private readonly List<double> recentPagesPerMinute = new List<double>();
            private readonly object lockObj = new object();

            /// <summary>
            /// With no history a printer counts as fully successful, a rate of 1.0. Example: 3
            /// successes and 1 failure give 0.75 and an error rate of 0.25.
            /// </summary>
            public double SuccessRate => SuccessfulJobs + FailedJobs > 0 ? (double)SuccessfulJobs / (SuccessfulJobs + FailedJobs) : 1.0;
            public double ErrorRate => 1.0 - SuccessRate;

            public void UpdateResponseTime(double responseTimeMs)
            {
                lock (lockObj)
                {
                    recentResponseTimes.Add(responseTimeMs);
                    // The oldest sample is dropped when the 21st arrives, so the average covers at
                    // most the last 20 responses.
                    if (recentResponseTimes.Count > 20)
                    {
                        recentResponseTimes.RemoveAt(0);
                    }
                    AverageResponseTime = recentResponseTimes.Average();
                }
            }

            public void UpdatePagesPerMinute(int pages, TimeSpan duration)
            {
                // Zero-length durations are skipped, because dividing by zero minutes would put an
                // infinite rate into the average.
                if (duration.TotalMinutes > 0)
                {
                    lock (lockObj)
                    {
                        // Example: 30 pages in 2 minutes record 15 pages per minute.
                        var ppm = pages / duration.TotalMinutes;
                        recentPagesPerMinute.Add(ppm);
                        if (recentPagesPerMinute.Count > 20)
                        {
                            recentPagesPerMinute.RemoveAt(0);
                        }
                        AveragePagesPerMinute = recentPagesPerMinute.Average();
                    }
                }
            }
        }
    }
}
