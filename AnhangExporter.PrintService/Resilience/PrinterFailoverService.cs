/*
 * Keeps a live health record for each locally installed printer and uses it to pick a printer for
 * a job, falling back to scored alternatives when the preferred one is down. A timer refreshes
 * every tracked printer in parallel, one pass at a time. Callers can also refresh a printer
 * themselves or report print outcomes through RecordPrintSuccess and RecordPrintFailure. These
 * calls mutate the same shared PrinterHealth objects in place. Any change in availability that a
 * refresh observes is raised through PrinterStatusChanged. Alternatives are ranked from failures,
 * response time, time since the last failure, required capabilities and, for network-style names,
 * ping latency.
 */
#nullable disable
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using Serilog;
using Timer = System.Threading.Timer;

namespace AnhangExporter.PrintService.Resilience;

/// <summary>
/// Printer failover with health monitoring and scored selection
/// </summary>
public class PrinterFailoverService : IDisposable
{
    /// <summary>
    /// Keyed by printer name; seeded from the installed printers and extended by GetOrAdd whenever
    /// an unknown name is refreshed, so later health passes include it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrinterHealth> printerHealthStatus;
    /// <summary>
    /// Maps a group name to the list exactly as passed to RegisterPrinterGroup, so later changes
    /// the caller makes to that list are seen here.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> printerGroups;
    private readonly Timer healthCheckTimer;
    /// <summary>
    /// Capacity one, so timer ticks that overlap wait their turn instead of running two health
    /// passes at once.
    /// </summary>
    private readonly SemaphoreSlim healthCheckSemaphore;
    private bool disposed;
    
    /// <summary>
    /// Raised synchronously from RefreshPrinterHealthAsync, on whatever thread runs the refresh,
    /// including timer threads, and only when availability flips.
    /// </summary>
    public event EventHandler<PrinterStatusChangedEventArgs> PrinterStatusChanged;
    
