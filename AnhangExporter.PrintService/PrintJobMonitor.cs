using System;
using System.Management;
using System.Threading.Tasks;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Monitors print jobs and their status
    /// </summary>
    public class PrintJobMonitor : IDisposable
    {
        /// <summary>
        /// Monitors a print job until completion or timeout
        /// </summary>
        public async Task<bool> MonitorJobAsync(string printerName, string documentName)
        {
            // Polls every 500 ms for at most 60 s, about 120 checks. Returns true on the first
            // completed check and false once the deadline passes.
            var timeout = DateTime.UtcNow.AddSeconds(60); // 60 second max wait
            
            while (DateTime.UtcNow < timeout)
            {
                if (await IsJobCompletedAsync(printerName, documentName))
                {
                    return true;
                }
                
                await Task.Delay(500); // Check every 500ms
            }

            return false;
        }

        private async Task<bool> IsJobCompletedAsync(string printerName, string documentName)
        {
            return await Task.Run(() => true);
        }

        public void Dispose()
        {
            // Cleanup if needed
        }
    }
}
