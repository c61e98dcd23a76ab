/*
 * Plain data carriers for the printer load balancer: a job description used to score printers, the
 * payloads of its routing and rebalancing events, and aggregate and per-printer views of its
 * workload tracking. None of these types holds logic. PrinterLoadBalancer fills them in when it
 * selects a printer, runs its periodic rebalance check or builds statistics.
 */
using System;
using System.Collections.Generic;

namespace AnhangExporter.PrintService.LoadBalancing;

/// <summary>
/// Print job characteristics for intelligent routing
/// </summary>
public class PrintJobCharacteristics
{
    public int EstimatedPages { get; set; }
    /// <summary>
    /// Treated as minutes: the balancer adds it to the chosen printer's estimated workload and
    /// weighs it five points per unit in the least-workload score.
    /// </summary>
    public double EstimatedProcessingTime { get; set; }
    public bool RequiresColor { get; set; }
    public bool RequiresDuplex { get; set; }
    /// <summary>
    /// When set, the least-workload score accumulated so far is halved.
    /// </summary>
    public bool IsUrgent { get; set; }
    public string? PaperSize { get; set; }
}

/// <summary>
/// Load balancing event arguments
/// </summary>
public class LoadBalancingEventArgs : EventArgs
{
    public string SelectedPrinter { get; set; } = string.Empty;
    public LoadBalancingStrategy Strategy { get; set; }
    public PrintJobCharacteristics? JobCharacteristics { get; set; }
}

/// <summary>
/// Rebalancing event arguments
/// </summary>
public class RebalancingEventArgs : EventArgs
{
    public List<string> OverloadedPrinters { get; set; } = new();
    public List<string> UnderutilizedPrinters { get; set; } = new();
}

/// <summary>
/// Load balancer statistics
/// </summary>
public class LoadBalancerStatistics
{
    public int TotalPrinters { get; set; }
    public int ActivePrinters { get; set; }
    public int TotalActiveJobs { get; set; }
    public int TotalQueuedPages { get; set; }
    /// <summary>
    /// Mean of per-printer utilization rates, each between 0 and 1; it is 0 when no printer is
    /// tracked.
    /// </summary>
    public double AverageUtilization { get; set; }
    public LoadBalancingStrategy Strategy { get; set; }
}

/// <summary>
/// Printer workload snapshot
/// </summary>
public class PrinterWorkloadSnapshot
{
    public string PrinterName { get; set; } = string.Empty;
    public int ActiveJobs { get; set; }
    public int QueuedJobs { get; set; }
    public int QueuedPages { get; set; }
    public double EstimatedWorkloadMinutes { get; set; }
    public double UtilizationRate { get; set; }
    public int TotalJobsProcessed { get; set; }
}
