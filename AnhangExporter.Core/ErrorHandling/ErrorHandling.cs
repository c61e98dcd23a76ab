/*
 * Defines immutable records for error handling: a result whose factory methods pair each recovery
 * action with whether work can continue, a context describing the failing operation with its
 * timestamp filled in at creation, and aggregate statistics with an all-zero starting value.
 */
namespace AnhangExporter.Core.ErrorHandling;

public record ErrorHandlingResult(
    bool CanContinue,
    RecoveryAction RecommendedAction,
    string Message,
    TimeSpan? RetryAfter = null,
    Exception? OriginalException = null)
{
    /// <summary>
    /// Create successful result
    /// </summary>
    public static ErrorHandlingResult Success(string message = "Error handled successfully")
    {
        // Success and Retry set CanContinue to true, while Stop and Restart set it to false, so
        // callers can branch on CanContinue alone and read RecommendedAction for detail.
        return new ErrorHandlingResult(
            CanContinue: true,
            RecommendedAction: RecoveryAction.Continue,
            Message: message);
    }
    
    /// <summary>
    /// Create retry result
    /// </summary>
    public static ErrorHandlingResult Retry(TimeSpan delay, string message = "Retry recommended")
    {
        // Only this factory sets RetryAfter; the others leave it null.
        return new ErrorHandlingResult(
            CanContinue: true,
            RecommendedAction: RecoveryAction.Retry,
            Message: message,
            RetryAfter: delay);
    }
    
    /// <summary>
    /// Create stop result
    /// </summary>
    public static ErrorHandlingResult Stop(string message, Exception? originalException = null)
    {
        // Only Stop carries the exception; the other factories leave OriginalException null.
        return new ErrorHandlingResult(
            CanContinue: false,
            RecommendedAction: RecoveryAction.Stop,
            Message: message,
            OriginalException: originalException);
    }
    
    /// <summary>
    /// Create restart result
    /// </summary>
    public static ErrorHandlingResult Restart(string message = "Service restart required")
    {
        return new ErrorHandlingResult(
            CanContinue: false,
            RecommendedAction: RecoveryAction.RestartService,
            Message: message);
    }
}

public record ErrorContext(
    string Operation,
    string? FilePath = null,
    int AttemptNumber = 1,
    DateTime Timestamp = default,
    object? AdditionalData = null)
{
    /// <summary>
    /// An omitted Timestamp arrives as default(DateTime) and is replaced by the current UTC time at
    /// construction; any other passed value is kept unchanged.
    /// </summary>
    public DateTime Timestamp { get; init; } = Timestamp == default ? DateTime.UtcNow : Timestamp;
}

public record ErrorStatistics(
    int TotalErrors,
    int RecoveredErrors,
    int FatalErrors,
    DateTime? LastError,
    Type? MostCommonExceptionType,
    double RecoveryRate)
{
    /// <summary>
    /// Each access builds a new instance; zero counts, a zero RecoveryRate and null LastError and
    /// MostCommonExceptionType mean no errors have been recorded.
    /// </summary>
    public static ErrorStatistics Empty => new ErrorStatistics(0, 0, 0, null, null, 0.0);
}
