// Stand-in for the package PDFtoPrinter (not served by the registry here): only the members the
// print service calls. A PDF is printed through CUPS with `lp -d PRINTER FILE`.
using System.Diagnostics;

namespace PDFtoPrinter
{
    public class PrintingOptions(string printerName, string filePath)
    {
        public string PrinterName { get; } = printerName;
        public string FilePath { get; } = filePath;
    }

    public class PDFtoPrinterPrinter(int maxConcurrentPrints)
    {
        private readonly SemaphoreSlim _slots = new(maxConcurrentPrints, maxConcurrentPrints);

        public PDFtoPrinterPrinter() : this(1)
        {
        }

        /// <summary>Waits until lp has handed the file to the printer queue, at most the timeout (default 1 minute).</summary>
        public async Task Print(PrintingOptions options, TimeSpan? timeout = null)
        {
            await _slots.WaitAsync();
            try
            {
                using var lp = Process.Start(new ProcessStartInfo("lp", $"-d \"{options.PrinterName}\" \"{options.FilePath}\"")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                })!;
                var error = lp.StandardError.ReadToEndAsync();
                if (!await Task.Run(() => lp.WaitForExit((int)(timeout ?? TimeSpan.FromMinutes(1)).TotalMilliseconds)))
                {
                    lp.Kill();
                    throw new TimeoutException($"lp did not finish printing {options.FilePath} in time");
                }
                if (lp.ExitCode != 0)
                    throw new InvalidOperationException($"lp failed ({lp.ExitCode}): {await error}");
            }
            finally
            {
                _slots.Release();
            }
        }
    }
}
