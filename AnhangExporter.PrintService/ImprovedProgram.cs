/*
 * Starts the print service as a single-instance Windows tray application. It picks the enhanced or
 * standard tray context, sets up Serilog logging, claims a named mutex, makes sure the print
 * folder exists and runs the message loop until the tray context exits. GetUseImprovedVersion
 * decides the mode and runs before logging is configured. The finally block flushes the log and
 * releases the mutex on the same thread that acquired it, as Mutex requires.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using System.Windows.Forms;
using System.Runtime.Versioning;

namespace AnhangExporter.PrintService
{
    [SupportedOSPlatform("windows")]
    internal static class ImprovedProgram
    {
        private static Mutex? mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            // Parse für improved version support
            bool useImprovedVersion = GetUseImprovedVersion(args);

            // Konfiguriere Serilog für Logging
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AnhangExporter", "PrintService", useImprovedVersion ? "improved-log-.txt" : "log-.txt");

            // Writes a daily rolling file at Debug and above and keeps 14 files; the console
            // receives Information and above, and the Windows event log receives Warning and
            // above. The mode selects the file name, so the two versions write separate logs.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(logPath,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.EventLog("AnhangExporter PrintService", restrictedToMinimumLevel: LogEventLevel.Warning)
                .CreateLogger();

            bool ownsMutex = false;
            try
            {
                // Einzel-Instanz sicherstellen
                mutex = new Mutex(true, "AnhangExporter.PrintService", out bool createdNew);
                // Only an instance that created the mutex owns it; a second instance must not call
                // ReleaseMutex, which throws for a non-owner.
                ownsMutex = createdNew;
                if (!createdNew)
                {
                    Log.Information("Print Service is already running");
                    // The finally block still runs on this return, so the second instance logs the
                    // stop message and disposes its handle without releasing it.
                    return;
                }

                Log.Information("Starting AnhangExporter Print Service (Version: {Version})", 
                    useImprovedVersion ? "Enhanced" : "Standard");

                // Prüfe ob Print-Ordner existiert, sonst erstelle ihn
                string printDir = @"C:\AnhangExporter-Print";
                if (!Directory.Exists(printDir))
                {
                    Directory.CreateDirectory(printDir);
                    Log.Information("Print directory created: {Directory}", printDir);
                }

                ApplicationConfiguration.Initialize();
                
                if (useImprovedVersion)
                {
                    Log.Information("Running ENHANCED version with improved reliability features");
                    // Application.Run blocks until the tray context ends, so the finally block
                    // below runs at shutdown.
                    Application.Run(new ImprovedTrayApplicationContext());
                }
                else
                {
                    Log.Information("Running standard version");
                    Application.Run(new TrayApplicationContext());
                }
            }
            catch (Exception ex)
            {
                // Covers failures during startup as well as any exception that escapes the message
                // loop; the user sees a message box, and the finally block then runs.
                Log.Fatal(ex, "Fatal error starting application");
                MessageBox.Show($"Error starting application:\n{ex.Message}", "AnhangExporter Print Service - Error",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Log.Information("AnhangExporter Print Service stopped");
                Log.CloseAndFlush();
                if (ownsMutex)
                {
                    mutex?.ReleaseMutex();
                }
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Parse command line args and config to determine which version to use
        /// </summary>
        private static bool GetUseImprovedVersion(string[] args)
        {
            // Check command line first
            if (args != null && args.Length > 0)
            {
                // Precedence is command line, then registry, then config file, then the default.
                // When both kinds of flag are passed, the improved flags win because they are
                // checked first.
                if (args.Contains("--improved") || args.Contains("-i"))
                {
                    return true;
                }
                if (args.Contains("--standard") || args.Contains("-s"))
                {
                    return false;
                }
            }

            // Check registry
            try
            {
                // Opens the HKLM key read-only; a missing key or value falls through to the config
                // file.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\AnhangExporter\PrintService", false);
                var regValue = key?.GetValue("UseImprovedVersion");
                if (regValue != null)
                {
                    // Convert.ToBoolean accepts "true" and "false" strings and treats any non-zero
                    // number as true; an unparsable string throws, is caught below and moves the
                    // check on to the config file.
                    return Convert.ToBoolean(regValue);
                }
            }
            catch (Exception ex)
            {
                // Main calls this before configuring Serilog, so this message goes to Serilog's
                // default silent logger.
                Log.Debug(ex, "Could not read improved version setting from registry");
            }

            // Check config file
            var configPath = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath) ?? "",
                "printservice.config.json"
            );

            if (File.Exists(configPath))
            {
                try
                {
                    var content = File.ReadAllText(configPath);
                    // This is a plain text match that needs exactly one space after the colon.
                    if (content.Contains("\"useImprovedVersion\": true", StringComparison.OrdinalIgnoreCase))
                    {
                        // The comparison ignores case, so "True" also matches; if both strings
                        // occur, true wins because it is checked first.
                        return true;
                    }
                    if (content.Contains("\"useImprovedVersion\": false", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                catch
                {
                    // Fallback silently
                }
            }

            // Default: Use improved version for new installations
            return true;
        }
    }
}
