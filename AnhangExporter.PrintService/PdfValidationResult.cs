namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Result of PDF validation
    /// </summary>
    public class PdfValidationResult
    {
        public bool IsValid { get; set; }
        /// <summary>
        /// Set only for a wrong PDF header; it is meaningful only when IsValid is false.
        /// </summary>
        public bool IsRepairable { get; set; }
        public string ErrorMessage { get; set; }
    }
}
