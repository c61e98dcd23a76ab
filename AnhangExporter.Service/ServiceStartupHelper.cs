/*
 * Runs startup checks and reports each one as a boolean. The checks cover the .NET runtime,
 * required DLLs next to the executable, write access and ACLs on the logs folder, and event log
 * access. PerformStartupValidationAsync runs the four checks in parallel under a 25-second linked
 * cancellation and passes only if all of them return true. Each check catches its own exceptions
 * and logs through the static file logger. The event log check returns true even when it fails, so
 * it can never block startup.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using AnhangExporter.Core.ErrorHandling;

#pragma warning disable CA1416 // Validate platform compatibility

namespace AnhangExporter.Service
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ServiceStartupHelper
    {
        /// <summary>
        /// Separate file logger for startup messages, independent of the host's logging. It never
        /// rolls by time, and its size limit is 1024 × 1024 × 1024 = 1,073,741,824 bytes.
        /// </summary>
        private static readonly Serilog.Core.Logger Log = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "startup.log"),
                rollingInterval: RollingInterval.Infinite,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        /// <summary>
        /// Validates the .NET runtime installation and version.
        /// </summary>
        public static bool ValidateNetRuntime()
        {
            try
            {
                // OpenSubKey returns null when the key is absent, and `using var` disposes the key
                // when the method returns.
                using var sharedHost = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost");
                if (sharedHost != null)
                {
                    var version = sharedHost.GetValue("Version")?.ToString();
                    // Any non-empty Version value counts as success. No version comparison is made
                    // on this path.
                    if (!string.IsNullOrEmpty(version))
                    {
                        Log.Information($".NET runtime version {version} detected");
                        return true;
                    }
                }

                // Fallback: check for dotnet CLI
                var processInfo = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Process.Start throws when no dotnet executable can be found; the outer catch
                // turns that into false.
                using var process = Process.Start(processInfo);
                if (process != null)
                {
                    // The wait result is not checked. ReadToEnd then blocks until the process
                    // closes its output.
                    process.WaitForExit(5000);
                    var output = process.StandardOutput.ReadToEnd();
                    // A plain substring test: a line such as "Microsoft.NETCore.App 8.x.y [path]"
                    // passes, while major versions 7 or 9 do not.
                    return output.Contains("Microsoft.NETCore.App 8.");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to validate .NET runtime");
                return false;
            }
        }

        /// <summary>
        /// Validates that all required dependencies are present.
        /// </summary>
        public static bool ValidateDependencies()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var requiredFiles = new[]
                {
                    "AnhangExporter.Core.dll",
                    "Serilog.dll",
                    "License.Library.dll",
                    "Microsoft.Extensions.Hosting.dll",
                    "Microsoft.Extensions.Hosting.WindowsServices.dll"
                };

                // The loop stops at the first missing file, so only that file is logged even if
                // more are missing.
                foreach (var file in requiredFiles)
                {
                    var path = Path.Combine(baseDir, file);
                    if (!File.Exists(path))
                    {
                        Log.Error($"Missing required dependency: {file}");
                        return false;
                    }
                }

                Log.Information("All dependencies validated");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to validate dependencies");
                return false;
            }
        }

        /// <summary>
        /// Ensures proper file system permissions for service operation.
        /// </summary>
        public static bool EnsureFilePermissions()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var logDir = Path.Combine(baseDir, "logs");

                // Ensure logs directory exists
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Test write permissions
                var testFile = Path.Combine(logDir, "permission_test.tmp");
                // Probes write access before any ACL change. If writing or deleting fails, the
                // exception skips the ACL step and the method returns false.
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);

                // Set proper security on the logs folder only, so the service accounts get no
                // rights on the program binaries
                var dirInfo = new DirectoryInfo(logDir);
                // The rules are added to the folder's existing ACL, which is read here, rather
                // than replacing it.
                var security = dirInfo.GetAccessControl();
                var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var localServiceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                var networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                // ContainerInherit | ObjectInherit with PropagationFlags.None applies each grant
                // to the folder itself and to every subfolder and file inside it.
                security.AddAccessRule(new FileSystemAccessRule(localSystemSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(localServiceSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(networkServiceSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

                // Writing the ACL needs the right to change permissions on the folder; without it
                // the catch returns false.
                dirInfo.SetAccessControl(security);
                Log.Information("File permissions validated");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to ensure file permissions");
                return false;
            }
        }

        /// <summary>
        /// Tests event log access capability.
        /// </summary>
        public static bool TestEventLogAccess()
        {
            try
            {
                // Creating an event source needs administrative rights, and any failure here falls
                // through to the catch.
                if (!EventLog.SourceExists("AnhangExporter"))
                {
                    EventLog.CreateEventSource("AnhangExporter", "Application");
                }
                
                // Test write access
                using var testLog = new EventLog("Application");
                testLog.Source = "AnhangExporter";
                // Writes a real entry to the Application log on every run that reaches this line.
                testLog.WriteEntry("Service startup test", EventLogEntryType.Information);
                
                Log.Information("Event log access validated");
                return true;
            }
            catch (Exception ex)
            {
                // Returns true on failure, so this check never fails startup validation.
                Log.Warning(ex, "Event log access not available - will use file logging only");
                // Event log failure is not critical - we can still run
                return true;
            }
        }

        /// <summary>
        /// Performs comprehensive startup validation with timeout protection.
        /// </summary>
        public static async Task<bool> PerformStartupValidationAsync(CancellationToken cancellationToken)
        {
            // The linked source cancels when the caller's token fires or after 25 seconds,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(25)); // Max 25s for validation

            try
            {
                // The token is checked only before a delegate starts. A check that is already
                // running is not interrupted, and WhenAll waits for every task.
                var tasks = new[]
                {
                    // Runtime and ACL checks are Windows-host steps; elsewhere they count as passed.
                    Task.Run(() => !OperatingSystem.IsWindows() || ValidateNetRuntime(), cts.Token),
                    Task.Run(() => ValidateDependencies(), cts.Token),
                    Task.Run(() => !OperatingSystem.IsWindows() || EnsureFilePermissions(), cts.Token),
                    Task.Run(() => TestEventLogAccess(), cts.Token)
                };

                // If any task ends cancelled, awaiting WhenAll throws OperationCanceledException,
                // which the catch below handles.
                var results = await Task.WhenAll(tasks);
                // All four results must be true: true, true, false, true gives false.
                return results.All(r => r);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the caller's token also lands here and is logged as a timeout.
                Log.Error("Startup validation timed out");
                return false;
            }
        }
    }
}
