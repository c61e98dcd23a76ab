/*
 * Three-level health classification: healthy, degraded or unhealthy.
 */
namespace AnhangExporter.PrintService;

public enum HealthStatus
{
    Healthy,
    Degraded,
    Unhealthy
}
