namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Recovery actions that can be taken in response to errors
/// </summary>
public enum RecoveryAction
{
    /// <summary>
    /// Zero value. Not the same type as Configuration.RecoveryAction.
    /// </summary>
    Continue,
    Retry,
    Skip,
    RestartService,
    RestartApplication,
    Stop
}
