/*
 * Clears a printer's queue through winspool interop and restarts the Windows print spooler service
 * by running the net command. ClearStuckJobsAsync opens a handle with administer access, purges
 * every queued job, then resumes the printer, closing the handle on every path.
 * RestartSpoolerServiceAsync stops the service, waits up to 10 s plus a fixed 2 s pause, then
 * starts it and reports success only for a zero exit code from the start command. Both methods log
 * each step and turn failures and exceptions into false instead of throwing. No state is kept
 * between calls.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Serilog;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Manages Windows Print Spooler service and provides spooler-related operations
    /// </summary>
    public class PrintSpoolerManager : IDisposable
    {
        /// <summary>
        /// Returns the handle through phPrinter. Each handle it opens must be released with
        /// ClosePrinter, and the defaults passed by ref carry the access right asked for.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        /// <summary>
        /// Purge and resume need a handle opened for administration, not the default use right.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// Left as zero, so no data type or device mode is requested and only DesiredAccess
            /// takes effect.
            /// </summary>
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        /// <summary>
        /// If the caller lacks this right on the printer, OpenPrinter fails and ClearStuckJobsAsync
        /// returns false without touching the queue.
        /// </summary>
        private const uint PRINTER_ACCESS_ADMINISTER = 0x4;

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// With level 0 and a null buffer, only the command argument acts: here, purge or resume.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool SetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint command);

        /// <summary>
        /// Win32 printer control codes passed as SetPrinter's command.
        /// </summary>
        private const uint PRINTER_CONTROL_RESUME = 2;
        private const uint PRINTER_CONTROL_PURGE = 3;

        /// <summary>
        /// Clears stuck print jobs for a specific printer
        /// </summary>
        public async Task<bool> ClearStuckJobsAsync(string printerName)
        {
            // The blocking native calls run on a thread-pool thread. True means the printer was
            // opened for administration and both SetPrinter calls succeeded.
            return await Task.Run(() =>
            {
                // Starts at zero so the finally block can tell whether OpenPrinter produced a
                // handle to close.
                IntPtr printerHandle = IntPtr.Zero;
                try
                {
                    Log.Debug("Opening printer handle for clearing stuck jobs: {Printer}", printerName);
                    var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_ADMINISTER };
                    if (!OpenPrinter(printerName, out printerHandle, ref defaults))
                    {
                        Log.Warning("Failed to open printer handle: {Printer}", printerName);
                        return false;
                    }

                    Log.Debug("Purging all jobs for printer: {Printer}", printerName);
                    // Try to purge the printer queue
                    if (!SetPrinter(printerHandle, 0, IntPtr.Zero, PRINTER_CONTROL_PURGE))
                    {
                        // GetLastWin32Error is evaluated as a log argument straight after the
                        // failed call, before other interop can overwrite the stored code.
                        // SetLastError = true on the import makes it available.
                        Log.Warning("Failed to purge printer {Printer}: error {Error}", printerName, Marshal.GetLastWin32Error());
                        // A failed purge ends here, so the resume step is skipped and a paused
                        // printer stays paused.
                        return false;
                    }
                    
                    Log.Debug("Resuming printer: {Printer}", printerName);
                    // Resume printer if paused
                    if (!SetPrinter(printerHandle, 0, IntPtr.Zero, PRINTER_CONTROL_RESUME))
                    {
                        Log.Warning("Failed to resume printer {Printer}: error {Error}", printerName, Marshal.GetLastWin32Error());
                        return false;
                    }
                    
                    Log.Information("Successfully cleared stuck jobs for printer: {Printer}", printerName);
                    return true;
                }
                catch (Exception ex)
                {
                    // Exceptions from interop or logging become false, and the finally block still
                    // closes any handle.
                    Log.Error(ex, "Error clearing stuck print jobs for {Printer}", printerName);
                    return false;
                }
                finally
                {
                    if (printerHandle != IntPtr.Zero)
                    {
                        // Its return value is ignored, so a failed close does not change the
                        // result.
                        ClosePrinter(printerHandle);
                    }
                }
            });
        }

        /// <summary>
        /// Restarts the Print Spooler service
        /// </summary>
        public async Task<bool> RestartSpoolerServiceAsync()
        {
            try
            {
                Log.Information("Attempting to restart Print Spooler service");
                
                // Stop spooler service
                Log.Debug("Stopping Print Spooler service");
                // The stop's exit code is only logged, so a failed stop does not end the method.
                var stopProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = "net",
                    Arguments = "stop spooler",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                
                // A stop command still running after 10 s has no exit code yet; the start follows anyway.
                if (stopProcess != null && await Task.Run(() => stopProcess.WaitForExit(10000)))
                {
                    Log.Debug("Spooler stop command completed with exit code: {ExitCode}", stopProcess.ExitCode);
                }

                // Wait a moment
                await Task.Delay(2000);

                // Start spooler service
                Log.Debug("Starting Print Spooler service");
                var startProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = "net",
                    Arguments = "start spooler",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                
                if (startProcess != null)
                {
                    // The wait's result is ignored. If net is still running after 10 s, reading
                    // ExitCode below throws InvalidOperationException, which the catch turns into
                    // false.
                    await Task.Run(() => startProcess.WaitForExit(10000));
                    
                    if (startProcess.ExitCode == 0)
                    {
                        Log.Information("Print Spooler service restarted successfully");
                        return true;
                    }
                    else
                    {
                        Log.Warning("Print Spooler start failed with exit code: {ExitCode}", startProcess.ExitCode);
                    }
                }
                else
                {
                    // Reached when Process.Start returns no process object; the method then falls
                    // through to false.
                    Log.Error("Failed to start Print Spooler service process");
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error restarting spooler service");
                return false;
            }
        }

        public void Dispose()
        {
            // Cleanup if needed
        }
    }
}
