/*
 * Runs a Windows tray application that watches C:\AnhangExporter-Print for PDFs and prints them
 * through a printer service, with a health monitor beside it. Watcher events only enqueue jobs; a
 * single background loop dequeues them, waits, prints and deletes each file, and re-queues a
 * failed job while its file still exists. Two thread-pool timers run a health check, which updates
 * the tray menu and may restart the spooler, and a periodic orphaned-file cleanup. The constructor
 * builds settings and the health monitor before the tray icon and services, and creates the timers
 * last. Exit cancels the loop before disposing the services.
 */
using Serilog;
using System.Windows.Forms;

namespace AnhangExporter.PrintService;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ImprovedTrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Fields assigned in the Initialize methods called from the constructor, not in their
    /// declarations.
    /// </summary>
    private NotifyIcon trayIcon;
    private ImprovedMultiDirectoryWatcher fileWatcher;
    private ImprovedPrinterService printerService;
    private PrintServiceHealthMonitor healthMonitor;
    private PrintServiceSettings settings;
    private ContextMenuStrip contextMenu;
    private ToolStripMenuItem autostartMenuItem;
    private ToolStripMenuItem healthStatusMenuItem;
    private PrintServiceForm? settingsForm;

    // Enhanced features
    private readonly System.Collections.Concurrent.ConcurrentQueue<PrintFileEventArgs> printQueue;
    /// <summary>
    /// One slot, taken and released only by the queue loop, so at most one print job runs at a
    /// time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim processingSemaphore;
    private readonly System.Threading.CancellationTokenSource cancellationTokenSource;
    private readonly System.Threading.Timer healthCheckTimer;
    private readonly System.Threading.Timer orphanedFileCleanupTimer;
    private Task queueProcessorTask;

    /// <summary>
    /// Order matters: the printer service needs settings and the health monitor, and the health
    /// timer's first tick touches menu items that InitializeTrayIcon creates.
    /// </summary>
    public ImprovedTrayApplicationContext()
    {
        // Initialize enhanced services
        printQueue = new System.Collections.Concurrent.ConcurrentQueue<PrintFileEventArgs>();
        processingSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        cancellationTokenSource = new System.Threading.CancellationTokenSource();

        InitializeSettings();
        InitializeHealthMonitor();
        InitializeTrayIcon();
        InitializeServices();

        // Health check timer (every 2 minutes)
        healthCheckTimer = new System.Threading.Timer(PerformHealthCheck, null,
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2));

        // Cleanup timer for orphaned files (every hour)
        orphanedFileCleanupTimer = new System.Threading.Timer(CleanupOrphanedFiles, null,
            TimeSpan.FromMinutes(5), TimeSpan.FromHours(1));

        // Start queue processor
        queueProcessorTask = Task.Run(() => ProcessPrintQueueAsync(cancellationTokenSource.Token));

        Log.Information("AnhangExporter Print Service started with improved reliability");
    }

    private void InitializeSettings()
    {
        settings = PrintServiceSettings.Load();
        Log.Information("Settings loaded. Printer: {Printer}", settings.PrinterName);
    }

    private void InitializeHealthMonitor()
    {
        // Same hard-coded base path as the watcher and OnOpenFolder; changing one means changing
        // all three.
        healthMonitor = new PrintServiceHealthMonitor(@"C:\AnhangExporter-Print");

        // Initial health check
        _ = Task.Run(async () =>
        {
            var health = await healthMonitor.CheckHealthAsync();
            if (health.Status == HealthStatus.Unhealthy)
            {
                Log.Warning("Initial health check detected issues: {Issues}",
                    string.Join(", ", health.Issues));
            }
        });
    }

    private void InitializeTrayIcon()
    {
        contextMenu = new ContextMenuStrip();

        // Health status display
        healthStatusMenuItem = new ToolStripMenuItem("Status: Checking...");
        // Disabled so the item acts as a status label that cannot be clicked.
        healthStatusMenuItem.Enabled = false;

        var openFolderItem = new ToolStripMenuItem("Open Print Folder");
        openFolderItem.Click += OnOpenFolder;

        var settingsItem = new ToolStripMenuItem("Settings...");
        settingsItem.Click += OnSettings;

        var logsItem = new ToolStripMenuItem("View Logs");
        logsItem.Click += OnViewLogs;

        autostartMenuItem = new ToolStripMenuItem("Autostart");
        autostartMenuItem.CheckOnClick = true;

        // Check if autostart is already set up
        bool isInAutostart = IsInAutostart();
        // Only on the first run (no AutostartConfigured flag yet) is a missing Run value created, so
        // autostart the user turned off stays off.
        if (!isInAutostart && !IsAutostartConfigured())
        {
            // Automatically set up autostart on first run
            SetAutostart(true);
            isInAutostart = true;

            // Save the autostart information in the settings
            SaveAutostartConfigured();
            Log.Information("Print Service automatically added to autostart");
        }

        // Checked is set before CheckedChanged is subscribed, so setting the initial state does
        // not write to the registry.
        autostartMenuItem.Checked = isInAutostart;
        autostartMenuItem.CheckedChanged += OnAutostartChanged;

        var restartSpoolerItem = new ToolStripMenuItem("Restart Print Spooler");
        restartSpoolerItem.Click += OnRestartSpooler;

        var cleanupItem = new ToolStripMenuItem("Clean Orphaned Files");
        cleanupItem.Click += OnCleanupOrphaned;

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += OnExit;

        contextMenu.Items.Add(healthStatusMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(openFolderItem);
        contextMenu.Items.Add(logsItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(settingsItem);
        contextMenu.Items.Add(autostartMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(restartSpoolerItem);
        contextMenu.Items.Add(cleanupItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exitItem);

        trayIcon = new NotifyIcon()
        {
            Icon = GetApplicationIcon(),
            ContextMenuStrip = contextMenu,
            Text = "AnhangExporter Print Service (Enhanced)",
            Visible = true
        };

        // Double-clicking the icon opens the same settings window as the menu item.
        trayIcon.DoubleClick += OnSettings;
    }

    /// <summary>
    /// Looks for Resources\printer_icon.ico next to the executable; a missing file or any load
    /// error falls back to the system application icon.
    /// </summary>
    private System.Drawing.Icon GetApplicationIcon()
    {
        try
        {
            var iconPath = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath) ?? "",
                "Resources", "printer_icon.ico"
            );

            if (File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
        }
        catch
        {
            // Fallback to system icon on error
        }

        return System.Drawing.SystemIcons.Application;
    }

    private void InitializeServices()
    {
        // Printer service with health monitoring
        printerService = new ImprovedPrinterService(settings, healthMonitor);

        // Multi-directory watcher
        fileWatcher = new ImprovedMultiDirectoryWatcher(@"C:\AnhangExporter-Print", null);
        // Subscribed before Start so any file reported while Start runs already reaches the queue.
        fileWatcher.FileDetected += OnFileDetected;
        fileWatcher.Start();

        Log.Information("Enhanced multi-directory monitoring started for: {Path}",
            fileWatcher.BasePath);
    }

    // Asynchronous print queue management
    private void OnFileDetected(object? sender, PrintFileEventArgs e)
    {
        Log.Information("Queueing PDF for printing: {File} → {Printer}",
            Path.GetFileName(e.FilePath), e.PrinterName);

        // Add to queue for asynchronous processing
        printQueue.Enqueue(e);
    }

    /// <summary>
    /// Polls the queue: when it is empty it sleeps 500 ms, so a new file waits up to 0.5 s plus the
    /// 2 s settle delay before printing. A failed job goes to the back of the queue and the loop
    /// pauses 5 s, so each retry cycle of one failing file takes at least 7 s plus print time.
    /// Cancellation raised inside a Delay or WaitAsync ends the loop through the
    /// OperationCanceledException catch.
    /// </summary>
    private async Task ProcessPrintQueueAsync(System.Threading.CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (printQueue.TryDequeue(out var printJob))
                {
                    // WaitAsync sits before the try, so the finally releases only a slot that was
                    // actually taken.
                    await processingSemaphore.WaitAsync(cancellationToken);

                    try
                    {
                        Log.Information("Processing print job: {File} → {Printer}",
                            Path.GetFileName(printJob.FilePath), printJob.PrinterName);

                        // Small delay to ensure file is completely written
                        await Task.Delay(2000, cancellationToken);

                        if (await printerService.PrintAndDelete(printJob.FilePath, printJob.PrinterName))
                        {
                            Log.Information("Successfully printed: {File} → {Printer}",
                                Path.GetFileName(printJob.FilePath), printJob.PrinterName);

                            // Mark file processing as completed in the watcher
                            fileWatcher.MarkFileProcessingComplete(printJob.FilePath);
                        }
                        else
                        {
                            Log.Error("Failed to print: {File} → {Printer}",
                                Path.GetFileName(printJob.FilePath), printJob.PrinterName);

                            // Re-queue for another attempt if the file still exists
                            if (File.Exists(printJob.FilePath))
                            {
                                printQueue.Enqueue(printJob);
                                await Task.Delay(5000, cancellationToken); // Wait before retry
                            }
                        }
                    }
                    finally
                    {
                        processingSemaphore.Release();
                    }
                }
                else
                {
                    await Task.Delay(500, cancellationToken); // Wait if queue is empty
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in print queue processor");
                // This delay is outside the try, so a cancellation here leaves the loop as a
                // cancelled task; OnExit swallows the resulting exception from Wait.
                await Task.Delay(1000, cancellationToken);
            }
        }
    }

    // Health status display
    private async void PerformHealthCheck(object? state)
    {
        try
        { var health = await healthMonitor.CheckHealthAsync(); UpdateHealthStatus(health);

            // Automatic recovery for critical issues
            if (health.Status == HealthStatus.Unhealthy && health.Issues.Length > 0)
            { if (health.Issues.Any(i => i.Contains("Print Spooler", StringComparison.OrdinalIgnoreCase)))
                { Log.Warning("Print Spooler issue detected, attempting automatic recovery");
                    await healthMonitor.TryRestartPrintSpoolerAsync();
                } } }
        catch (Exception ex)
        { Log.Error(ex, "Error during health check"); }
    }

    /// <summary>
    /// Timer ticks arrive off the UI thread, so the method re-invokes itself synchronously on the
    /// menu's thread before touching controls. With no issues, FirstOrDefault yields null and the
    /// tooltip shows only the prefix. The Degraded prefix is 41 characters, leaving 22 for the
    /// first issue; the Unhealthy prefix is 42, leaving 21. An unknown status leaves the tray
    /// tooltip unchanged.
    /// </summary>
    private void UpdateHealthStatus(HealthCheckResult health)
    { if (trayIcon.ContextMenuStrip?.InvokeRequired == true)
        { trayIcon.ContextMenuStrip.Invoke(new Action(() => UpdateHealthStatus(health))); return; }
        string statusText; System.Drawing.Color statusColor;
        switch (health.Status)
        {
            case HealthStatus.Healthy:
                statusText = "Status: Healthy"; statusColor = System.Drawing.Color.Green; trayIcon.Text = "AnhangExporter Print Service - Healthy";
                break;
            case HealthStatus.Degraded:
                statusText = $"Status: Degraded ({health.Issues.Length} issues)"; statusColor = System.Drawing.Color.Yellow;
                // NotifyIcon.Text throws above 63 characters, so the tooltip is cut to that length.
                trayIcon.Text = TrayText("AnhangExporter Print Service - Degraded: " + health.Issues.FirstOrDefault());
                break;
            case HealthStatus.Unhealthy:
                statusText = $"Status: Unhealthy ({health.Issues.Length} issues)"; statusColor = System.Drawing.Color.Red;
                trayIcon.Text = TrayText("AnhangExporter Print Service - Unhealthy: " + health.Issues.FirstOrDefault());
                break;
            default:
                statusText = "Status: Unknown"; statusColor = System.Drawing.Color.Gray; break;
        }
        healthStatusMenuItem.Text = statusText; healthStatusMenuItem.ForeColor = statusColor;

        // Tooltip with details
        if (health.Issues.Length > 0)
            healthStatusMenuItem.ToolTipText = string.Join("\n", health.Issues);
    }

    /// <summary>
    /// For example, a 70-character text keeps its first 63 characters; shorter text is returned as
    /// is.
    /// </summary>
    private static string TrayText(string text) => text.Length > 63 ? text.Substring(0, 63) : text;

    /// <summary>
    /// Hourly timer callback, first run 5 minutes after start; it passes a two-hour span, while the
    /// menu item passes one hour.
    /// </summary>
    private void CleanupOrphanedFiles(object? state)
    {
        try
        { healthMonitor.CleanupOrphanedFiles(TimeSpan.FromHours(2)); }
        catch (Exception ex)
        { Log.Error(ex, "Error during orphaned file cleanup"); }
    }

    private void OnOpenFolder(object? sender, EventArgs e)
    {
        try
        { System.Diagnostics.Process.Start("explorer.exe", @"C:\AnhangExporter-Print"); }
        catch (Exception ex)
        { Log.Error(ex, "Error opening print folder"); }
    }

    /// <summary>
    /// Opens %LOCALAPPDATA%\AnhangExporter\PrintService; if that folder does not exist, a message
    /// box is shown instead.
    /// </summary>
    private void OnViewLogs(object? sender, EventArgs e)
    {
        try
        { var logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnhangExporter", "PrintService");
            if (Directory.Exists(logsPath))
            { System.Diagnostics.Process.Start("explorer.exe", logsPath); }
            else
            { MessageBox.Show("Log directory not found", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        catch (Exception ex)
        { Log.Error(ex, "Error opening logs folder"); }
    }

    /// <summary>
    /// Keeps one settings window: a new one is created only when none exists or the old one was
    /// disposed, so SettingsChanged is subscribed once per window.
    /// </summary>
    private void OnSettings(object? sender, EventArgs e)
    {
        if (settingsForm == null || settingsForm.IsDisposed)
        { settingsForm = new PrintServiceForm(settings); settingsForm.SettingsChanged += OnSettingsChanged; }
        settingsForm.Show(); settingsForm.BringToFront();
    }
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        // Settings are reloaded from storage, not taken from the form, and passed to the printer
        // service.
        settings = PrintServiceSettings.Load();
        printerService.UpdateSettings(settings);

        Log.Information("Settings updated. New printer: {Printer}", settings.PrinterName);
    }

    /// <summary>
    /// async void UI handler: the menu stays responsive during the restart, and the result box
    /// appears once the await returns.
    /// </summary>
    private async void OnRestartSpooler(object? sender, EventArgs e)
    {
        if (MessageBox.Show("This will restart the Windows Print Spooler service. Continue?",
            "Restart Print Spooler", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            var success = await healthMonitor.TryRestartPrintSpoolerAsync();
            MessageBox.Show(success ? "Print Spooler restarted successfully" : "Failed to restart Print Spooler",
                "Print Spooler", MessageBoxButtons.OK,
                success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
    }

    private void OnCleanupOrphaned(object? sender, EventArgs e)
    {
        // Runs synchronously on the UI thread; the completion box appears once the call returns.
        healthMonitor.CleanupOrphanedFiles(TimeSpan.FromHours(1));
        MessageBox.Show("Orphaned file cleanup completed", "Cleanup",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnAutostartChanged(object? sender, EventArgs e)
    {
        // CheckOnClick has already flipped Checked, so the new state is written straight to the
        // Run key.
        SetAutostart(autostartMenuItem.Checked);
    }
    /// <summary>
    /// Checks only that the Run value exists, not that it points at the current executable.
    /// </summary>
    private bool IsInAutostart()
    {
        try
        { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
            return key?.GetValue("AnhangExporterPrintService") != null;
        } catch { return false; }
    }

    /// <summary>
    /// The marker lives in the application's own HKCU key; any value under that name counts, and it
    /// persists across runs.
    /// </summary>
    private bool IsAutostartConfigured()
    {
        try
        { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AnhangExporter\PrintService", false))
            return key?.GetValue("AutostartConfigured") != null;
        } catch { return false; }
    }

    /// <summary>
    /// Enabling stores the current executable path under the Run key; disabling deletes the value
    /// without failing when it is absent. Errors are logged and shown to the user.
    /// </summary>
    private void SetAutostart(bool enable)
    {
        try
        { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (enable)
                { key?.SetValue("AnhangExporterPrintService", Application.ExecutablePath); Log.Information("Autostart enabled"); }
                else
                { key?.DeleteValue("AnhangExporterPrintService", false); Log.Information("Autostart disabled"); }
            }
        } catch (Exception ex)
        { Log.Error(ex, "Error changing autostart setting"); MessageBox.Show("Error changing autostart setting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// CreateSubKey creates the key if needed; if saving fails, the first-run autostart setup runs
    /// again on the next start.
    /// </summary>
    private void SaveAutostartConfigured()
    {
        try
        { using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\AnhangExporter\PrintService"))
                key?.SetValue("AutostartConfigured", "true"); }
        catch (Exception ex)
        { Log.Warning(ex, "Could not save autostart configuration"); }
    }

    /// <summary>
    /// Cancels the loop first and waits at most 5 s for it; the current PrintAndDelete call gets no
    /// token, so it is waited on only within that time. The icon is hidden before disposal so it
    /// leaves the tray at once, and Application.Exit ends the message loop.
    /// </summary>
    private void OnExit(object? sender, EventArgs e)
    {
        Log.Information("AnhangExporter Print Service shutting down...");

        // Cancel background tasks
        cancellationTokenSource.Cancel();

        // Wait for queue processor to shut down
        try
        {
            queueProcessorTask?.Wait(5000);
        }
        catch { }

        // Dispose services
        healthCheckTimer?.Dispose();
        orphanedFileCleanupTimer?.Dispose();
        fileWatcher?.Stop();
        fileWatcher?.Dispose();
        printerService?.Dispose();
        trayIcon.Visible = false;
        trayIcon.Dispose();
        Application.Exit();
    }

    /// <summary>
    /// Also disposes the token source, semaphore, menu and settings form, which OnExit leaves
    /// alone.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cancellationTokenSource?.Dispose();
            processingSemaphore?.Dispose();
            healthCheckTimer?.Dispose();
            orphanedFileCleanupTimer?.Dispose();
            fileWatcher?.Dispose();
            printerService?.Dispose();
            trayIcon?.Dispose();
            contextMenu?.Dispose();
            settingsForm?.Dispose();
        }
        base.Dispose(disposing);
    }
}
