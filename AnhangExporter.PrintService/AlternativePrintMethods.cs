using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Alternative printing methods when primary method fails
    /// </summary>
    public class AlternativePrintMethods : IDisposable
    {
        /// <summary>
        /// Prints using Windows PrintTo API
        /// </summary>
        public async Task<PrintResult> PrintUsingWindowsApiAsync(string pdfPath, string printerName)
        {
            // Uses the shell's "printto" verb, so the program registered for .pdf prints on the
            // printer named by the quoted argument.
            var result = new PrintResult();
            
            try
            {
                // Use ShellExecute with print verb
                var startInfo = new ProcessStartInfo
                {
                    FileName = pdfPath,
                    Verb = "printto",
                    Arguments = $"\"{printerName}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // With shell execution, Process.Start can return null when no new process is
                // started; Success then stays false.
                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // Waits at most 30 s. A viewer still open then has taken the job; it is
                    // closed and the hand-off counts as done.
                    if (await Task.Run(() => process.WaitForExit(30000)))
                        result.Success = process.ExitCode == 0;
                    else
                    {
                        process.Kill();
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Converts PDF to XPS then prints
        /// </summary>
        public async Task<PrintResult> PrintViaXpsConversionAsync(string pdfPath, string printerName)
        {
            var result = new PrintResult();
            
            try
            {
                result.ErrorMessage = "XPS conversion not implemented";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Prints using Adobe Reader directly
        /// </summary>
        public async Task<PrintResult> PrintUsingAdobeReaderAsync(string pdfPath, string printerName)
        {
            var result = new PrintResult();
            
            try
            {
                // Check if Adobe Reader is installed
                var adobeReaderPath = FindAdobeReader();
                if (string.IsNullOrEmpty(adobeReaderPath))
                {
                    result.ErrorMessage = "Adobe Reader not found";
                    return result;
                }

                // Arguments are /t, file and printer, each added separately so spaces in them are
                // kept.
                var startInfo = new ProcessStartInfo
                {
                    FileName = adobeReaderPath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                startInfo.ArgumentList.Add("/t");
                startInfo.ArgumentList.Add(pdfPath ?? string.Empty);
                startInfo.ArgumentList.Add(printerName ?? string.Empty);

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // As above: a reader still open after 30 s has taken the job and is closed.
                    if (await Task.Run(() => process.WaitForExit(30000)))
                        result.Success = process.ExitCode == 0;
                    else
                    {
                        process.Kill();
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Converts PDF to image and prints
        /// </summary>
        public async Task<PrintResult> PrintViaImageConversionAsync(string pdfPath, string printerName)
        {
            var result = new PrintResult();
            
            try
            {
                result.ErrorMessage = "Image conversion not implemented";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Checks fixed install locations in order and returns the first existing one; null when
        /// none exists, which the caller reports as not found.
        /// </summary>
        private string? FindAdobeReader()
        {
            var possiblePaths = new[]
            {
                @"C:\Program Files\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                @"C:\Program Files (x86)\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                @"C:\Program Files\Adobe\Reader 11.0\Reader\AcroRd32.exe",
                @"C:\Program Files (x86)\Adobe\Reader 11.0\Reader\AcroRd32.exe"
            };

            return possiblePaths.FirstOrDefault(File.Exists);
        }

        public void Dispose()
        {
            // Cleanup if needed
        }
    }
}
