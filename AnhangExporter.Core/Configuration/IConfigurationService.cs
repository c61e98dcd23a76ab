namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Modern configuration service interface with comprehensive validation and management
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Gets the current application configuration
    /// </summary>
    Task<AnhangExporterConfiguration> GetConfigurationAsync();

    /// <summary>
    /// Updates the entire application configuration
    /// </summary>
    Task<ConfigurationResult> UpdateConfigurationAsync(AnhangExporterConfiguration configuration);

    /// <summary>
    /// Validates a configuration without applying it
    /// </summary>
    Task<ValidationResult> ValidateConfigurationAsync(AnhangExporterConfiguration configuration);

    /// <summary>
    /// Gets configuration for a specific environment
    /// </summary>
    Task<AnhangExporterConfiguration> GetEnvironmentConfigurationAsync(string environment);

    /// <summary>
    /// Reloads configuration from source
    /// </summary>
    Task ReloadConfigurationAsync();

    /// <summary>
    /// Event raised when configuration changes
    /// </summary>
    event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    /// <summary>
    /// Gets available configuration templates
    /// </summary>
    Task<IEnumerable<ConfigurationTemplate>> GetTemplatesAsync();

    /// <summary>
    /// Creates configuration from template
    /// </summary>
    Task<AnhangExporterConfiguration> CreateFromTemplateAsync(string templateName);
}

/// <summary>
/// Ordered by rising weight. The configuration service produces Warning, Error and Critical, and
/// any entry, whatever its severity, makes a result invalid.
/// </summary>
public enum ValidationSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
