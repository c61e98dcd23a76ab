/*
 * Runs the print service as a Windows tray application: it loads settings, builds a tray menu,
 * watches the print folder and hands each detected file to the unified print service with a
 * priority taken from the file name. A WinForms timer refreshes the status menu entry and the
 * tooltip from queue statistics every ten seconds. Menu items open dialogs for queue statistics,
 * health checks, settings and cleanup. Autostart is kept as a value under the current user's Run
 * registry key, plus a separate marker that records that first-run enabling already happened. Exit
 * stops the timer before it disposes the watcher and the service.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Serilog;
using AnhangExporter.PrintService.Resilience;
using AnhangExporter.PrintService.Persistence;

namespace AnhangExporter.PrintService;

[SupportedOSPlatform("windows")]
public class EnhancedTrayApplicationContext : ApplicationContext
{
    private NotifyIcon? trayIcon;
    private ImprovedMultiDirectoryWatcher? fileWatcher;
    private UnifiedPrintService? unifiedPrintService;
    private PrintServiceSettings? settings;
    private ContextMenuStrip? contextMenu;
    private ToolStripMenuItem? autostartMenuItem;
    private ToolStripMenuItem? statusMenuItem;
    private PrintServiceForm? settingsForm;
    private System.Windows.Forms.Timer? statusUpdateTimer;
    /// <summary>
    /// These counts are updated once per detection event in OnFileDetected and are only written to
    /// the log, never shown in the menu or tooltip.
    /// </summary>
    private int totalJobsProcessed = 0;
    private int failedJobs = 0;

    public EnhancedTrayApplicationContext()
    {
        // Settings load first because the services are built from them. The tray menu must exist
        // before InitializeServices, or its UpdateStatus call has no status item to write into.
        InitializeSettings();
        InitializeTrayIcon();
        InitializeServices();
        InitializeStatusMonitoring();
    }

    private void InitializeSettings()
    {
        settings = PrintServiceSettings.Load();
        Log.Information("Enhanced Print Service started with settings - Default printer: {Printer}", settings.PrinterName);
    }

    private void InitializeTrayIcon()
    {
        contextMenu = new ContextMenuStrip();

        // Status display
        statusMenuItem = new ToolStripMenuItem("Status: Initializing...") { Enabled = false };

        var openFolderItem = new ToolStripMenuItem("Open Print Folder");
        openFolderItem.Click += OnOpenFolder;

        var viewQueueItem = new ToolStripMenuItem("View Print Queue");
        viewQueueItem.Click += OnViewQueue;

        var healthCheckItem = new ToolStripMenuItem("Run Health Check");
        healthCheckItem.Click += OnHealthCheck;

        var settingsItem = new ToolStripMenuItem("Settings...");
        settingsItem.Click += OnSettings;

        autostartMenuItem = new ToolStripMenuItem("Autostart") { CheckOnClick = true };
        var isAutostarted = IsInAutostart();
        
        // Enable autostart on the first run only (no AutostartConfigured flag yet), so autostart
        // the user turned off stays off
        if (!isAutostarted && !IsAutostartConfigured())
        {
            SetAutostart(true);
            isAutostarted = true;
            SaveAutostartConfigured();
            Log.Information("Print Service automatically added to autostart");
        }
        
        // Checked is set before the CheckedChanged handler is attached, so this initial value does
        // not call SetAutostart a second time.
        autostartMenuItem.Checked = isAutostarted;
        autostartMenuItem.CheckedChanged += OnAutostartChanged;

        var cleanupItem = new ToolStripMenuItem("Clean Orphaned Files");
        cleanupItem.Click += OnCleanupOrphanedFiles;

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += OnExit;

        contextMenu.Items.Add(statusMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(openFolderItem);
        contextMenu.Items.Add(viewQueueItem);
        contextMenu.Items.Add(healthCheckItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(settingsItem);
        contextMenu.Items.Add(autostartMenuItem);
        contextMenu.Items.Add(cleanupItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exitItem);

        trayIcon = new NotifyIcon
        {
            Icon = GetApplicationIcon(),
            ContextMenuStrip = contextMenu,
            Text = "AnhangExporter Print Service (Enhanced)",
            Visible = true
        };

        // Double-clicking the tray icon shows the same statistics dialog as the View Print Queue
        // menu entry.
        trayIcon.DoubleClick += OnViewQueue;
    }

    /// <summary>
    /// Looks for Resources\printer_icon.ico beside the executable; a missing file or any load error
    /// falls back to the standard application icon.
    /// </summary>
    private Icon GetApplicationIcon()
    {
        try
        {
            var iconPath = Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath) ?? "", "Resources", "printer_icon.ico");
            if (File.Exists(iconPath)) return new Icon(iconPath);
        }
        catch { }
        return SystemIcons.Application;
    }

    private void InitializeServices()
    {
        // If a constructor or Start throws, the fields built so far stay as they are, the error is
        // shown once in a message box, and the tray keeps running with an error status.
        try
        {
            unifiedPrintService = new UnifiedPrintService(settings!);
            // The watcher's base path is a fixed literal, and the open-folder, health check and
            // cleanup actions use the same path.
            fileWatcher = new ImprovedMultiDirectoryWatcher("C:\\AnhangExporter-Print", settings!);
            fileWatcher.FileDetected += OnFileDetected;
            fileWatcher.Start();

            Log.Information("Enhanced services initialized - monitoring: {Path}", fileWatcher.BasePath);
            UpdateStatus("Ready");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Failed to initialize services");
            UpdateStatus("Error: Service initialization failed");
            MessageBox.Show($"Failed to initialize print service:\n{ex.Message}", 
                "AnhangExporter Print Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void InitializeStatusMonitoring()
    {
        // The timer ticks every 10 seconds on the UI thread, so OnStatusUpdate can change menu and
        // tray objects directly.
        statusUpdateTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        statusUpdateTimer.Tick += OnStatusUpdate;
        statusUpdateTimer.Start();
    }

    /// <summary>
    /// This is an async void event handler, so every exception is caught inside and none escapes to
    /// the watcher's event call.
    /// </summary>
    private async void OnFileDetected(object? sender, PrintFileEventArgs e)
    {
        try
        {
            Log.Debug("OnFileDetected event handler called for file: {File}, printer: {Printer}", e.FilePath, e.PrinterName);

            // Priority stays Normal when the file has already vanished, and the job is still
            // submitted.
            JobPriority priority = JobPriority.Normal;
            
            if (File.Exists(e.FilePath))
            {
                var fileInfo = new FileInfo(e.FilePath);
                // The name is lowercased so the keyword checks ignore case. "urgent" or "priority"
                // wins over "high" and "low", so "HIGH_urgent.pdf" is Urgent and "report_low.pdf"
                // is Low.
                var fileName = fileInfo.Name.ToLowerInvariant();
                Log.Debug("File exists, size: {Size} bytes, name: {Name}", fileInfo.Length, fileName);

                // Priority is derived from keywords in the file name
                if (fileName.Contains("urgent") || fileName.Contains("priority"))
                    priority = JobPriority.Urgent;
                else if (fileName.Contains("high"))
                    priority = JobPriority.High;
                else if (fileName.Contains("low"))
                    priority = JobPriority.Low;

                Log.Debug("Determined priority: {Priority}", priority);
            }
            else
            {
                Log.Warning("OnFileDetected: File no longer exists: {File}", e.FilePath);
            }

            Log.Information("File detected: {File} for printer: {Printer} with priority: {Priority}", 
                Path.GetFileName(e.FilePath), e.PrinterName, priority);

            // Submit to unified print service
            Log.Debug("Submitting job to UnifiedPrintService...");
            var jobId = await unifiedPrintService!.SubmitPrintJobAsync(e.FilePath, e.PrinterName, priority);
            Log.Debug("SubmitPrintJobAsync returned JobId: {JobId}", jobId ?? "(null)");

            // A null or empty job id counts as a failed submission. Only a successful submission
            // releases the file in the watcher through MarkFileProcessingComplete.
            if (!string.IsNullOrEmpty(jobId))
            {
                totalJobsProcessed++;
                Log.Information("Job {JobId} submitted successfully (total processed: {Total})", jobId, totalJobsProcessed);
                
                // Mark file as fully processed in the watcher
                fileWatcher!.MarkFileProcessingComplete(e.FilePath);
                Log.Debug("Marked file as processing complete in watcher");
            }
            else
            {
                failedJobs++;
                Log.Warning("Failed to submit print job for: {File} (total failed: {Failed})", e.FilePath, failedJobs);
            }
        }
        catch (Exception ex)
        {
            failedJobs++;
            Log.Error(ex, "Error processing file: {File} (total failed: {Failed})", e.FilePath, failedJobs);
        }
    }

    private void OnStatusUpdate(object? sender, EventArgs e)
    {
        try
        {
            // The same numbers feed the short menu status and the multi-line tooltip. Any
            // exception, including one from a service that was never created, is only logged at
            // debug level.
            var queueStats = unifiedPrintService!.GetQueueStatistics();
            var metrics = unifiedPrintService.GetMetrics();

            // Update tray text with current stats
            var statusText = $"Queue: {queueStats.PendingJobs} | Active: {queueStats.ActiveJobs} | " +
                           $"Success: {metrics["SuccessRate"]:F1}%";

            UpdateStatus(statusText);

            // Update tray icon tooltip with detailed stats
            var tooltip = $"AnhangExporter Print Service\n" +
                         $"Pending: {queueStats.PendingJobs}\n" +
                         $"Active: {queueStats.ActiveJobs}\n" +
                         $"Completed: {queueStats.CompletedJobs}\n" +
                         $"Failed: {queueStats.FailedJobs}\n" +
                         $"Success Rate: {metrics["SuccessRate"]:F1}%";

            // NotifyIcon rejects text longer than 127 characters, so a longer tooltip leaves the
            // previous one in place; identical text is not reassigned.
            if (trayIcon!.Text != tooltip && tooltip.Length <= 127)
                trayIcon.Text = tooltip;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error updating status");
        }
    }

    /// <summary>
    /// The null check covers calls made before InitializeTrayIcon has built the menu.
    /// </summary>
    private void UpdateStatus(string status)
    {
        if (statusMenuItem != null)
            statusMenuItem.Text = $"Status: {status}";
    }

    private void OnOpenFolder(object? sender, EventArgs e)
    {
        try
        {
            Process.Start("explorer.exe", "C:\\AnhangExporter-Print");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error opening print folder");
        }
    }

    private void OnViewQueue(object? sender, EventArgs e)
    {
        try
        {
            var queueStats = unifiedPrintService!.GetQueueStatistics();
            var metrics = unifiedPrintService.GetMetrics();
            
            // The metrics SuccessRate, AverageJobDuration, SystemUptime and ErrorsTotal are read
            // by name. Any failure, including a missing service, lands in the catch and shows an
            // error box.
            var message = $"Print Queue Statistics\n" +
                         $"═══════════════════════\n\n" +
                         $"Pending Jobs: {queueStats.PendingJobs}\n" +
                         $"Active Jobs: {queueStats.ActiveJobs}\n" +
                         $"Completed Jobs: {queueStats.CompletedJobs}\n" +
                         $"Failed Jobs: {queueStats.FailedJobs}\n" +
                         $"Retry Queue: {queueStats.PendingRetryJobs}\n\n" +
                         $"Success Rate: {metrics["SuccessRate"]:F1}%\n" +
                         $"Average Duration: {metrics["AverageJobDuration"]:F0}ms\n" +
                         $"System Uptime: {metrics["SystemUptime"]:F1} hours\n" +
                         $"Total Errors: {metrics["ErrorsTotal"]:F0}";
            
            MessageBox.Show(message, "Print Queue Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error viewing queue");
            MessageBox.Show("Error retrieving queue status", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async void OnHealthCheck(object? sender, EventArgs e)
    {
        try
        {
            UpdateStatus("Running health check...");
            
            // A new monitor is built on each click, for the same base folder the watcher uses.
            var healthMonitor = new PrintServiceHealthMonitor("C:\\AnhangExporter-Print");
            var healthResult = await healthMonitor.CheckHealthAsync();
            var printerHealth = unifiedPrintService!.GetPrinterHealth();
            
            // The message is built up in order: the overall status, then each issue as a bullet or
            // a no-issues line, then the printer section.
            var message = $"System Health: {healthResult.Status}\n";
            
            if (healthResult.Issues.Length > 0)
            {
                message += "\nIssues:\n";
                foreach (var issue in healthResult.Issues)
                    message += $"• {issue}\n";
            }
            else
            {
                message += "\nNo issues detected.\n";
            }
            
            message += $"\nPrinter Status ({printerHealth.Count} printers):\n";
            // At most five printers are listed. With 8 printers, five lines appear, followed by
            // "... and 3 more printers".
            foreach (var printer in printerHealth.Take(5))
            {
                var isAvailable = printer.IsAvailable ? "✓" : "✗";
                message += $"{isAvailable} {printer.PrinterName} (Response: {printer.ResponseTimeMs}ms)\n";
            }
            
            if (printerHealth.Count > 5)
                message += $"... and {printerHealth.Count - 5} more printers\n";
            
            // Only a Healthy status gets the information icon and the "Healthy" status text; every
            // other status gets a warning.
            MessageBox.Show(message, "Health Check Results", MessageBoxButtons.OK, 
                healthResult.Status == HealthStatus.Healthy ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                
            UpdateStatus(healthResult.Status == HealthStatus.Healthy ? "Healthy" : "Issues detected");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error running health check");
            MessageBox.Show("Error running health check", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            UpdateStatus("Health check failed");
        }
    }

    private void OnSettings(object? sender, EventArgs e)
    {
        // One settings form is reused. A new form, with its SettingsChanged subscription, is
        // created only when none exists or the previous one was closed and disposed.
        if (settingsForm == null || settingsForm.IsDisposed)
        {
            settingsForm = new PrintServiceForm(settings!);
            settingsForm.SettingsChanged += OnSettingsChanged;
        }

        settingsForm.Show();
        settingsForm.BringToFront();
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Settings are reloaded from storage rather than read from the form. A new print service
        // is assigned before the old one is disposed, so the field never holds a disposed service.
        settings = PrintServiceSettings.Load();

        // Recreate unified print service with new default printer
        var oldUnifiedService = unifiedPrintService;
        unifiedPrintService = new UnifiedPrintService(settings);
        oldUnifiedService?.Dispose();

        Log.Information("Settings updated - new default printer: {Printer}", settings.PrinterName);
    }

    private async void OnCleanupOrphanedFiles(object? sender, EventArgs e)
    {
        try
        {
            // Answering No leaves everything untouched.
            var result = MessageBox.Show(
                "This will delete PDF files older than 2 hours from the print folders.\n\nContinue?",
                "Clean Orphaned Files", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                UpdateStatus("Cleaning orphaned files...");
                
                // Cleanup runs on a thread-pool thread so the tray stays responsive. After the
                // await, execution returns to the UI thread for the status text and the message
                // box.
                await Task.Run(() =>
                {
                    var healthMonitor = new PrintServiceHealthMonitor("C:\\AnhangExporter-Print");
                    healthMonitor.CleanupOrphanedFiles(TimeSpan.FromHours(2));
                });
                
                UpdateStatus("Cleanup completed");
                MessageBox.Show("Orphaned files cleanup completed", "Cleanup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error cleaning orphaned files");
            MessageBox.Show("Error during cleanup", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            UpdateStatus("Cleanup failed");
        }
    }

    /// <summary>
    /// Fires on every change to Checked and writes or removes the Run value to match the menu.
    /// </summary>
    private void OnAutostartChanged(object? sender, EventArgs e) => SetAutostart(autostartMenuItem!.Checked);

    private bool IsInAutostart()
    {
        try
        {
            // The key is opened read-only and only the value's presence counts; any registry error
            // reads as not enabled.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            return key?.GetValue("AnhangExporterPrintService") != null;
        }
        catch { return false; }
    }

    private void SetAutostart(bool enable)
    {
        try
        {
            // The value holds the executable path. If the Run key cannot be opened, key is null
            // and nothing is written. DeleteValue with false does not throw when the value is
            // already absent.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (enable)
            {
                key?.SetValue("AnhangExporterPrintService", Application.ExecutablePath);
                Log.Information("Autostart enabled");
            }
            else
            {
                key?.DeleteValue("AnhangExporterPrintService", false);
                Log.Information("Autostart disabled");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error changing autostart setting");
            MessageBox.Show("Error changing autostart setting", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    /// <summary>
    /// Saves a registry marker to indicate that autostart was configured once.
    /// </summary>
    private bool IsAutostartConfigured()
    {
        // Only the presence of AutostartConfigured under the application's own key is checked, not
        // its content. A registry error reads as not configured, so first-run enabling is
        // attempted again.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AnhangExporter\PrintService", false);
            return key?.GetValue("AutostartConfigured") != null;
        }
        catch
        {
            return false;
        }
    }

    private void SaveAutostartConfigured()
    {
        try
        {
            // CreateSubKey opens the key, or creates it when missing, with write access.
            using var result = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\AnhangExporter\PrintService");
            result?.SetValue("AutostartConfigured", "true");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save autostart configuration");
        }
    }

    private void OnExit(object? sender, EventArgs e)
    {
        Log.Information("AnhangExporter Enhanced Print Service shutting down...");

        UpdateStatus("Shutting down...");

        // The status timer is stopped first so no tick runs against services that are being
        // disposed. The icon is hidden before disposal so it does not linger in the tray.
        statusUpdateTimer?.Stop();
        statusUpdateTimer?.Dispose();
        fileWatcher?.Stop();
        fileWatcher?.Dispose();
        unifiedPrintService?.Dispose();
        trayIcon!.Visible = false;
        trayIcon.Dispose();
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        // Members are disposed only when disposing is true; the base class releases its own
        // resources afterwards.
        if (disposing)
        {
            statusUpdateTimer?.Dispose();
            fileWatcher?.Dispose();
            unifiedPrintService?.Dispose();
            trayIcon?.Dispose();
            contextMenu?.Dispose();
            settingsForm?.Dispose();
        }
        base.Dispose(disposing);
    }
}
