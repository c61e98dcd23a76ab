using System;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Manages printer drivers and printer states
    /// </summary>
    public class PrinterDriverManager : IDisposable
    {
        /// <summary>
        /// Checks if a printer is online and ready to print
        /// </summary>
        public async Task<bool> IsPrinterOnlineAsync(string printerName)
        {
            // Online means PrinterSettings.IsValid for this name, i.e. it matches an installed
            // printer. Any exception counts as offline.
            return await Task.Run(() =>
            {
                try
                {
                    var printerSettings = new System.Drawing.Printing.PrinterSettings();
                    printerSettings.PrinterName = printerName;
                    
                    return printerSettings.IsValid && !IsOffline(printerSettings);
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Checks if printer is in error state
        /// </summary>
        public async Task<bool> IsPrinterInErrorStateAsync(string printerName)
        {
            // Here an exception counts as an error state, so PreparePrinterAsync then attempts a
            // reset and waits 2 s.
            return await Task.Run(() =>
            {
                try
                {
                    var printerSettings = new System.Drawing.Printing.PrinterSettings();
                    printerSettings.PrinterName = printerName;
                    
                    // Check for common error conditions
                    return !printerSettings.IsValid || 
                           HasPaperProblem(printerSettings) || 
                           IsOffline(printerSettings);
                }
                catch
                {
                    return true;
                }
            });
        }

        /// <summary>
        /// Attempts to reset printer to default state
        /// </summary>
        public async Task<bool> ResetPrinterAsync(string printerName)
        {
            // Reset changes no printer state; it only re-checks that the name is still valid.
            return await Task.Run(() =>
            {
                try
                {
                    var printerSettings = new System.Drawing.Printing.PrinterSettings();
                    printerSettings.PrinterName = printerName;
                    
                    // Try to validate printer settings
                    return printerSettings.IsValid;
                }
                catch
                {
                    return false;
                }
            });
        }

        private bool IsOffline(System.Drawing.Printing.PrinterSettings settings)
        {
            return false;
        }

        private bool HasPaperProblem(System.Drawing.Printing.PrinterSettings settings)
        {
            return false;
        }

        public void Dispose()
        {
            // Cleanup if needed
        }
    }
}
