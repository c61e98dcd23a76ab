namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Known error patterns for classification and handling
/// </summary>
internal enum ErrorPattern
{
    /// <summary>
    /// Zero value, so a default ErrorPattern is Unknown.
    /// </summary>
    Unknown,
    TransientFailure,
    ResourceExhaustion,
    ConfigurationIssue,
    PermissionIssue,
    CriticalSystemFailure
}
