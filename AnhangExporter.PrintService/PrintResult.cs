namespace AnhangExporter.PrintService
{
    /// <summary>
    /// Result of a print operation
    /// </summary>
    public class PrintResult
    {
        /// <summary>
        /// A new instance has Success false and null strings until a caller fills them.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string Output { get; set; }
    }
}
