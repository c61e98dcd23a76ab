namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Interface for centralized error handling and recovery actions
/// </summary>
public interface IErrorHandler
{
    /// <summary>
    /// Handle an exception with automatic recovery actions
    /// </summary>
    /// <param name="exception">The exception that occurred</param>
    /// <param name="context">Context information about where the error occurred</param>
    /// <returns>Result of the error handling and recovery actions</returns>
    Task<ErrorHandlingResult> HandleErrorAsync(Exception exception, ErrorContext context);

    /// <summary>
    /// Register a custom error handler for specific exception types
    /// </summary>
    /// <typeparam name="T">Exception type to handle</typeparam>
    /// <param name="handler">Function to handle the exception</param>
    void RegisterHandler<T>(Func<T, ErrorContext, Task<ErrorHandlingResult>> handler) where T : Exception;

    /// <summary>
    /// Get error statistics and health information
    /// </summary>
    /// <returns>Current error statistics</returns>
    ErrorStatistics GetStatistics();

    /// <summary>
    /// Clear error statistics
    /// </summary>
    void ClearStatistics();
}
