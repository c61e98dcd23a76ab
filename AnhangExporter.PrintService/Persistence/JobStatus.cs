namespace AnhangExporter.PrintService.Persistence
{
    /// <summary>
    /// Represents the status of a print job
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Unknown status
        /// </summary>
        Unknown,

        /// <summary>
        /// Job is queued and waiting to be processed
        /// </summary>
        Pending,

        /// <summary>
        /// Job is currently being processed
        /// </summary>
        Processing,

        /// <summary>
        /// Job completed successfully
        /// </summary>
        Completed,

        /// <summary>
        /// Job failed during processing
        /// </summary>
        Failed,

        /// <summary>
        /// Job was cancelled by user or system
        /// </summary>
        Cancelled,

        /// <summary>
        /// Job is in retry state (failed but will be retried)
        /// </summary>
        PendingRetry
    }
}
