namespace AnhangExporter.PrintService.Persistence
{
    /// <summary>
    /// Represents the priority level of a print job
    /// </summary>
    public enum JobPriority
    {
        /// <summary>
        /// Low priority job
        /// </summary>
        Low,

        /// <summary>
        /// Normal priority job
        /// </summary>
        Normal,

        /// <summary>
        /// High priority job
        /// </summary>
        High,

        /// <summary>
        /// Urgent priority job
        /// </summary>
        Urgent
    }
}
