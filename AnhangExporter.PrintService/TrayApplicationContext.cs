/*
 * Runs the print service as a Windows tray application. The constructor loads settings, builds the
 * tray menu (registering autostart on first run) and then starts the printer service and a
 * directory watcher on C:\AnhangExporter-Print. Each file the watcher reports goes to
 * OnFileDetected, which waits five seconds and then asks the printer service to print and delete
 * it. When the settings form raises SettingsChanged, settings are reloaded from storage and passed
 * to the existing printer service. Autostart is stored in the current user's Run registry key, and
 * a second key records that first-run registration has already happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace AnhangExporter.PrintService;

[SupportedOSPlatform("windows")]
public class TrayApplicationContext : ApplicationContext
{
    private NotifyIcon trayIcon;
    private MultiDirectoryWatcher fileWatcher;
    private ImprovedPrinterService printerService;
    private PrintServiceSettings settings;
    private ContextMenuStrip contextMenu;
    private ToolStripMenuItem autostartMenuItem;
    private PrintServiceForm settingsForm;

    /// <summary>
    /// InitializeServices reads the settings field, so InitializeSettings must run before it.
    /// </summary>
    public TrayApplicationContext()
    {
        InitializeSettings();
        InitializeTrayIcon();
        InitializeServices();
    }

    private void InitializeSettings()
    {
        settings = PrintServiceSettings.Load();
        Serilog.Log.Information("Einstellungen geladen. Drucker: {Printer}", settings.PrinterName);
    }

    private void InitializeTrayIcon()
    {
        contextMenu = new ContextMenuStrip();
        
        // Menüpunkte
        var openFolderItem = new ToolStripMenuItem("Druckordner öffnen");
        openFolderItem.Click += OnOpenFolder;
        
        var settingsItem = new ToolStripMenuItem("Einstellungen...");
        settingsItem.Click += OnSettings;
        
        autostartMenuItem = new ToolStripMenuItem("Autostart");
        autostartMenuItem.CheckOnClick = true;
        var isInAutostart = IsInAutostart();
        
        // Auto-Registrierung nur beim allerersten Start (wenn noch nie konfiguriert)
        if (!isInAutostart && !HasAutostartBeenConfigured())
        {
            SetAutostart(true);
            isInAutostart = true;
            
            // Registriere dass Autostart jetzt konfiguriert wurde
            SaveAutostartConfigured();
            Serilog.Log.Information("Print Service automatisch in Autostart eingetragen");
        }
        
        // Checked is set before the CheckedChanged handler is attached, so setting the initial
        // check mark writes nothing to the registry.
        autostartMenuItem.Checked = isInAutostart;
        autostartMenuItem.CheckedChanged += OnAutostartChanged;
        
        var exitItem = new ToolStripMenuItem("Beenden");
        exitItem.Click += OnExit;

        contextMenu.Items.Add(openFolderItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(settingsItem);
        contextMenu.Items.Add(autostartMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(exitItem);

        trayIcon = new NotifyIcon
        {
            Icon = GetApplicationIcon(),
            ContextMenuStrip = contextMenu,
            Text = "AnhangExporter Print Service",
            Visible = true
        };
        
        // Double-clicking the icon opens the same settings form as the menu entry.
        trayIcon.DoubleClick += OnSettings;
    }

    /// <summary>
    /// If the icon file is missing or cannot be loaded, the generic application icon is used
    /// instead.
    /// </summary>
    private System.Drawing.Icon GetApplicationIcon()
    {
        try
        {
            var exePath = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) ?? "";
            var iconPath = System.IO.Path.Combine(exePath, "Resources", "printer_icon.ico");
            
            if (System.IO.File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
        }
        catch
        {
            // Fallback to system icon
        }
        
        return System.Drawing.SystemIcons.Application;
    }

    private void InitializeServices()
    {
        // The same fixed folder path is also used by the health monitor and by OnOpenFolder, so
        // changing it means changing every occurrence.
        printerService = new ImprovedPrinterService(settings, new PrintServiceHealthMonitor("C:\\AnhangExporter-Print"));
        fileWatcher = new MultiDirectoryWatcher("C:\\AnhangExporter-Print");
        fileWatcher.FileDetected += OnFileDetected;
        fileWatcher.Start();
        
        Serilog.Log.Information("Multi-Verzeichnis-Überwachung gestartet für: {Path}", fileWatcher.BasePath);
    }

    /// <summary>
    /// This is async void because it is an event handler. The try/catch below keeps print failures
    /// from escaping, since no caller awaits this method. A false result is logged as a print
    /// error, while an exception is logged as a processing error.
    /// </summary>
    private async void OnFileDetected(object sender, PrintFileEventArgs e)
    {
        Serilog.Log.Information("Neue PDF erkannt: {File} für Drucker: {Printer}", 
            Path.GetFileName(e.FilePath), e.PrinterName);
        
        // Datei-Stabilitäts-Nachverzögerung (5 Sekunden)
        await Task.Delay(5000);
        
        try 
        {
            var result = await printerService.PrintAndDelete(e.FilePath, e.PrinterName);
            if (result)
            {
                Serilog.Log.Information("Datei erfolgreich gedruckt: {File} → {Printer}", 
                    Path.GetFileName(e.FilePath), e.PrinterName);
            }
            else
            {
                Serilog.Log.Error("Fehler beim Drucken: {File} → {Printer}", 
                    Path.GetFileName(e.FilePath), e.PrinterName);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Fehler beim Verarbeiten der Datei: {File}", e.FilePath);
        }
    }

    private void OnOpenFolder(object sender, EventArgs e)
    {
        try
        {
            Process.Start("explorer.exe", "C:\\AnhangExporter-Print");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Fehler beim Öffnen des Druckordners");
        }
    }

    private void OnSettings(object sender, EventArgs e)
    {
        // While the form is open, the same instance is reused. Once the user closes it, the form
        // is disposed, so a new one is created and subscribed again.
        if (settingsForm == null || settingsForm.IsDisposed)
        {
            settingsForm = new PrintServiceForm(settings);
            settingsForm.SettingsChanged += OnSettingsChanged;
        }
        
        settingsForm.Show();
        settingsForm.BringToFront();
    }

    /// <summary>
    /// Values are reloaded from storage rather than taken from the form, so the printer service
    /// receives whatever the form saved.
    /// </summary>
    private void OnSettingsChanged(object sender, EventArgs e)
    {
        // Einstellungen neu laden
        settings = PrintServiceSettings.Load();
        printerService.UpdateSettings(settings);
        
        Serilog.Log.Information("Einstellungen aktualisiert. Neuer Drucker: {Printer}", settings.PrinterName);
    }

    private void OnAutostartChanged(object sender, EventArgs e)
    {
        // This runs after CheckOnClick has already toggled Checked, so the new state is what gets
        // written.
        SetAutostart(autostartMenuItem.Checked);
    }

    private bool IsInAutostart()
    {
        try
        {
            // The key is opened read-only. A missing key, a missing value or any registry error
            // counts as not registered.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            return key?.GetValue("AnhangExporterPrintService") != null;
        }
        catch
        {
            return false;
        }
    }

    private void SetAutostart(bool enable)
    {
        try
        {
            // The key is opened writable. If the Run key is absent, key is null and the ?. calls
            // do nothing. DeleteValue with false does not throw when the value is already missing.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (enable)
            {
                // The current executable path is stored, so the entry points to wherever the
                // program was started from at the time it was registered.
                key?.SetValue("AnhangExporterPrintService", System.Windows.Forms.Application.ExecutablePath);
                Serilog.Log.Information("Autostart aktiviert");
            }
            else
            {
                key?.DeleteValue("AnhangExporterPrintService", false);
                Serilog.Log.Information("Autostart deaktiviert");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Fehler beim Ändern der Autostart-Einstellung");
            MessageBox.Show("Fehler beim Ändern der Autostart-Einstellung.", "Fehler", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private bool HasAutostartBeenConfigured()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AnhangExporter\PrintService", false);
            // Only the presence of the value is checked, not its content.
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
            // CreateSubKey creates the key if it does not exist. A failure here is only logged as
            // a warning, so the next start will again treat autostart as never configured.
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\AnhangExporter\PrintService");
            key?.SetValue("AutostartConfigured", "true");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Konnte Autostart-Konfiguration nicht speichern");
        }
    }

    private void OnExit(object sender, EventArgs e)
    {
        Serilog.Log.Information("AnhangExporter Print Service wird beendet...");
        
        // The watcher is stopped first so no further files are dispatched while shutting down. The
        // icon is hidden before disposal so it disappears from the notification area right away.
        fileWatcher?.Stop();
        fileWatcher?.Dispose();
        
        trayIcon.Visible = false;
        trayIcon.Dispose();
        
        System.Windows.Forms.Application.Exit();
    }

    /// <summary>
    /// Releases the watcher, icon, menu and settings form when the context is disposed. The
    /// null-conditional calls cover fields that were never assigned, such as a settings form that
    /// was never opened.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            fileWatcher?.Dispose();
            trayIcon?.Dispose();
            contextMenu?.Dispose();
            settingsForm?.Dispose();
        }
        
        base.Dispose(disposing);
    }
}
