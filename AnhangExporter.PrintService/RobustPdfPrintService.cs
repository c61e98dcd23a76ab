/*
 * Prints a PDF to a named printer through a fixed pipeline: validate the file, optionally switch
 * to a repaired copy, prepare the printer, run an external command-line printing tool, and fall
 * back to other methods if that attempt fails. PrintPdfAsync fixes that order and delegates each
 * step to helper objects created once in the constructor, shared by every call on the instance and
 * disposed together. The primary attempt polls the job monitor while waiting for the tool to exit,
 * and counts as success only when both report done. Failures come back as a PrintResult carrying
 * an error message rather than as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Printing;
using System.Diagnostics;
using System.Text;
using System.Management;
using Serilog;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Robust PDF printing service that addresses common print spooler issues
    /// and provides multiple fallback mechanisms for reliable printing
    /// </summary>
    public class RobustPdfPrintService : IDisposable
    {
        private readonly PrintSpoolerManager spoolerManager;
        private readonly PrinterDriverManager driverManager;
        private readonly PdfValidatorService pdfValidator;
        private readonly PrintJobMonitor jobMonitor;
        private readonly AlternativePrintMethods alternativeMethods;
        private readonly AdvancedReliabilityService reliabilityService;
        /// <summary>
        /// Guards Dispose so that repeated calls dispose the helpers only once.
        /// </summary>
        private bool disposed = false;

        public RobustPdfPrintService()
        {
            spoolerManager = new PrintSpoolerManager();
            driverManager = new PrinterDriverManager();
            pdfValidator = new PdfValidatorService();
            jobMonitor = new PrintJobMonitor();
            alternativeMethods = new AlternativePrintMethods();
            reliabilityService = new AdvancedReliabilityService();
            
            Log.Information("RobustPdfPrintService initialized with advanced reliability features");
        }

        /// <summary>
        /// Prints PDF with comprehensive error handling and recovery mechanisms
        /// </summary>
        public async Task<PrintResult> PrintPdfAsync(string pdfPath, string printerName, PrintOptions? options = null)
        {
            // With no options supplied, the defaults apply: 60 s timeout, one copy, repair and
            // fallbacks on, image conversion off.
            options ??= new PrintOptions();
            // Empty strings rather than null, so early returns still carry non-null Output and
            // ErrorMessage.
            var result = new PrintResult { Success = false, ErrorMessage = string.Empty, Output = string.Empty };

            Log.Information("Starting robust PDF print: {File} to {Printer}", Path.GetFileName(pdfPath), printerName);

            try
            {
                // Step 1: Validate PDF file
                Log.Debug("Validating PDF file: {File}", Path.GetFileName(pdfPath));
                // The validator rejects a missing file, a header not starting with %PDF-, an empty
                // file or one over 100 MB. Only the header case is marked repairable.
                var validationResult = await pdfValidator.ValidatePdfAsync(pdfPath);
                if (!validationResult.IsValid)
                {
                    // This message reaches the caller only through the return below; every later
                    // path replaces or overwrites it.
                    result.ErrorMessage = $"PDF validation failed: {validationResult.ErrorMessage}";
                    Log.Warning("PDF validation failed for {File}: {Reason}", Path.GetFileName(pdfPath), validationResult.ErrorMessage);
                    
                    if (options.AttemptRepair && validationResult.IsRepairable)
                    {
                        Log.Information("Attempting to repair PDF: {File}", Path.GetFileName(pdfPath));
                        // Writes a copy named repaired_ plus the original file name beside the
                        // original, overwriting any earlier one. Returns null if the copy fails.
                        var repairedPath = await pdfValidator.RepairPdfAsync(pdfPath);
                        if (repairedPath != null)
                        {
                            // From here on, every step, including the fallbacks, uses the copy;
                            // this class never deletes it.
                            pdfPath = repairedPath;
                            Log.Information("PDF repaired successfully: {File}", Path.GetFileName(pdfPath));
                        }
                        else
                        {
                            // A failed repair does not stop the job: printing continues with the
                            // original path that failed validation.
                            Log.Warning("PDF repair failed for: {File}", Path.GetFileName(pdfPath));
                        }
                    }
                    else
                    {
                        Log.Error("PDF validation failed and repair not attempted: {File}", Path.GetFileName(pdfPath));
                        return result;
                    }
                }
                else
                {
                    Log.Debug("PDF validation passed: {File}", Path.GetFileName(pdfPath));
                }

                // Step 2: Clear printer queue and reset printer state
                Log.Debug("Preparing printer: {Printer}", printerName);
                // A printer that is not ready ends the job before any print method runs, fallbacks
                // included.
                if (!await PreparePrinterAsync(printerName))
                {
                    result.ErrorMessage = $"Printer {printerName} is not ready";
                    Log.Error("Printer not ready: {Printer}", printerName);
                    return result;
                }
                Log.Debug("Printer ready: {Printer}", printerName);

                // Step 3: Attempt primary printing method
                Log.Debug("Attempting primary print method for {File}", Path.GetFileName(pdfPath));
                // The whole result is replaced, so earlier messages are dropped.
                result = await TryPrintWithPrimaryMethodAsync(pdfPath, printerName, options);

                // Step 4: If primary method fails, try alternatives
                if (!result.Success && options.UseFallbackMethods)
                {
                    // Fallbacks run only when the option allows; otherwise the failed primary
                    // result is returned as is.
                    Log.Warning("Primary print method failed, trying alternatives for {File}", Path.GetFileName(pdfPath));
                    result = await TryAlternativePrintMethodsAsync(pdfPath, printerName, options);
                }
                else if (result.Success)
                {
                    Log.Information("Primary print method succeeded for {File}", Path.GetFileName(pdfPath));
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error printing PDF: {File}", pdfPath);
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Purging removes every queued job on the printer, not only this file's. The error check,
        /// optional reset and online check then run in that order. Only the online check decides
        /// the result; a failed purge or reset is logged and ignored.
        /// </summary>
        private async Task<bool> PreparePrinterAsync(string printerName)
        {
            // Clear print spooler
            Log.Debug("Clearing stuck jobs for printer: {Printer}", printerName);
            if (await spoolerManager.ClearStuckJobsAsync(printerName))
            {
                Log.Information("Cleared stuck jobs for printer: {Printer}", printerName);
            }

            // Reset printer driver if needed
            if (await driverManager.IsPrinterInErrorStateAsync(printerName))
            {
                Log.Warning("Printer {Printer} is in error state, attempting reset", printerName);
                if (await driverManager.ResetPrinterAsync(printerName))
                {
                    Log.Information("Printer reset successful: {Printer}", printerName);
                }
                else
                {
                    Log.Warning("Printer reset failed: {Printer}", printerName);
                }
                // The 2 s pause follows any reset attempt, successful or not, and is skipped when
                // no error state was seen.
                await Task.Delay(2000); // Wait for reset to complete
            }

            // Verify printer is online and ready
            Log.Debug("Verifying printer online status: {Printer}", printerName);
            // True only when the printer name is valid for System.Drawing printing and the offline
            // check passes.
            var isOnline = await driverManager.IsPrinterOnlineAsync(printerName);
            Log.Debug("Printer {Printer} online status: {Status}", printerName, isOnline);
            return isOnline;
        }

        private async Task<PrintResult> TryPrintWithPrimaryMethodAsync(string pdfPath, string printerName, PrintOptions options)
        {
            var result = new PrintResult();

            Log.Debug("Starting primary print method using PDFtoPrinter for {File}", Path.GetFileName(pdfPath));
            
            try
            {
                // Use PDFtoPrinter with enhanced error handling
                using var printProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = GetPdfPrinterPath(),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };

                // ArgumentList passes each value as its own argument, so paths and printer names
                // containing spaces need no manual quoting.
                foreach (var argument in BuildPrintArguments(pdfPath, printerName, options))
                {
                    printProcess.StartInfo.ArgumentList.Add(argument);
                }

                var outputBuilder = new StringBuilder();
                var errorBuilder = new StringBuilder();

                // The handlers run on other threads while the process writes. A null Data marks
                // the end of the stream and is skipped.
                printProcess.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null) outputBuilder.AppendLine(e.Data);
                };

                printProcess.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) errorBuilder.AppendLine(e.Data);
                };

                Log.Debug("Starting print process for {File} with {Timeout}s timeout", Path.GetFileName(pdfPath), options.TimeoutSeconds);
                // Throws if the executable cannot be found, which the catch below turns into a
                // failed result carrying the exception message.
                printProcess.Start();
                // Both streams are read asynchronously from the start so the child cannot stall on
                // a full output pipe.
                printProcess.BeginOutputReadLine();
                printProcess.BeginErrorReadLine();

                // Monitor the print job
                Log.Debug("Starting job monitoring for {File}", Path.GetFileName(pdfPath));
                // Started before the wait so that it polls alongside the running process. It has
                // its own 60 s limit, independent of TimeoutSeconds.
                var jobMonitorTask = jobMonitor.MonitorJobAsync(printerName, Path.GetFileName(pdfPath));

                // Wait for completion with timeout
                var processTask = Task.Run(() => printProcess.WaitForExit(options.TimeoutSeconds * 1000));

                // WaitForExit takes milliseconds, so the default 60 s becomes 60000. On timeout
                // the tool is killed and the monitor task is left unawaited.
                if (!await processTask)
                {
                    Log.Warning("Print process timed out after {Timeout}s for {File}", options.TimeoutSeconds, Path.GetFileName(pdfPath));
                    printProcess.Kill();
                    result.ErrorMessage = "Print operation timed out";
                    return result;
                }

                Log.Debug("Print process completed with exit code {ExitCode} for {File}", printProcess.ExitCode, Path.GetFileName(pdfPath));

                // Because the monitor ran alongside the process, this wait ends at most 60 s after
                // the monitor started.
                var jobCompleted = await jobMonitorTask;
                Log.Debug("Job monitoring completed: {Status} for {File}", jobCompleted, Path.GetFileName(pdfPath));
                
                // Both conditions must hold. For example, exit code 0 with the monitor returning
                // false after 60 s is a failure and leads to the fallbacks when enabled.
                result.Success = printProcess.ExitCode == 0 && jobCompleted;
                result.Output = outputBuilder.ToString();
                // Set from standard error even on success, so a successful result may still carry
                // a non-empty message.
                result.ErrorMessage = errorBuilder.ToString();
                
                if (result.Success)
                {
                    Log.Information("Primary print method successful for {File}", Path.GetFileName(pdfPath));
                }
                else
                {
                    Log.Warning("Primary print method failed for {File}: ExitCode={ExitCode}, JobCompleted={JobCompleted}", 
                        Path.GetFileName(pdfPath), printProcess.ExitCode, jobCompleted);
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in primary print method for {File}", pdfPath);
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Tries the shell print verb, XPS conversion, the reader executable and, if allowed, image
        /// conversion, in that order. The first success is returned at once; otherwise the last
        /// attempted result is returned.
        /// </summary>
        private async Task<PrintResult> TryAlternativePrintMethodsAsync(string pdfPath, string printerName, PrintOptions options)
        {
            Log.Information("Attempting alternative print methods for {File}", Path.GetFileName(pdfPath));
            
            // Alternative Method 1: Use Windows PrintTo API
            Log.Debug("Trying Windows API print method for {File}", Path.GetFileName(pdfPath));
            // The shell method counts a handler still running after 30 s as success after killing
            // it, so this step can succeed without an exit code.
            var apiResult = await alternativeMethods.PrintUsingWindowsApiAsync(pdfPath, printerName);
            if (apiResult.Success)
            {
                Log.Information("Windows API print method succeeded for {File}", Path.GetFileName(pdfPath));
                return apiResult;
            }
            Log.Debug("Windows API print method failed for {File}", Path.GetFileName(pdfPath));

            // Alternative Method 2: Convert to XPS then print
            Log.Debug("Trying XPS conversion print method for {File}", Path.GetFileName(pdfPath));
            var xpsResult = await alternativeMethods.PrintViaXpsConversionAsync(pdfPath, printerName);
            if (xpsResult.Success)
            {
                Log.Information("XPS conversion print method succeeded for {File}", Path.GetFileName(pdfPath));
                return xpsResult;
            }
            Log.Debug("XPS conversion print method failed for {File}", Path.GetFileName(pdfPath));

            // Alternative Method 3: Use Adobe Reader direct print
            Log.Debug("Trying Adobe Reader print method for {File}", Path.GetFileName(pdfPath));
            var adobeResult = await alternativeMethods.PrintUsingAdobeReaderAsync(pdfPath, printerName);
            if (adobeResult.Success)
            {
                Log.Information("Adobe Reader print method succeeded for {File}", Path.GetFileName(pdfPath));
                return adobeResult;
            }
            Log.Debug("Adobe Reader print method failed for {File}", Path.GetFileName(pdfPath));

            // With image conversion off, the reader's failure is what the caller sees.
            var lastResult = adobeResult;

            // Alternative Method 4: Convert to image and print
            if (options.AllowImageConversion)
            {
                Log.Debug("Trying image conversion print method for {File}", Path.GetFileName(pdfPath));
                var imageResult = await alternativeMethods.PrintViaImageConversionAsync(pdfPath, printerName);
                if (imageResult.Success)
                {
                    Log.Information("Image conversion print method succeeded for {File}", Path.GetFileName(pdfPath));
                }
                else
                {
                    Log.Debug("Image conversion print method failed for {File}", Path.GetFileName(pdfPath));
                }
                // When allowed, the image result replaces the reader's even if it failed too.
                lastResult = imageResult;
            }
            else
            {
                Log.Debug("Image conversion not allowed for {File}", Path.GetFileName(pdfPath));
            }

            if (!lastResult.Success)
            {
                Log.Error("All alternative print methods failed for {File}", Path.GetFileName(pdfPath));
            }
            return lastResult; // Return last result
        }

        /// <summary>
        /// Checks the application folder, its Tools subfolder and one fixed install path, in that
        /// order. If none exists, the bare file name is left to the process search, and a missing
        /// tool surfaces as a start failure.
        /// </summary>
        private string GetPdfPrinterPath()
        {
            var possiblePaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDFtoPrinter.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "PDFtoPrinter.exe"),
                @"C:\Program Files\PDFtoPrinter\PDFtoPrinter.exe"
            };

            return possiblePaths.FirstOrDefault(File.Exists) ?? "PDFtoPrinter.exe";
        }

        private System.Collections.Generic.List<string> BuildPrintArguments(string pdfPath, string printerName, PrintOptions options)
        {
            // The file path comes first and the printer name second; a null value becomes an empty
            // argument rather than null.
            var args = new System.Collections.Generic.List<string>
            {
                pdfPath ?? string.Empty,
                printerName ?? string.Empty
            };

            // Copies of 1 or less add nothing; 3 adds "/copies:3".
            if (options.Copies > 1)
                args.Add($"/copies:{options.Copies}");

            // The range goes through verbatim, so "1-3" becomes "/pages:1-3" with no check of its
            // syntax.
            if (!string.IsNullOrEmpty(options.PageRange))
                args.Add($"/pages:{options.PageRange}");

            return args;
        }

        public void Dispose()
        {
            if (!disposed)
            {
                spoolerManager?.Dispose();
                driverManager?.Dispose();
                pdfValidator?.Dispose();
                jobMonitor?.Dispose();
                alternativeMethods?.Dispose();
                reliabilityService?.Dispose();
                disposed = true;
            }
        }
    }
}
