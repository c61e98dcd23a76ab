/*
 * Prints PDF files to a named printer and then deletes them, guarding each job with a
 * duplicate-path check, a health check, a circuit breaker and a single-slot semaphore.
 * PrintAndDelete registers the job in activeOperations. ProcessFileWithReliability runs the health
 * and breaker gates and serialises jobs. ProcessFileInternal checks the file and the printer,
 * prints with retries, waits a size-based spool delay and deletes the file with backoff. Printing
 * outcomes feed the shared circuit breaker: a success lowers its failure count, while an
 * unavailable printer, exhausted retries or an exception raises it. Failures inside the printing
 * and deleting steps are reported as false rather than thrown.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Serilog;
using PDFtoPrinter;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Verbesserte PrintingService-Version mit zusätzlichen Sicherheitsmechanismen
    /// </summary>
    public class ImprovedPrinterService : IDisposable
    {
        private PrintServiceSettings settings;
        private readonly object settingsLock = new object();
        private readonly PDFtoPrinterPrinter pdfPrinter;
        /// <summary>
        /// With a count of one, only one file is printed at a time across all callers of this
        /// instance.
        /// </summary>
        private readonly SemaphoreSlim printingSemaphore;
        /// <summary>
        /// Maps a PDF path to its running job so that the same path is not printed twice at once;
        /// entries are added under a lock in PrintAndDelete and removed when the job ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<bool>> activeOperations;
        /// <summary>
        /// Shared by every job, so repeated failures on one file can block printing of all other
        /// files until the breaker resets.
        /// </summary>
        private readonly PrintingCircuitBreaker circuitBreaker;
        private readonly PrintServiceHealthMonitor healthMonitor;
        private bool disposed;

        /// <summary>
        /// The settings and the health monitor come from the caller; the printer wrapper,
        /// semaphore, job map and circuit breaker are created here.
        /// </summary>
        public ImprovedPrinterService(PrintServiceSettings settings, PrintServiceHealthMonitor healthMonitor)
        {
            this.settings = settings;
            this.healthMonitor = healthMonitor;
            
            pdfPrinter = new PDFtoPrinterPrinter();
            printingSemaphore = new SemaphoreSlim(1, 1);
            activeOperations = new ConcurrentDictionary<string, Task<bool>>();
            circuitBreaker = new PrintingCircuitBreaker();
            
            Log.Information("ImprovedPrinterService initialized with health monitoring and circuit breaker");
        }

        /// <summary>
        /// Replaces the settings reference as a whole under settingsLock; no individual fields are
        /// merged.
        /// </summary>
        public void UpdateSettings(PrintServiceSettings newSettings)
        {
            lock (settingsLock)
            {
                this.settings = newSettings;
                Log.Debug("ImprovedPrinterService settings updated");
            }
        }

        /// <summary>
        /// Returns false at once when the same path is already in progress; otherwise it returns
        /// the job's result. The path string is used as the key exactly as given, so two different
        /// spellings of one file count as separate jobs.
        /// </summary>
        public async Task<bool> PrintAndDelete(string pdfPath, string printerName)
        {
            // Verhindere mehrfache Operationen für denselben Datei; Prüfen und Eintragen in einem Schritt
            Task<bool> operation;
            // The check and the insert share one lock, so two callers with the same path cannot
            // both pass ContainsKey before either has added its entry.
            lock (activeOperations)
            {
                if (activeOperations.ContainsKey(pdfPath))
                {
                    Log.Debug("File already being processed: {File}", Path.GetFileName(pdfPath));
                    return false;
                }

                Log.Debug("Adding operation to active queue: {File}", Path.GetFileName(pdfPath));
                // Calling the method starts the job, which runs synchronously up to its first
                // incomplete await; the task is stored before anything awaits it.
                operation = ProcessFileWithReliability(pdfPath, printerName);
                activeOperations[pdfPath] = operation;
            }

            try
            {
                return await operation;
            }
            finally
            {
                // Runs on success, on false and on exception alike, so the path becomes printable
                // again as soon as its job ends.
                activeOperations.TryRemove(pdfPath, out _);
                Log.Debug("Removed operation from active queue: {File}", Path.GetFileName(pdfPath));
            }
        }

        /// <summary>
        /// Health is checked first and the breaker second; a failed health check returns false
        /// without counting against the breaker. Both checks happen before waiting for the
        /// semaphore, so a job that passed them may still wait behind another print.
        /// </summary>
        private async Task<bool> ProcessFileWithReliability(string pdfPath, string printerName)
        {
            Log.Debug("Checking system health before processing: {File}", Path.GetFileName(pdfPath));
            
            // Prüfe Systemgesundheit vor Verarbeitung
            if (!await healthMonitor.CanPrintAsync())
            {
                Log.Warning("System health check failed, deferring print: {File}", pdfPath);
                return false;
            }

            Log.Debug("Checking circuit breaker status for: {File}", Path.GetFileName(pdfPath));
            
            // Circuit breaker check
            if (!circuitBreaker.CanExecute())
            {
                Log.Warning("Circuit breaker is open, too many recent failures. File: {File}", pdfPath);
                return false;
            }

            Log.Debug("Waiting for semaphore to process: {File}", Path.GetFileName(pdfPath));
            
            // Warte auf Semaphore
            await printingSemaphore.WaitAsync();
            try
            {
                Log.Debug("Semaphore acquired, processing file: {File}", Path.GetFileName(pdfPath));
                return await ProcessFileInternal(pdfPath, printerName);
            }
            finally
            {
                // Released in finally so that an exception from ProcessFileInternal cannot leave
                // the slot taken and block every later job.
                printingSemaphore.Release();
                Log.Debug("Semaphore released for: {File}", Path.GetFileName(pdfPath));
            }
        }

        /// <summary>
        /// A missing printer name or a missing file returns false without touching the breaker;
        /// only an unavailable printer, exhausted print retries or an exception count as failures.
        /// The method returns true once the print call has succeeded, even when the later delete
        /// fails.
        /// </summary>
        private async Task<bool> ProcessFileInternal(string pdfPath, string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                Log.Warning("No printer specified for file: {File}", pdfPath);
                return false;
            }

            // Exceptions rethrown by PrintWithIntelligentRetry (spooler not running, non-transient
            // errors) land in the catch below and count as one breaker failure.
            try
            {
                // Prüfe, ob Datei existiert
                if (!File.Exists(pdfPath))
                {
                    Log.Warning("PDF file not found: {File}", pdfPath);
                    return false;
                }

                // Prüfe Drucker-Verfügbarkeit
                if (!await VerifyPrinterAvailableAsync(printerName))
                {
                    Log.Error("Printer not available: {Printer}", printerName);
                    circuitBreaker.RecordFailure();
                    return false;
                }

                Log.Information("Printing {File} to {Printer}", Path.GetFileName(pdfPath), printerName);

                // Print mit intelligenter Retry-Logik
                if (await PrintWithIntelligentRetry(pdfPath, printerName))
                {
                    circuitBreaker.RecordSuccess();
                    Log.Information("Print job successfully sent for: {File}", Path.GetFileName(pdfPath));
                    
                    // Warte berechnete Zeit für den Druckdurchlauf
                    int delay = CalculateSpoolDelay(pdfPath);
                    await Task.Delay(delay);

                    // Lösche Datei mit exponential backoff
                    if (!await DeleteFileWithExponentialBackoff(pdfPath))
                    {
                        Log.Warning("Could not delete file after printing: {File}", Path.GetFileName(pdfPath));
                    }
                    return true;
                }
                else
                {
                    circuitBreaker.RecordFailure();
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error processing file: {File}", pdfPath);
                circuitBreaker.RecordFailure();
                return false;
            }
        }

        /// <summary>
        /// Makes up to three attempts, waiting 1 s after the first failure and 2 s after the
        /// second; a third failure returns false without waiting. Catch order matters: error 1722
        /// is matched by its own filter first and rethrown, so it is not retried, and
        /// TimeoutException is handled by its own branch before the general transient one.
        /// </summary>
        private async Task<bool> PrintWithIntelligentRetry(string pdfPath, string printerName)
        {
            const int MaxRetries = 3;
            int retryCount = 0;
            TimeSpan delay = TimeSpan.FromSeconds(1);

            while (retryCount < MaxRetries)
            {
                try
                {
                    // Berechne Timeout basierend auf Dateigröße
                    var printingOptions = new PrintingOptions(printerName, pdfPath);
                    // The timeout is recalculated on every attempt from the file's current size.
                    var timeout = CalculatePrintTimeout(pdfPath);
                    await pdfPrinter.Print(printingOptions, timeout);
                    return true;
                }
                catch (TimeoutException ex)
                {
                    retryCount++;
                    Log.Warning(ex, "Print timeout (attempt {Retry}/{MaxRetries}): {File}", 
                        retryCount, MaxRetries, Path.GetFileName(pdfPath));
                    
                    if (retryCount < MaxRetries)
                    {
                        await Task.Delay(delay);
                        delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2); // Exponential backoff
                    }
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 1722) // RPC_S_SERVER_UNAVAILABLE
                {
                    // A stopped spooler ends the retries at once, and the exception propagates to
                    // the catch in ProcessFileInternal.
                    Log.Error("Print spooler service not running");
                    throw; // Nicht erneut versuchen
                }
                catch (Exception ex) when (IsTransientError(ex))
                {
                    retryCount++;
                    Log.Warning(ex, "Transient error (attempt {Retry}/{MaxRetries}): {File}", 
                        retryCount, MaxRetries, Path.GetFileName(pdfPath));
                    
                    if (retryCount < MaxRetries)
                    {
                        await Task.Delay(delay);
                        delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
                    }
                }
                catch (Exception ex)
                {
                    // Anything IsTransientError rejects is rethrown without a retry.
                    Log.Error(ex, "Non-transient error printing: {File}", pdfPath);
                    throw; // Nicht erneut versuchen bei nicht-transienten Fehlern
                }
            }

            return false;
        }

        /// <summary>
        /// Makes up to five delete attempts. After each locked-file result it waits 1, 2, 4 and
        /// then 8 seconds, so the 30-second cap is not reached with this retry count. An exception
        /// other than IOException from TryDeleteFile stops the loop and returns false at once.
        /// </summary>
        private async Task<bool> DeleteFileWithExponentialBackoff(string pdfPath)
        {
            const int MaxRetries = 5;
            int retryCount = 0;
            TimeSpan delay = TimeSpan.FromSeconds(1);

            while (retryCount < MaxRetries)
            {
                try
                {
                    if (await TryDeleteFile(pdfPath))
                    {
                        Log.Information("File deleted after printing: {File}", Path.GetFileName(pdfPath));
                        return true;
                    }

                    retryCount++;
                    if (retryCount < MaxRetries)
                    {
                        Log.Debug("File still locked, retry {Retry}/{MaxRetries} in {Delay}s: {File}", 
                            retryCount, MaxRetries, delay.TotalSeconds, Path.GetFileName(pdfPath));
                        
                        await Task.Delay(delay);
                        delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30)); // Max 30s
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error deleting file: {File}", pdfPath);
                    return false;
                }
            }

            Log.Warning("Could not delete file after {Retries} attempts: {File}", 
                MaxRetries, Path.GetFileName(pdfPath));
            return false;
        }

        /// <summary>
        /// Opening the file with FileShare.None fails with IOException while any other handle is
        /// open, so a file still held by the printing step reads as locked and yields false. A
        /// missing file also raises an IOException subtype and therefore counts as locked. Other
        /// exceptions, such as UnauthorizedAccessException, leave the task and reach the caller's
        /// catch.
        /// </summary>
        private async Task<bool> TryDeleteFile(string filePath)
        {
            // Versuche Datei zu öffnen um Lock zu prüfen
            return await Task.Run(() =>
            {
                try
                {
                    using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // Datei ist nicht gesperrt, kann gelöscht werden
                    }
                    // The stream is closed before Delete, so another process can open the file in
                    // between; Delete then throws IOException and this also returns false.
                    File.Delete(filePath);
                    return true;
                }
                catch (IOException)
                {
                    // Datei ist gesperrt
                    return false;
                }
            });
        }

        /// <summary>
        /// Runs on a pool thread because the System.Drawing printer queries are synchronous. The
        /// name must exactly match one of the installed printer names (ordinal, case-sensitive
        /// comparison). Any exception from the query is logged and reported as an unavailable
        /// printer.
        /// </summary>
        private async Task<bool> VerifyPrinterAvailableAsync(string printerName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Prüfen ob Drucker existiert
                    if (!System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName))
                    {
                        return false;
                    }

                    var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
                    // && binds tighter than ||, so this evaluates as (valid and not default) or
                    // default: a valid printer passes, and the default printer passes whether or
                    // not IsValid is true.
                    return settings.IsValid && !settings.IsDefaultPrinter || settings.IsDefaultPrinter;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error verifying printer: {Printer}", printerName);
                    return false;
                }
            });
        }

        /// <summary>
        /// Example: a 10 MB file gives 30 + 20 = 50 s. From 135 MB upward (30 + 270 = 300 s) the
        /// result stays at the 5-minute cap. If the file cannot be read, for instance because it no
        /// longer exists, 60 s is used.
        /// </summary>
        private TimeSpan CalculatePrintTimeout(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                const double bytesPerMB = 1024.0 * 1024.0;
                
                // 30s Basis + 2s pro MB
                var fileSizeMB = fileInfo.Length / bytesPerMB;
                var baseTimeout = TimeSpan.FromSeconds(30);
                var additionalTimeout = TimeSpan.FromSeconds(Math.Max(fileSizeMB * 2, 0));
                
                var totalTimeout = baseTimeout.Add(additionalTimeout);
                
                // Limitiere auf maximal 5 Minuten
                var result = totalTimeout > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : totalTimeout;
                
                Log.Debug("Calculated print timeout for {File} ({Size:F2}MB): {Timeout}s", 
                    Path.GetFileName(filePath), fileSizeMB, result.TotalSeconds);
                
                return result;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error calculating timeout for {File}, using default 60s", filePath);
                return TimeSpan.FromSeconds(60); // Default
            }
        }

        /// <summary>
        /// Example: a 4 MB file gives 2000 + 2000 = 4000 ms, a 16 MB file reaches 10000 ms, and
        /// larger files stay at that cap. A file that has vanished before this call falls back to
        /// 3000 ms.
        /// </summary>
        private int CalculateSpoolDelay(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                const double bytesPerMB = 1024.0 * 1024.0;
                
                // Basis-Verzögerung: 2s + 0.5s pro MB (2s Minimum, 10s Maximum)
                var fileSizeMB = fileInfo.Length / bytesPerMB;
                var baseDelay = 2000; // 2s Basis für OS-Spooling
                var additionalDelay = fileSizeMB * 500; // 0.5s pro MB
                
                // The cast truncates fractions of a millisecond; for example, 1.001 MB gives
                // 2500.5, which becomes 2500.
                var totalDelay = (int)(baseDelay + additionalDelay);
                var result = Math.Min(totalDelay, 10000); // Max 10 Sekunden
                
                Log.Debug("Calculated spool delay for {File} ({Size:F2}MB): {Delay}ms", 
                    Path.GetFileName(filePath), fileSizeMB, result);
                
                return result;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error calculating spool delay for {File}, using default 3000ms", filePath);
                return 3000; // Default 3 Sekunden
            }
        }

        /// <summary>
        /// IOException covers subclasses such as FileNotFoundException, so a file that disappears
        /// during printing is retried rather than rethrown.
        /// </summary>
        private bool IsTransientError(Exception ex)
        {
            // Transiente Fehler die erneut versucht werden sollten
            return ex is IOException or UnauthorizedAccessException or TimeoutException ||
                   (ex is Win32Exception win32Ex && 
                    (win32Ex.NativeErrorCode == 5 ||    // Access denied
                     win32Ex.NativeErrorCode == 32 ||   // The process cannot access the file
                     win32Ex.NativeErrorCode == 1722)); // RPC server unavailable
        }

        /// <summary>
        /// Disposes only the semaphore and does not wait for the active jobs it logs; every call
        /// after the first does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                Log.Information("Disposing ImprovedPrinterService with {Count} active operations", activeOperations.Count);
                
                printingSemaphore?.Dispose();
                disposed = true;
                
                Log.Debug("ImprovedPrinterService disposed");
            }
        }
    }
}
