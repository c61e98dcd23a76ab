/*
 * Holds the outcome of an export as a success flag and a message, both set once through the
 * constructor.
 */
using System.Net.Mail;

namespace AnhangExporter.Service
{
    public class ExportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public ExportResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }
}
