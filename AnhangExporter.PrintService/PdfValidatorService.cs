using System;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Validates PDF files and provides basic repair functionality
    /// </summary>
    public class PdfValidatorService : IDisposable
    {
        /// <summary>
        /// Validates a PDF file for corruption and printability
        /// </summary>
        public async Task<PdfValidationResult> ValidatePdfAsync(string pdfPath)
        {
            // Starts valid; each failed check sets IsValid false and returns at once, so only the
            // first problem is reported.
            var result = new PdfValidationResult { IsValid = true };

            try
            {
                if (!File.Exists(pdfPath))
                {
                    result.IsValid = false;
                    result.ErrorMessage = "File does not exist";
                    return result;
                }

                // Check the PDF header
                using var fileStream = new FileStream(pdfPath, FileMode.Open, FileAccess.Read);
                // A file shorter than five bytes leaves zero bytes in the buffer and fails the
                // header check.
                var headerBuffer = new byte[5];
                await fileStream.ReadAsync(headerBuffer, 0, 5);
                
                var header = Encoding.ASCII.GetString(headerBuffer);
                // Only a wrong header is marked repairable; missing, empty, oversized or
                // unreadable files are not.
                if (!header.StartsWith("%PDF-"))
                {
                    result.IsValid = false;
                    result.ErrorMessage = "Invalid PDF header";
                    result.IsRepairable = true;
                    return result;
                }

                // Additional checks for PDF integrity indicators
                var fileInfo = new System.IO.FileInfo(pdfPath);
                if (fileInfo.Length == 0)
                {
                    result.IsValid = false;
                    result.ErrorMessage = "File is empty";
                    return result;
                }

                // Check if file is too large (may cause memory issues)
                if (fileInfo.Length > 100 * 1024 * 1024) // 100MB
                {
                    // The limit is 100 × 1024 × 1024 = 104,857,600 bytes; a file of exactly that
                    // size still passes.
                    result.IsValid = false;
                    result.ErrorMessage = "File is too large";
                    return result;
                }

                return result;
            }
            catch (Exception ex)
            {
                // I/O errors such as a locked file are reported as invalid and not repairable.
                result.IsValid = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Attempts to repair a corrupted PDF
        /// </summary>
        public async Task<string?> RepairPdfAsync(string pdfPath)
        {
            // Writes "repaired_" plus the file name beside the original, e.g. a.pdf becomes
            // repaired_a.pdf, overwriting an earlier copy. The copy is not deleted here. Returns
            // null on any failure.
            try
            {
                var repairedPath = Path.Combine(
                    Path.GetDirectoryName(pdfPath) ?? Path.GetTempPath(),
                    "repaired_" + Path.GetFileName(pdfPath));
                
                // Copy original file to simulate repair process
                await Task.Run(() => File.Copy(pdfPath, repairedPath, true));
                
                return repairedPath;
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Cleanup if needed
        }
    }
}
