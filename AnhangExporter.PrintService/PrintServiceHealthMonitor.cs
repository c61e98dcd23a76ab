/*
 * Rates print health by counting installed printers and scanning PDFs one folder below basePath:
 * Unhealthy with no printers, Degraded with any other issue, Healthy otherwise. CanPrintAsync
 * reduces this to a yes or no, and cleanup deletes old PDFs from the same folders.
 */
using System.Drawing.Printing;
using Serilog;

namespace AnhangExporter.PrintService;

public class HealthCheckResult
{
    public HealthStatus Status { get; set; }
    public string[] Issues { get; set; } = [];
}

/// <summary>
/// Health of the print service: the print folder below basePath, the spooler (reachable when it
/// lists printers) and PDFs that wait too long. Unhealthy means nothing can be printed.
/// </summary>
public class PrintServiceHealthMonitor(string basePath)
{
    public Task<HealthCheckResult> CheckHealthAsync() => Task.Run(() =>
    {
        var issues = new List<string>();
        int printers;
        try
        {
            // An exception while listing printers counts as zero printers, so an unreachable
            // spooler and no installed printer look the same.
            printers = PrinterSettings.InstalledPrinters.Count;
        }
        catch (Exception)
        {
            printers = 0;
        }
        if (printers == 0)
            issues.Add("Print Spooler not reachable or no printer installed");

        if (!Directory.Exists(basePath))
            issues.Add($"Print folder missing: {basePath}");
        else
        {
            // Only PDFs in direct subfolders count, not files in basePath itself or deeper. Age
            // uses creation time, so a file created 11 minutes ago counts and one created 9
            // minutes ago does not.
            var waiting = Directory.GetDirectories(basePath).SelectMany(d => Directory.GetFiles(d, "*.pdf"))
                .Count(f => File.GetCreationTime(f) < DateTime.Now.AddMinutes(-10));
            if (waiting > 0)
                issues.Add($"{waiting} PDF(s) waiting longer than 10 minutes");
        }

        // A missing print folder alone gives Degraded, not Unhealthy.
        var status = printers == 0 ? HealthStatus.Unhealthy : issues.Count > 0 ? HealthStatus.Degraded : HealthStatus.Healthy;
        return new HealthCheckResult { Status = status, Issues = issues.ToArray() };
    });

    public async Task<bool> CanPrintAsync() => (await CheckHealthAsync()).Status != HealthStatus.Unhealthy;

    public async Task<bool> TryRestartPrintSpoolerAsync()
    {
        using var spooler = new PrintSpoolerManager();
        return await spooler.RestartSpoolerServiceAsync();
    }

    /// <summary>Deletes PDFs in the printer folders that are older than maxAge.</summary>
    public void CleanupOrphanedFiles(TimeSpan maxAge)
    {
        if (!Directory.Exists(basePath))
            return;

        foreach (var file in Directory.GetDirectories(basePath).SelectMany(d => Directory.GetFiles(d, "*.pdf")))
        {
            // Files created within maxAge are kept. A file that cannot be deleted is logged, and
            // the loop moves on to the next one.
            if (File.GetCreationTime(file) >= DateTime.Now - maxAge)
                continue;
            try
            {
                File.Delete(file);
                Log.Information("Orphaned print file deleted: {File}", file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete orphaned print file: {File}", file);
            }
        }
    }
}
