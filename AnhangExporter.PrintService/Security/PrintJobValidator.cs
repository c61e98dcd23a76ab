/*
 * Checks a file before it is accepted for printing and reports the outcome in a ValidationResult.
 * ValidateFileAsync runs the stages in a fixed order: extension, size, opening for read, PDF
 * header plus configured regex patterns, then an optional PDF keyword scan. It stops at the first
 * stage that returns false, and every failing stage records its reason through Fail, so the result
 * holds only the first failure. Most keyword findings add warnings rather than failing the file. A
 * file that passes gets a lowercase hex SHA-256 checksum and a UTC validation time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Serilog;

namespace AnhangExporter.PrintService.Security
{
    public class PrintJobValidator
    {
        /// <summary>
        /// Size limit in bytes, converted from megabytes; the default 100 MB becomes 104,857,600
        /// bytes.
        /// </summary>
        private readonly long maxFileSizeBytes;
        private readonly string[] allowedExtensions;
        private readonly string[] blockedPatterns;
        private readonly bool enableContentValidation;

        /// <summary>
        /// A null config falls back to a fresh PrintJobValidatorConfig with its defaults.
        /// </summary>
        public PrintJobValidator(PrintJobValidatorConfig config = null)
        {
            config ??= new PrintJobValidatorConfig();
            maxFileSizeBytes = config.MaxFileSizeMB * 1024L * 1024L;
            // Null arrays become ".pdf" only and no patterns. The file's extension is lowercased
            // before the lookup, so entries must be lowercase and include the dot to ever match.
            allowedExtensions = config.AllowedExtensions ?? new[] { ".pdf" };
            blockedPatterns = config.BlockedPatterns ?? Array.Empty<string>();
            enableContentValidation = config.EnableContentValidation;
        }

        public async Task<ValidationResult> ValidateFileAsync(string filePath)
        {
            // The result starts valid; only Fail turns it false.
            var result = new ValidationResult { IsValid = true };

            try
            {
                if (!File.Exists(filePath))
                    return Fail(result, "File does not exist");

                var fileInfo = new FileInfo(filePath);

                if (!ValidateFileExtension(fileInfo, result)) return result;
                if (!ValidateFileSize(fileInfo, result)) return result;
                if (!await ValidateFileAccessAsync(filePath, result)) return result;
                if (!await ValidateFileIntegrityAsync(filePath, result)) return result;

                // The content scan runs only when enabled, and only a suspicious-pattern hit makes
                // it fail.
                if (enableContentValidation &&
                    !await ValidatePdfContentAsync(filePath, result))
                {
                    return result;
                }

                // The checksum is taken last, reopening the file, so it exists only for files that
                // passed every stage.
                result.FileChecksum = await CalculateChecksumAsync(filePath);
                result.ValidationTime = DateTime.UtcNow;

                Log.Debug("File validation successful: {File}", Path.GetFileName(filePath));
                return result;
            }
            catch (Exception ex)
            {
                // Anything the stages do not catch themselves, such as a failing checksum read, is
                // turned into a failure carrying the exception message.
                Log.Error(ex, "Error validating file: {File}", filePath);
                return Fail(result, "Validation error: " + ex.Message);
            }
        }

        // ---------------------------
        // VALIDIERUNGSSTUFEN
        // ---------------------------

        private bool ValidateFileExtension(FileInfo fileInfo, ValidationResult result)
        {
            // Extension includes the dot, so "Report.PDF" gives ".pdf". A name with no dot gives
            // an empty string, which the default list rejects.
            string extension = fileInfo.Extension.ToLowerInvariant();

            if (!allowedExtensions.Contains(extension))
                return Fail(result, $"File extension '{extension}' is not allowed").IsValid;

            if (HasDoubleExtension(fileInfo.Name))
                return Fail(result, "Suspicious double extension detected").IsValid;

            return true;
        }

        private bool ValidateFileSize(FileInfo fileInfo, ValidationResult result)
        {
            // The message uses integer division, so a file of 150.5 MB is reported as 150MB.
            if (fileInfo.Length > maxFileSizeBytes)
                return Fail(result,
                    $"File size {fileInfo.Length / 1024 / 1024}MB exceeds maximum {maxFileSizeBytes / 1024 / 1024}MB").IsValid;

            // Zero-length files are rejected even though they are under the limit.
            if (fileInfo.Length == 0)
                return Fail(result, "File is empty").IsValid;

            return true;
        }

        private async Task<bool> ValidateFileAccessAsync(string filePath, ValidationResult result)
        {
            // The stream is opened and closed at once, only to probe access. With FileShare.Read,
            // a file another process holds open for writing raises IOException.
            return await Task.Run(() =>
            {
                try
                {
                    using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    Fail(result, "Insufficient permissions to access file");
                    return false;
                }
                catch (IOException)
                {
                    Fail(result, "File is locked or in use");
                    return false;
                }
            });
        }

        /// <summary>
        /// Reports a file as invalid when it lacks the PDF signature or matches a configured
        /// blocked pattern.
        /// </summary>
        private async Task<bool> ValidateFileIntegrityAsync(string filePath, ValidationResult result)
        {
            try
            {
                // Up to ten bytes are read, but IsPdfHeader looks only at the first five.
                var header = await ReadFileHeaderAsync(filePath, 10);
                if (!IsPdfHeader(header))
                    return Fail(result, "File does not appear to be a valid PDF").IsValid;

                if (await ContainsBlockedPatternsAsync(filePath))
                    return Fail(result, "File contains blocked content patterns").IsValid;

                return true;
            }
            catch (Exception ex)
            {
                // Unlike the content stage, a read error here fails the file.
                Log.Warning(ex, "Error checking file integrity: {File}", filePath);
                return Fail(result, "File integrity could not be verified").IsValid;
            }
        }

        private async Task<bool> ValidatePdfContentAsync(string filePath, ValidationResult result)
        {
            try
            {
                // The whole file is loaded into memory; the size stage has already capped how
                // large it can be.
                var content = await File.ReadAllBytesAsync(filePath);

                // JavaScript, embedded files and external references only add warnings; the file
                // stays valid.
                if (ContainsJavaScript(content))
                {
                    result.Warnings.Add("PDF contains JavaScript which may pose security risks");
                    Log.Warning("PDF contains JavaScript: {File}", Path.GetFileName(filePath));
                }

                if (ContainsEmbeddedFiles(content))
                {
                    result.Warnings.Add("PDF contains embedded files");
                    Log.Warning("PDF contains embedded files: {File}", Path.GetFileName(filePath));
                }

                if (ContainsExternalReferences(content))
                    result.Warnings.Add("PDF contains external references");

                if (ContainsSuspiciousPatterns(content))
                    return Fail(result, "PDF contains suspicious patterns").IsValid;

                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error validating PDF content: {File}", filePath);
                result.Warnings.Add("Could not perform deep content validation");
                return true; // Continue despite content validation failure
            }
        }

        // ---------------------------
        // SICHERHEITSPRÜFUNGEN
        // ---------------------------

        private bool HasDoubleExtension(string fileName)
        {
            // Splitting "invoice.exe.pdf" gives ["invoice", "exe", "pdf"]. Every part except the
            // last is checked, including the base name, so "exe.report.pdf" is flagged too. Names
            // with fewer than two dots are never flagged.
            var parts = fileName.Split('.');
            if (parts.Length < 3)
                return false;

            var suspicious = new[] { "exe", "scr", "bat", "cmd", "com", "pif", "vbs", "js" };

            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (suspicious.Contains(parts[i].ToLowerInvariant()))
                    return true;
            }

            return false;
        }

        private async Task<byte[]> ReadFileHeaderAsync(string filePath, int bytes)
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // The buffer is capped at the file length, so a three-byte file yields three bytes and
            // fails the header check.
            byte[] buffer = new byte[Math.Min(bytes, stream.Length)];
            await stream.ReadAsync(buffer, 0, buffer.Length);
            return buffer;
        }

        private bool IsPdfHeader(byte[] header)
        {
            if (header.Length < 5)
                return false;

            // The first five bytes are decoded as ASCII and must read exactly "%PDF-".
            return Encoding.ASCII.GetString(header, 0, Math.Min(5, header.Length)).StartsWith("%PDF-");
        }

        private async Task<bool> ContainsBlockedPatternsAsync(string filePath)
        {
            // With no patterns configured, the file is not read as text at all.
            if (blockedPatterns == null || blockedPatterns.Length == 0)
                return false;

            string text = await File.ReadAllTextAsync(filePath, Encoding.UTF8);

            foreach (var pattern in blockedPatterns)
            {
                // Each entry is treated as a regular expression and matched case-insensitively
                // against the whole file decoded as UTF-8. The first match stops the scan and logs
                // that pattern.
                if (Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase))
                {
                    Log.Warning("Blocked pattern found in file: {Pattern}", pattern);
                    return true;
                }
            }

            return false;
        }

        private bool ContainsJavaScript(byte[] content)
        {
            // Matching is done on raw bytes and is case-sensitive; any one of the three keywords
            // is enough.
            return new[]
            {
                Encoding.ASCII.GetBytes("/JavaScript"),
                Encoding.ASCII.GetBytes("/JS"),
                Encoding.ASCII.GetBytes("/S /JavaScript")
            }.Any(pattern => ContainsBytePattern(content, pattern));
        }

        private bool ContainsEmbeddedFiles(byte[] content)
        {
            return new[]
            {
                Encoding.ASCII.GetBytes("/EmbeddedFiles"),
                Encoding.ASCII.GetBytes("/Filespec"),
                Encoding.ASCII.GetBytes("/Type /Filespec")
            }.Any(pattern => ContainsBytePattern(content, pattern));
        }

        private bool ContainsExternalReferences(byte[] content)
        {
            return new[]
            {
                Encoding.ASCII.GetBytes("/URI"),
                Encoding.ASCII.GetBytes("/GoToR"),
                Encoding.ASCII.GetBytes("/Launch")
            }.Any(pattern => ContainsBytePattern(content, pattern));
        }

        private bool ContainsSuspiciousPatterns(byte[] content)
        {
            // Each keyword counts once, however often it occurs. A file with /OpenAction, /Names
            // and /AcroForm reaches 3 and fails, while one with only two of the five passes. "/AA"
            // also matches any longer name that starts with those bytes.
            var patterns = new[]
            {
                Encoding.ASCII.GetBytes("/OpenAction"),
                Encoding.ASCII.GetBytes("/AA"),
                Encoding.ASCII.GetBytes("/Names"),
                Encoding.ASCII.GetBytes("/AcroForm"),
                Encoding.ASCII.GetBytes("/XFA")
            };

            var count = patterns.Count(pattern => ContainsBytePattern(content, pattern));
            return count >= 3;
        }

        private bool ContainsBytePattern(byte[] haystack, byte[] needle)
        {
            // A plain sliding comparison. When the needle is longer than the haystack, the loop
            // never runs and the result is false.
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                    return true;
            }

            return false;
        }

        private async Task<string> CalculateChecksumAsync(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);

            // The hash runs on the thread pool; the stream and hasher are disposed only after the
            // await completes.
            byte[] hash = await Task.Run(() => sha256.ComputeHash(stream));
            // Gives 64 lowercase hex characters with the separators removed.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Overwrites any earlier reason and returns the same instance, so callers can return its
        /// IsValid, which is then always false.
        /// </summary>
        private ValidationResult Fail(ValidationResult result, string reason)
        {
            result.IsValid = false;
            result.FailureReason = reason;
            Log.Warning("File validation failed: {Reason}", reason);
            return result;
        }
    }

    /// <summary>
    /// FileChecksum and ValidationTime stay unset unless every stage passed. Warnings can be
    /// present on both valid and invalid results.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string FailureReason { get; set; }
        public string FileChecksum { get; set; }
        public List<string> Warnings { get; set; } = new();
        public DateTime ValidationTime { get; set; }
    }

    public class PrintJobValidatorConfig
    {
        /// <summary>
        /// Defaults used when a caller supplies no config or leaves properties untouched.
        /// </summary>
        public long MaxFileSizeMB { get; set; } = 100;
        public string[] AllowedExtensions { get; set; } = { ".pdf" };
        public string[] BlockedPatterns { get; set; } = Array.Empty<string>();
        public bool EnableContentValidation { get; set; } = true;
    }
}
