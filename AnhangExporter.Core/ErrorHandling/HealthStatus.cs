namespace AnhangExporter.Core.ErrorHandling;

/// <summary>
/// Health status of the application
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// Zero value, so a default HealthStatus reads Healthy.
    /// </summary>
    Healthy,
    Degraded,
    Unhealthy
}