    public PrinterFailoverService()
    {
        printerHealthStatus = new ConcurrentDictionary<string, PrinterHealth>();
        printerGroups = new ConcurrentDictionary<string, List<string>>();
        healthCheckSemaphore = new SemaphoreSlim(1, 1);
        
        // Seeding has to happen before the timer is created, so that the first pass, due after 30
        // seconds, has printers to check.
        InitializePrinterHealth();
        
        // Start background health monitoring every 60 seconds
        healthCheckTimer = new Timer(async _ => await CheckAllPrintersHealthAsync(), 
            null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
            
        Log.Information("PrinterFailoverService initialized with health check timer (30s initial, 1min interval)");
    }
    
    /// <summary>
    /// Marks every installed printer as available with no failures, so all are candidates before
    /// any real check has run; if enumeration throws, the dictionary stays empty apart from entries
    /// added by later refreshes.
    /// </summary>
    private void InitializePrinterHealth()
    {
        try
        {
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                printerHealthStatus[printerName] = new PrinterHealth
                {
                    PrinterName = printerName,
                    IsAvailable = true,
                    LastChecked = DateTime.UtcNow,
                    ResponseTimeMs = 0,
                    ConsecutiveFailures = 0
                };
            }
            
            Log.Information("Initialized health tracking for {Count} printers", printerHealthStatus.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to initialize printer health tracking");
        }
    }
    
    /// <summary>
    /// Get available printer with intelligent failover and scoring
    /// </summary>
    public async Task<string> GetAvailablePrinterAsync(string preferredPrinter, PrintJobRequirements requirements = null)
    {
        // The preferred printer is checked again right away, so the decision rests on a fresh
        // probe rather than on cached state; a failed probe also raises its consecutive-failure
        // count.
        Log.Debug("Getting available printer (preferred: {Printer})", preferredPrinter);
        
        // First check if preferred printer is still good
        await RefreshPrinterHealthAsync(preferredPrinter);
        
        if (IsPrinterAvailable(preferredPrinter))
        {
            Log.Debug("Preferred printer {Printer} is available", preferredPrinter);
            return preferredPrinter;
        }
        
        Log.Warning("Preferred printer {Printer} is not available, finding alternative", preferredPrinter);
        
        // Find best alternative with scoring
        var alternatives = await FindAlternativePrintersAsync(preferredPrinter, requirements);
        
        if (alternatives.Any())
        {
            string selectedPrinter = alternatives.First();
            Log.Information("Selected alternative printer: {Printer} ({Count} alternatives found)", 
                selectedPrinter, alternatives.Count);
            return selectedPrinter;
        }
        
        Log.Error("No available printers found for failover from {Printer}", preferredPrinter);
        // An empty string means no printer was found, so callers must test for it rather than for
        // null.
        return string.Empty;
    }
    
    /// <summary>
    /// Find all alternative printers with scoring and filtering
    /// </summary>
    public async Task<List<string>> FindAlternativePrintersAsync(string failedPrinter, PrintJobRequirements requirements = null)
    {
        // Candidates are gathered first from the failed printer's group, then from every tracked
        // printer. Printers without a health entry, or judged unavailable, are skipped. Without
        // requirements every candidate scores 100.
        Log.Debug("Finding alternative printers for: {Printer}", failedPrinter);
        
        var alternatives = new List<PrinterCandidate>();
        
        // Check printer groups first
        string group = GetPrinterGroup(failedPrinter);
        // GetPrinterGroup returns "default" for ungrouped printers, so a group registered under
        // that name acts as the fallback group.
        if (printerGroups.TryGetValue(group, out var groupPrinters))
        {
            Log.Debug("Checking {Count} printers in group '{Group}'", groupPrinters.Count, group);
            
            // Group members with no health entry fail IsPrinterAvailable and are dropped here.
            foreach (string printer in groupPrinters.Where(p => p != failedPrinter))
            {
                if (IsPrinterAvailable(printer))
                {
                    double score = requirements != null 
                        ? await CalculatePrinterScoreAsync(printer, requirements)
                        : 100;
                        
                    alternatives.Add(new PrinterCandidate
                    {
                        Name = printer,
                        Score = score
                    });
                    
                    Log.Debug("Group printer {Printer} added with score: {Score:F2}", printer, score);
                }
            }
        }
        
        // Check all other printers
        Log.Debug("Checking {Count} other printers", printerHealthStatus.Keys.Count);
        
        foreach (string printer in printerHealthStatus.Keys.Where(p => p != failedPrinter))
        {
            // The Any check keeps group printers from being added a second time; scores are
            // awaited one after another, so each network probe adds its latency to the whole call.
            if (IsPrinterAvailable(printer) && !alternatives.Any(a => a.Name == printer))
            {
                double score = requirements != null
                    ? await CalculatePrinterScoreAsync(printer, requirements)
                    : 100;
                    
                alternatives.Add(new PrinterCandidate
                {
                    Name = printer,
                    Score = score
                });
                
                Log.Debug("Alternative printer {Printer} added with score: {Score:F2}", printer, score);
            }
        }
        
        // Sort by score and return printer names
        var sortedPrinters = alternatives
            .OrderByDescending(a => a.Score)
            .Select(a => a.Name)
            .ToList();
            
        // OrderByDescending is a stable sort, so with equal scores, for example all 100 when there
        // are no requirements, group printers stay ahead of the rest.
        Log.Information("Found {Count} alternative printers for {FailedPrinter}", sortedPrinters.Count, failedPrinter);
        
        return sortedPrinters;
    }
    
    /// <summary>
    /// Calculate printer score based on health and capabilities
    /// </summary>
    private async Task<double> CalculatePrinterScoreAsync(string printerName, PrintJobRequirements requirements)
    {
        // Starts at 100 and clamps at 0. Example: one consecutive failure, a 450 ms last check and
        // no recorded failure gives 100 − 20 − 4.5 + 10 = 85.5. A missing color capability then
        // makes it 35.5. Only reached after IsPrinterAvailable, so failures here are at most 2.
        Log.Debug("Calculating score for printer: {Printer}", printerName);
        
        double score = 100;
        
        // Get health status
        if (!printerHealthStatus.TryGetValue(printerName, out var health))
        {
            Log.Debug("No health status found for printer: {Printer}", printerName);
            // Zero puts an untracked printer at the bottom of the ranking without removing it.
            return 0;
        }
        
        // Deduct points for consecutive failures
        score -= health.ConsecutiveFailures * 20;
        Log.Debug("Score after consecutive failures ({Count}): {Score:F2}", health.ConsecutiveFailures, score);
        
        // Deduct points for slow response
        score -= Math.Min(health.ResponseTimeMs / 100.0, 20);
        Log.Debug("Score after response time ({Time}ms): {Score:F2}", health.ResponseTimeMs, score);
        
        // Bonus for time since last failure
        double uptimeHours = (DateTime.UtcNow - health.LastFailure).TotalHours;
        // LastFailure stays DateTime.MinValue until a first failure, so a printer that has never
        // failed gets the full 10-hour bonus.
        score += Math.Min(uptimeHours, 10);
        Log.Debug("Score after uptime bonus ({Uptime:F2}h): {Score:F2}", uptimeHours, score);
        
        // Check printer capabilities against requirements
        if (requirements != null)
        {
            Log.Debug("Checking printer capabilities against requirements");
            // If capabilities can't be read, the fallback reports no color, no duplex, 0 DPI and
            // no paper sizes, so every stated requirement is penalized.
            var capabilities = await GetPrinterCapabilitiesAsync(printerName);
            
            // Color check
            if (requirements.RequiresColor && !capabilities.SupportsColor)
            {
                score -= 50;
                Log.Debug("Printer does not support required color, score: {Score:F2}", score);
            }
            
            // Duplex check
            if (requirements.RequiresDuplex && !capabilities.SupportsDuplex)
            {
                score -= 30;
                Log.Debug("Printer does not support required duplex, score: {Score:F2}", score);
            }
            
            // Resolution check
            if (requirements.MinResolutionDpi > capabilities.MaxResolutionDpi)
            {
                score -= 40;
                Log.Debug("Printer resolution ({Actual}) below required ({Required}), score: {Score:F2}", 
                    capabilities.MaxResolutionDpi, requirements.MinResolutionDpi, score);
            }
            
            // Paper size check
            if (!string.IsNullOrEmpty(requirements.RequiredPaperSize) && 
                !capabilities.SupportedPaperSizes.Contains(requirements.RequiredPaperSize))
            {
                score -= 25;
                Log.Debug("Printer does not support required paper size ({Size}), score: {Score:F2}", 
                    requirements.RequiredPaperSize, score);
            }
        }
        
        // Network printer specific checks
        if (IsNetworkPrinter(printerName))
        {
            Log.Debug("Printer is network printer, checking response time");
            
            // Check network latency
            long networkPingMs = await GetNetworkPrinterResponseTimeAsync(printerName);
            // A result of 0, meaning no host could be extracted, lands in the unreachable branch
            // as well as −1 does. Example: a 35 ms ping costs 3.5 points, and 150 ms or more costs
            // the 15-point cap.
            if (networkPingMs > 0)
            {
                // Penalize slow network response
                score -= Math.Min(networkPingMs / 10.0, 15);
                Log.Debug("Network ping time {Time}ms, score: {Score:F2}", networkPingMs, score);
            }
            else
            {
                score -= 50; // Penalize unreachable network printers
                Log.Debug("Network printer not reachable, score: {Score:F2}", score);
            }
        }
        
        // Deductions can reach well below zero (color, duplex, resolution, paper and unreachable
        // total 195), so the floor keeps scores non-negative.
        double finalScore = Math.Max(score, 0);
        Log.Information("Final score for printer {Printer}: {Score:F2}", printerName, finalScore);
        
        return finalScore;
    }
    
    /// <summary>
    /// Check if printer is currently available
    /// </summary>
    public bool IsPrinterAvailable(string printerName)
    {
        // Answers from cached state only and never waits on a probe.
        if (!printerHealthStatus.TryGetValue(printerName, out var health))
        {
            return false;
        }
        
        if (!health.IsAvailable)
        {
            return false;
        }
        
        // If too many consecutive failures, mark as unavailable
        if (health.ConsecutiveFailures >= 3)
        {
            // Three failures exclude a printer even while IsAvailable is still true, for example
            // after failures recorded only through RefreshPrinterHealthAsync.
            return false;
        }
        
        // If no recent health check, refresh in the background and assume available for now
        if ((DateTime.UtcNow - health.LastChecked).TotalMinutes > 5)
        {
            // Fire-and-forget: the current call still returns true, and the refreshed state only
            // affects later calls.
            _ = Task.Run(() => RefreshPrinterHealthAsync(printerName));
        }
        
        return true;
    }
    
    /// <summary>
    /// Refresh health status for a specific printer
    /// </summary>
    public async Task<bool> RefreshPrinterHealthAsync(string printerName)
    {
        try
        {
            // A newly added entry starts with IsAvailable false, so a first successful check of an
            // unknown printer raises a "now available" event.
            var health = printerHealthStatus.GetOrAdd(printerName, new PrinterHealth { PrinterName = printerName });
            
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            bool isAvailable = await CheckPrinterAvailabilityAsync(printerName);
            stopwatch.Stop();
            
            // Covers the whole availability check, including any network ping, and feeds the
            // response-time deduction in scoring.
            health.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            health.LastChecked = DateTime.UtcNow;
            
            if (isAvailable)
            {
                // Events fire only on a transition; repeated successes or failures update counters
                // silently.
                if (!health.IsAvailable)
                {
                    Log.Information("Printer {Printer} is now available", printerName);
                    PrinterStatusChanged?.Invoke(this, new PrinterStatusChangedEventArgs
                    {
                        PrinterName = printerName,
                        IsAvailable = true
                    });
                }
                
                health.IsAvailable = true;
                health.ConsecutiveFailures = 0;
            }
            else
            {
                if (health.IsAvailable)
                {
                    Log.Warning("Printer {Printer} is no longer available", printerName);
                    PrinterStatusChanged?.Invoke(this, new PrinterStatusChangedEventArgs
                    {
                        PrinterName = printerName,
                        IsAvailable = false
                    });
                }
                
                health.IsAvailable = false;
                // Every failed refresh adds to the same counter as RecordPrintFailure, so three
                // failed background passes in a row also exclude the printer.
                health.ConsecutiveFailures++;
                health.LastFailure = DateTime.UtcNow;
            }
            
            return isAvailable;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error checking printer health: {Printer}", printerName);
            return false;
        }
    }
    
    /// <summary>
    /// Comprehensive printer availability check
    /// </summary>
    private async Task<bool> CheckPrinterAvailabilityAsync(string printerName)
    {
        // A printer counts as available when PrinterSettings accepts its name and, for
        // network-style names, a ping succeeds; any exception means unavailable.
        return await Task.Run(() =>
        {
            try
            {
                // Check if printer exists in system
                var settings = new PrinterSettings { PrinterName = printerName };
                if (!settings.IsValid)
                {
                    return false;
                }
                
                // Additional checks for network printers
                if (IsNetworkPrinter(printerName))
                {
                    // Waits on the ping with .Result inside the Task.Run worker, holding that pool
                    // thread for up to the 2-second timeout.
                    return CheckNetworkPrinterAsync(printerName).Result;
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Printer availability check failed: {Printer}", printerName);
                return false;
            }
        });
    }
    
    /// <summary>
    /// Check if printer is a network printer
    /// </summary>
    private bool IsNetworkPrinter(string printerName)
    {
        // Simple heuristics for network printers
        return printerName.Contains("\\\\") || // UNC path
               printerName.Contains("://") ||  // URL scheme
               printerName.Contains("IP_");    // IP address prefix
    }
    
    /// <summary>
    /// Check network printer connectivity
    /// </summary>
    private async Task<bool> CheckNetworkPrinterAsync(string printerName)
    {
        try
        {
            // Extract IP/hostname from printer name
            string host = ExtractHostFromPrinterName(printerName);
            if (string.IsNullOrEmpty(host))
            {
                // Names the host extraction can't parse are not held against the printer.
                return true; // Assume available if can't determine host
            }
            
            using var ping = new Ping();
            // Timeout in milliseconds; a reply other than Success, such as TimedOut, counts as
            // unreachable.
            var reply = await ping.SendPingAsync(host, 2000);
            
            return reply.Status == IPStatus.Success;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Network printer check failed: {Printer}", printerName);
            return false;
        }
    }
    
    /// <summary>
    /// Get network printer response time
    /// </summary>
    private async Task<long> GetNetworkPrinterResponseTimeAsync(string printerName)
    {
        try
        {
            string host = ExtractHostFromPrinterName(printerName);
            if (string.IsNullOrEmpty(host))
            {
                // 0 means no host could be determined and −1 means the ping failed; the scorer
                // handles both the same way.
                return 0;
            }
            
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, 2000);
            
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
        }
        catch
        {
            return -1;
        }
    }
    
    /// <summary>
    /// Extract host/IP from printer name
    /// </summary>
    private string ExtractHostFromPrinterName(string printerName)
    {
        // Handle UNC paths: \\server\printer
        if (printerName.StartsWith("\\\\"))
        {
            // For "\\server\printer" the text after the leading two backslashes is split on
            // backslashes, and "server" is taken as the host.
            var parts = printerName.Substring(2).Split('\\');
            if (parts.Length == 0)
            {
                return string.Empty;
            }
            return parts[0];
        }
        
        // Handle URL schemes
        if (printerName.Contains("://"))
        {
            try
            {
                // Uri throws on malformed text, which is caught and treated as no host.
                var uri = new Uri(printerName);
                return uri.Host;
            }
            catch
            {
                return string.Empty;
            }
        }
        
        // Handle IP_xxx_xxx_xxx_xxx format
        if (printerName.StartsWith("IP_"))
        {
            // Replace underscores with dots to get the IP address
            string ip = printerName.Substring(3).Replace('_', '.');
            // Drop anything after the first space
            return ip.Split(' ')[0];
        }
        
        // Names matching none of the three forms yield an empty string, which callers treat as
        // "host unknown".
        return string.Empty;
    }
    
    /// <summary>
    /// Get printer capabilities
    /// </summary>
    private async Task<PrinterCapabilities> GetPrinterCapabilitiesAsync(string printerName)
    {
        return await Task.Run(() =>
        {
            try
            {
                var settings = new PrinterSettings { PrinterName = printerName };
                
                // MaxResolutionDpi comes from the horizontal resolution of the default page
                // settings, or 300 when none is set.
                return new PrinterCapabilities
                {
                    SupportsColor = settings.SupportsColor,
                    SupportsDuplex = settings.CanDuplex,
                    MaxResolutionDpi = settings.DefaultPageSettings.PrinterResolution?.X ?? 300,
                    SupportedPaperSizes = settings.PaperSizes.Cast<PaperSize>().Select(ps => ps.PaperName).ToList()
                };
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get capabilities for printer: {Printer}", printerName);
                return new PrinterCapabilities();
            }
        });
    }
    
    /// <summary>
    /// Register printer groups for failover
    /// </summary>
    public void RegisterPrinterGroup(string groupName, List<string> printers)
    {
        // A repeated group name replaces the earlier list; a printer may end up in several groups.
        printerGroups[groupName] = printers;
        Log.Information("Registered printer group '{Group}' with {Count} printers", groupName, printers.Count);
    }
    
    /// <summary>
    /// Get printer group (default implementation)
    /// </summary>
    private string GetPrinterGroup(string printerName)
    {
        // Find the registered group that contains the printer
        foreach (var group in printerGroups)
        {
            // With overlapping groups, the first match in the dictionary's enumeration order wins,
            // and that order isn't defined.
            if (group.Value.Contains(printerName))
            {
                return group.Key;
            }
        }
        
        // Used as a lookup key, so it matters only if a group is registered under this name.
        return "default";
    }
    
    /// <summary>
    /// Background health check for all printers
    /// </summary>
    private async Task CheckAllPrintersHealthAsync()
    {
        // Waits without a timeout, so a tick that arrives during a pass runs right after it
        // finishes.
        await healthCheckSemaphore.WaitAsync();
        try
        {
            // All refreshes run at once; each catches its own errors and returns false, so WhenAll
            // does not fault on a single printer.
            var tasks = printerHealthStatus.Keys.Select(printer => RefreshPrinterHealthAsync(printer));
            
            await Task.WhenAll(tasks.ToArray());
            
            // Log statistics
            int availablePrinters = printerHealthStatus.Count(p => p.Value.IsAvailable);
            Log.Debug("Printer health check complete: {Available}/{Total} printers available", 
                availablePrinters, printerHealthStatus.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error during printer health check");
        }
        finally
        {
            healthCheckSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Get all printer health information
    /// </summary>
    public List<PrinterHealthSnapshot> GetAllPrinterHealth()
    {
        // Copies each record into a snapshot, so callers can't alter the live entries; counts and
        // the failure reason are left out.
        return printerHealthStatus.Values
            .Select(h => new PrinterHealthSnapshot
            {
                PrinterName = h.PrinterName,
                IsAvailable = h.IsAvailable,
                LastChecked = h.LastChecked,
                ResponseTimeMs = h.ResponseTimeMs,
                ConsecutiveFailures = h.ConsecutiveFailures,
                LastFailure = h.LastFailure
            })
            .OrderBy(h => h.PrinterName)
            .ToList();
    }
    
    /// <summary>
    /// Record successful print operation for a printer
    /// </summary>
    public void RecordPrintSuccess(string printerName)
    {
        // Unknown printer names are ignored without logging.
        if (printerHealthStatus.TryGetValue(printerName, out var health))
        {
            bool wasRecovering = health.ConsecutiveFailures > 0;
            
            // Reset consecutive failures
            health.ConsecutiveFailures = 0;
            // IsAvailable is left as it is, so a printer that RecordPrintFailure switched off
            // stays excluded until a refresh succeeds, and that refresh raises the "now available"
            // event.
            health.SuccessfulPrints++;
            health.LastSuccess = DateTime.UtcNow;
            
            if (wasRecovering)
            {
                Log.Information("Printer {Printer} print success (total: {Total}, recovered from failures)", 
                    printerName, health.SuccessfulPrints);
            }
            else
            {
                Log.Debug("Printer {Printer} print success recorded (total: {Total})", 
                    printerName, health.SuccessfulPrints);
            }
        }
    }

    /// <summary>
    /// Record failed print operation for a printer
    /// </summary>
    public void RecordPrintFailure(string printerName, string reason = null)
    {
        if (printerHealthStatus.TryGetValue(printerName, out var health))
        {
            // Unlike a failed refresh, this does not raise PrinterStatusChanged, even when it
            // switches the printer off below.
            health.ConsecutiveFailures++;
            health.FailedPrints++;
            health.LastFailure = DateTime.UtcNow;
            health.LastFailureReason = reason;
            
            Log.Warning("Printer {Printer} print failure recorded: Consecutive={Count}, Total={Total}, Reason={Reason}",
                printerName, health.ConsecutiveFailures, health.FailedPrints, reason ?? "Unknown");
            
            // Mark as unavailable if too many consecutive failures
            if (health.ConsecutiveFailures >= 3)
            {
                // Reached on the third consecutive failure and on every further one while the
                // count keeps rising.
                health.IsAvailable = false;
                Log.Warning("Printer {Printer} marked as unavailable after {Count} consecutive failures",
                    printerName, health.ConsecutiveFailures);
            }
        }
        else
        {
            Log.Warning("Attempted to record failure for unknown printer: {Printer}", printerName);
        }
    }

    public void Dispose()
    {
        // Once disposed, further calls do nothing; the timer is stopped before waiting on the
        // semaphore, so no new pass can start in between.
        if (!disposed)
        {
            Log.Information("Disposing PrinterFailoverService ({Count} printers tracked)", printerHealthStatus.Count);
            healthCheckTimer?.Dispose();
            // A health pass still running releases the semaphore when it ends; wait for that first.
            healthCheckSemaphore?.Wait();
            healthCheckSemaphore?.Dispose();
            // The semaphore taken above is never released, because it is disposed right away.
            disposed = true;
            Log.Debug("PrinterFailoverService disposed");
        }
    }
    
    // Private supporting classes
    
    private class PrinterHealth
    {
        public string PrinterName { get; set; } = string.Empty;
        public bool IsAvailable { get; set; }
        /// <summary>
        /// Compared with the current time in IsPrinterAvailable; an age over five minutes triggers
        /// a background refresh.
        /// </summary>
        public DateTime LastChecked { get; set; }
        public long ResponseTimeMs { get; set; }
        public int ConsecutiveFailures { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue until the first failure, which maxes out the uptime bonus in
        /// scoring.
        /// </summary>
        public DateTime LastFailure { get; set; }
        public DateTime LastSuccess { get; set; }
        public string LastFailureReason { get; set; }
        public int SuccessfulPrints { get; set; }
        public int FailedPrints { get; set; }
    }
    
    /// <summary>
    /// Pairs a printer name with its score only while candidates are being ranked.
    /// </summary>
    private class PrinterCandidate
    {
        public string Name { get; set; } = string.Empty;
        public double Score { get; set; }
    }
}

/// <summary>
/// Print job requirements for printer selection
/// </summary>
public class PrintJobRequirements
{
    public bool RequiresColor { get; set; }
    public bool RequiresDuplex { get; set; }
    /// <summary>
    /// Zero never exceeds any reported resolution, so it imposes no resolution penalty.
    /// </summary>
    public int MinResolutionDpi { get; set; }
    /// <summary>
    /// Null or empty skips the paper-size check; otherwise it must match a PaperName exactly as the
    /// driver reports it.
    /// </summary>
    public string RequiredPaperSize { get; set; }
    public int MaxPages { get; set; }
}

/// <summary>
/// Printer capabilities for evaluation
/// </summary>
public class PrinterCapabilities
{
    public bool SupportsColor { get; set; }
    public bool SupportsDuplex { get; set; }
    /// <summary>
    /// Left at 0 when capabilities can't be read, so any positive minimum resolution triggers the
    /// 40-point penalty.
    /// </summary>
    public int MaxResolutionDpi { get; set; }
    public List<string> SupportedPaperSizes { get; set; } = new();
}

/// <summary>
/// Event args for printer status changes
/// </summary>
public class PrinterStatusChangedEventArgs : EventArgs
{
    public string PrinterName { get; set; } = string.Empty;
    /// <summary>
    /// True for a recovery and false for a loss of availability.
    /// </summary>
    public bool IsAvailable { get; set; }
}

/// <summary>
/// Printer health snapshot
/// </summary>
public class PrinterHealthSnapshot
{
    /// <summary>
    /// A read-only copy filled by GetAllPrinterHealth and sorted by printer name.
    /// </summary>
    public string PrinterName { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public DateTime LastChecked { get; set; }
    public long ResponseTimeMs { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTime LastFailure { get; set; }
}
