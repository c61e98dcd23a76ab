/*
 * Keeps one in-memory configuration for the current environment and persists changes as indented
 * JSON under the common application data folder. The constructor creates the folder, starts a file
 * watcher and loads the environment's file in the background. Until that load finishes, readers
 * see a default instance. Updates go through validation, then a backup of the in-memory copy, a
 * metadata bump, the file write and a swap under a lock. The watcher then notices the written file
 * and reloads it. Readers always receive deep copies made by a JSON round trip, while
 * ConfigurationChanged handlers get the stored instances themselves.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using AnhangExporter.Core.Security;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Moderne, zentrale Konfigurationsverwaltung für Anhang Exporter
/// </summary>
public class ModernConfigurationService : IConfigurationService
{
    private readonly ILogger<ModernConfigurationService> _logger;
    private readonly ICredentialService _credentialService;
    private readonly string _configurationDirectory;
    /// <summary>
    /// Guards every read and swap of _currentConfiguration. The service replaces that instance as a
    /// whole and does not change it in place.
    /// </summary>
    private readonly object _configLock = new object();
    
    /// <summary>
    /// Null when setup failed. In that case file edits no longer trigger reloads.
    /// </summary>
    private FileSystemWatcher? _fileWatcher;
    /// <summary>
    /// Holds the instance in use. GetConfigurationAsync hands out clones of it, so callers can't
    /// change it through their copies.
    /// </summary>
    private AnhangExporterConfiguration _currentConfiguration;

    /// <summary>
    /// Raised after UpdateConfigurationAsync and ReloadConfigurationAsync, outside the lock, with
    /// the stored old and new instances.
    /// </summary>
    public event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    public ModernConfigurationService(
        ILogger<ModernConfigurationService> logger,
        ICredentialService credentialService)
    {
        _logger = logger;
        _credentialService = credentialService;
        // Resolves to AnhangExporter\Configuration under the machine-wide application data folder,
        // for example C:\ProgramData on Windows.
        _configurationDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AnhangExporter",
            "Configuration"
        );
        // Keeps a reference to the first instance so that the background load can tell whether an
        // update or reload has already replaced it.
        var placeholder = _currentConfiguration = new AnhangExporterConfiguration();
        
        // The directory must exist before the watcher is created, because FileSystemWatcher
        // rejects a missing directory. A failure to create it is rethrown and aborts construction,
        // while a watcher failure is only logged.
        EnsureConfigurationDirectoryExists();
        SetupFileWatcher();
        
        // Load initial configuration in background
        _ = Task.Run(async () =>
        {
            // Runs without being awaited. Until it completes, every getter returns a clone of the
            // default placeholder.
            var loadedConfiguration = await LoadConfigurationAsync();
            lock (_configLock)
            {
                // An update or reload that finished first is newer and stays.
                if (ReferenceEquals(_currentConfiguration, placeholder))
                    _currentConfiguration = loadedConfiguration;
            }
        });
    }

    /// <summary>
    /// Gets the current application configuration
    /// </summary>
    public Task<AnhangExporterConfiguration> GetConfigurationAsync()
    {
        // Cloning inside the lock means a concurrent swap can't happen halfway through the
        // serialization.
        lock (_configLock)
        {
            return Task.FromResult(CloneConfiguration(_currentConfiguration));
        }
    }

    /// <summary>
    /// Updates the entire application configuration
    /// </summary>
    public async Task<ConfigurationResult> UpdateConfigurationAsync(AnhangExporterConfiguration configuration)
    {
        try
        {
            // An invalid configuration returns Failed with "PropertyPath: Message" strings.
            // Nothing is backed up or written in that case.
            var validationResult = await ValidateConfigurationAsync(configuration);
            if (!validationResult.IsValid)
            {
                var errors = validationResult.Errors.Select(e => $"{e.PropertyPath}: {e.Message}");
                return ConfigurationResult.Failed("Configuration validation failed", errors);
            }

            // Create backup of current configuration
            await BackupCurrentConfigurationAsync();

            // Update metadata
            configuration.Metadata.LastModified = DateTime.UtcNow;
            // This changes the caller's object, so the caller sees the new LastModified and
            // Version after the call. For example, "2.3" parses with Build −1 and becomes "2.3.0".
            configuration.Metadata.Version = IncrementVersion(configuration.Metadata.Version);

            // Save to file
            var environment = configuration.Metadata.Environment;
            // Metadata.Environment decides the target file, so an update can write another
            // environment's file while the in-memory copy still switches to it.
            var configPath = GetConfigurationFilePath(environment);
            
            // The camel-case policy doesn't change the keys, because every property has an
            // explicit JsonPropertyName.
            var json = JsonSerializer.Serialize(configuration, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // This write is inside the watched folder, so about 500 ms later the watcher reloads
            // the same file and raises a second "Reload" event.
            await File.WriteAllTextAsync(configPath, json);

            // Update in-memory configuration
            AnhangExporterConfiguration oldConfig;
            lock (_configLock)
            {
                oldConfig = _currentConfiguration;
                // Stores a clone, so later changes to the caller's object don't reach the shared
                // state.
                _currentConfiguration = CloneConfiguration(configuration);
            }

            // Raise change event
            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(
                oldConfig, _currentConfiguration, "Manual Update"));

            _logger.LogInformation("Configuration updated successfully for environment {Environment}", environment);
            return ConfigurationResult.Successful("Configuration updated successfully");
        }
        catch (Exception ex)
        {
            // Errors are returned as Failed, not thrown. If the write failed, the in-memory
            // configuration is unchanged.
            _logger.LogError(ex, "Failed to update configuration");
            return ConfigurationResult.Failed($"Failed to update configuration: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates a complete configuration
    /// </summary>
    public async Task<ValidationResult> ValidateConfigurationAsync(AnhangExporterConfiguration configuration)
    {
        var errors = new List<ValidationError>();

        try
        {
            // Basic property validation using data annotations
            var validationContext = new ValidationContext(configuration);
            var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();

            // A null configuration already makes the ValidationContext constructor above throw
            // ArgumentNullException, which the catch reports as a single Critical error.
            if (configuration != null && !ValidationExtensions.TryValidateObjectRecursively(
                configuration, validationContext, validationResults))
            {
                // The nested results carry bare member names such as "FromAddress" without a
                // section prefix, so PropertyPath doesn't say which section failed.
                errors.AddRange(validationResults.Select(vr => new ValidationError(
                    string.Join(", ", vr.MemberNames),
                    vr.ErrorMessage ?? "Validation error",
                    ValidationSeverity.Error)));
            }

            // Custom validations
            if (configuration != null)
            {
                // The business rules run on every non-null configuration. Email and printing
                // checks run only when their section is enabled.
                await ValidateBusinessRulesAsync(configuration, errors);
            }

            // Path validations
            if (configuration != null)
            {
                ValidatePaths(configuration, errors);
            }

            // Email validations
            if (configuration?.Email.Enabled == true)
            {
                ValidateEmailConfiguration(configuration.Email, errors);
            }

            // Printing validations
            if (configuration?.Printing.Enabled == true)
            {
                await ValidatePrintingConfigurationAsync(configuration.Printing, errors);
            }

            // Any entry at all, Warnings included, makes the method return
            // ValidationResult.Invalid.
            return errors.Count == 0 ? ValidationResult.Valid : ValidationResult.Invalid(errors);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during configuration validation");
            // Reported with an empty path because the failing member is unknown.
            errors.Add(new ValidationError("", $"Validation error: {ex.Message}", ValidationSeverity.Critical));
            return ValidationResult.Invalid(errors);
        }
    }

    /// <summary>
    /// Gets configuration for a specific environment
    /// </summary>
    public async Task<AnhangExporterConfiguration> GetEnvironmentConfigurationAsync(string environment)
    {
        try
        {
            var configPath = GetConfigurationFilePath(environment);
            
            // The defaults are returned but not written to disk, so the file stays missing until
            // an update saves it.
            if (!File.Exists(configPath))
            {
                _logger.LogWarning("Configuration file not found for environment {Environment}", environment);
                return await CreateDefaultConfigurationAsync(environment);
            }

            var json = await File.ReadAllTextAsync(configPath);
            // Keys are matched case-sensitively against the JsonPropertyName values, so a key with
            // different casing is ignored and its default stays.
            var configuration = JsonSerializer.Deserialize<AnhangExporterConfiguration>(json, 
                new JsonSerializerOptions 
                { 
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

            // A file holding the JSON literal null deserializes to null and falls back to the
            // defaults.
            if (configuration == null)
            {
                configuration = await CreateDefaultConfigurationAsync(environment);
            }

            return configuration;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration for environment {Environment}", environment);
            // Malformed JSON or a read error also returns the defaults, so the caller cannot tell
            // these cases from a valid file.
            return await CreateDefaultConfigurationAsync(environment);
        }
    }

    /// <summary>
    /// Reloads configuration from source
    /// </summary>
    public async Task ReloadConfigurationAsync()
    {
        try
        {
            // Read without the lock. Before the background load finishes, this is the
            // placeholder's "Production".
            var environment = _currentConfiguration.Metadata.Environment;
            var newConfiguration = await GetEnvironmentConfigurationAsync(environment);
            
            AnhangExporterConfiguration oldConfig;
            lock (_configLock)
            {
                oldConfig = _currentConfiguration;
                // Stored without cloning, because GetEnvironmentConfigurationAsync returned a new
                // instance that nothing else holds.
                _currentConfiguration = newConfiguration;
            }

            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(
                oldConfig, _currentConfiguration, "Reload"));
            
            _logger.LogInformation("Configuration reloaded for environment {Environment}", environment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reload configuration");
            // Rethrown to the caller. Most load failures never get here, because
            // GetEnvironmentConfigurationAsync already turns them into defaults.
            throw;
        }
    }

    /// <summary>
    /// Gets available configuration templates
    /// </summary>
    public async Task<IEnumerable<ConfigurationTemplate>> GetTemplatesAsync()
    {
        // All four templates are built anew on each call, so changes to a returned template don't
        // affect later calls.
        var templates = new List<ConfigurationTemplate>();

        // Built-in templates
        templates.Add(new ConfigurationTemplate(
            "Basic",
            "Basic configuration for small setups",
            "Standard",
            await CreateBasicTemplateAsync()));

        templates.Add(new ConfigurationTemplate(
            "Professional",
            "Professional configuration with advanced features",
            "Standard",
            await CreateProfessionalTemplateAsync()));

        templates.Add(new ConfigurationTemplate(
            "Enterprise",
            "Enterprise configuration with full features",
            "Advanced",
            await CreateEnterpriseTemplateAsync()));

        templates.Add(new ConfigurationTemplate(
            "Development",
            "Development environment configuration",
            "Development",
            await CreateDevelopmentTemplateAsync()));

        return templates;
    }

    /// <summary>
    /// Creates configuration from template
    /// </summary>
    public async Task<AnhangExporterConfiguration> CreateFromTemplateAsync(string templateName)
    {
        var templates = await GetTemplatesAsync();
        // The lookup ignores case, so "enterprise" finds "Enterprise".
        var template = templates.FirstOrDefault(t =>
            t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));

        if (template == null)
        {
            // An unknown name throws instead of falling back to a template.
            throw new ArgumentException($"Template '{templateName}' not found");
        }

        // Only the creation fields and the description are stamped. Environment stays as the
        // template set it: "Production" by default and "Development" for that template.
        var configuration = CloneConfiguration(template.Configuration);
        configuration.Metadata.CreatedAt = DateTime.UtcNow;
        configuration.Metadata.LastModified = DateTime.UtcNow;
        configuration.Metadata.CreatedBy = Environment.UserName;
        configuration.Metadata.Description = $"Created from template: {templateName}";

        return configuration;
    }

    #region Private Methods

    /// <summary>
    /// The environment comes from ANHANGEXPORTER_ENVIRONMENT and falls back to "Production" when
    /// the variable is unset.
    /// </summary>
    private async Task<AnhangExporterConfiguration> LoadConfigurationAsync()
    {
        try
        {
            // Detect environment
            var environment = Environment.GetEnvironmentVariable("ANHANGEXPORTER_ENVIRONMENT") ?? "Production";
            
            return await GetEnvironmentConfigurationAsync(environment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load initial configuration");
            // Falls back to a bare default instance whose Environment is "Production".
            return new AnhangExporterConfiguration();
        }
    }

    /// <summary>
    /// Builds an in-memory default only. Callers decide whether it is ever saved.
    /// </summary>
    private Task<AnhangExporterConfiguration> CreateDefaultConfigurationAsync(string environment)
    {
        var configuration = new AnhangExporterConfiguration();
        
        // Set environment-specific defaults
        configuration.Metadata.Environment = environment;
        configuration.Metadata.CreatedAt = DateTime.UtcNow;
        configuration.Metadata.LastModified = DateTime.UtcNow;
        configuration.Metadata.CreatedBy = Environment.UserName;
        configuration.Metadata.Description = $"Default configuration for {environment}";

        // Environment-specific settings
        if (environment.Equals("Development", StringComparison.OrdinalIgnoreCase))
        {
            // A value of "Development" in any casing gets the same logging and counter settings as
            // the Development template.
            configuration.Logging.LogLevel = "Debug";
            configuration.Logging.EnableConsoleLogging = true;
            configuration.Performance.EnablePerformanceCounters = false;
        }

        return Task.FromResult(configuration);
    }

    private void EnsureConfigurationDirectoryExists()
    {
        try
        {
            if (!Directory.Exists(_configurationDirectory))
            {
                Directory.CreateDirectory(_configurationDirectory);
                _logger.LogInformation("Created configuration directory: {Directory}", _configurationDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create configuration directory");
            throw;
        }
    }

    private void SetupFileWatcher()
    {
        try
        {
            // Watches only *.json files in the top folder. The watcher doesn't include
            // subdirectories, so writes to the backups folder trigger nothing.
            _fileWatcher = new FileSystemWatcher(_configurationDirectory, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
            };

            // Changed, Created and Deleted share one handler. Renames are not subscribed.
            _fileWatcher.Changed += OnConfigurationFileChanged;
            _fileWatcher.Created += OnConfigurationFileChanged;
            _fileWatcher.Deleted += OnConfigurationFileChanged;
            _fileWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to setup file watcher for configuration changes");
        }
    }

    /// <summary>
    /// Async void, so the catch below is the only place where its failures are observed. Each event
    /// waits 500 ms on its own, so several events from one write cause several reloads.
    /// </summary>
    private async void OnConfigurationFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Debounce file changes
            await Task.Delay(500);
            
            // Check if this is the current environment
            if (Path.GetFileName(e.FullPath).StartsWith(_currentConfiguration.Metadata.Environment, 
                StringComparison.OrdinalIgnoreCase))
            {
                // A file name that starts with the environment, such as production.json, triggers
                // a reload. If the file was deleted, the reload installs a default configuration.
                await ReloadConfigurationAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling configuration file change");
        }
    }

    private string GetConfigurationFilePath(string environment)
    {
        // Lowercased with the invariant culture, so "Development" maps to development.json.
        return Path.Combine(_configurationDirectory, $"{environment.ToLowerInvariant()}.json");
    }

    private async Task BackupCurrentConfigurationAsync()
    {
        try
        {
            var backupDir = Path.Combine(_configurationDirectory, "backups");
            if (!Directory.Exists(backupDir))
            {
                Directory.CreateDirectory(backupDir);
            }

            // Uses local time to the second, so two updates within the same second overwrite the
            // same backup file.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Backs up the in-memory configuration, not the file on disk. The two can differ if
            // the file was edited and not yet reloaded.
            var backupPath = Path.Combine(backupDir, $"{_currentConfiguration.Metadata.Environment}_{timestamp}.json");
            
            var currentConfig = JsonSerializer.Serialize(_currentConfiguration, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            
            await File.WriteAllTextAsync(backupPath, currentConfig);
            
            // Clean up old backups (keep last 10)
            var backupFiles = Directory.GetFiles(backupDir, "*.json")
                .OrderByDescending(f => File.GetCreationTime(f))
                .Skip(10);
            
            // Keeps the ten newest files by creation time across all environments, because they
            // share one folder. The eleventh newest and any older ones are deleted.
            foreach (var file in backupFiles)
            {
                File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // A failed backup is only logged, and the update goes on.
            _logger.LogWarning(ex, "Failed to backup current configuration");
        }
    }

    private string IncrementVersion(string version)
    {
        if (Version.TryParse(version, out var parsedVersion))
        {
            return new Version(parsedVersion.Major, parsedVersion.Minor, parsedVersion.Build + 1).ToString();
        }
        return "1.0.1";
    }

    private AnhangExporterConfiguration CloneConfiguration(AnhangExporterConfiguration config)
    {
        // Makes a deep copy through JSON with default options. The JsonPropertyName attributes
        // keep the keys the same in both directions.
        var json = JsonSerializer.Serialize(config);
        return JsonSerializer.Deserialize<AnhangExporterConfiguration>(json) ?? new AnhangExporterConfiguration();
    }

    private async Task ValidateBusinessRulesAsync(AnhangExporterConfiguration config, List<ValidationError> errors)
    {
        // Check for conflicting paths
        var paths = config.Paths.ProcessingPaths;
        // Grouping by the lowercased source path reports each conflicting path once, whatever the
        // number of copies.
        var duplicateSourcePaths = paths.GroupBy(p => p.SourcePath.ToLowerInvariant())
            .Where(g => g.Count() > 1)
            .Select(g => g.Key);

        foreach (var duplicate in duplicateSourcePaths)
        {
            errors.Add(new ValidationError("Paths.ProcessingPaths", 
                $"Duplicate source path detected: {duplicate}", ValidationSeverity.Error));
        }

        // Validate thread count vs concurrent processing
        if (config.Service.WorkerThreads > config.Performance.MaxConcurrentFiles)
        {
            // Only a Warning, but ValidateConfigurationAsync still returns Invalid for it.
            errors.Add(new ValidationError("Service.WorkerThreads", 
                "Worker threads exceed maximum concurrent files setting", ValidationSeverity.Warning));
        }

        await Task.CompletedTask;
    }

    private void ValidatePaths(AnhangExporterConfiguration config, List<ValidationError> errors)
    {
        // These checks run only on Windows. On other systems no path errors are added.
        foreach (var path in config.Paths.ProcessingPaths)
        {
            // Source path
            if (OperatingSystem.IsWindows() && !SecurePathValidator.IsValidPath(path.SourcePath))
            {
                // The key carries the entry's Name, which identifies the offending processing
                // path.
                errors.Add(new ValidationError($"Paths.ProcessingPaths[{path.Name}].SourcePath", 
                    "Invalid or unsafe source path", ValidationSeverity.Error));
            }
            
            if (OperatingSystem.IsWindows() && !SecurePathValidator.IsValidPath(path.TargetPath))
            {
                errors.Add(new ValidationError($"Paths.ProcessingPaths[{path.Name}].TargetPath", 
                    "Invalid or unsafe target path", ValidationSeverity.Error));
            }
        }
    }

    private void ValidateEmailConfiguration(EmailConfiguration email, List<ValidationError> errors)
    {
        // Whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(email.SmtpServer))
        {
            errors.Add(new ValidationError("Email.SmtpServer", 
                "SMTP server is required when email is enabled", ValidationSeverity.Error));
        }

        if (email.ToAddresses.Count == 0)
        {
            errors.Add(new ValidationError("Email.ToAddresses", 
                "At least one recipient email address is required", ValidationSeverity.Error));
        }
    }

    private async Task ValidatePrintingConfigurationAsync(PrintingConfiguration printing, List<ValidationError> errors)
    {
        try
        {
            // A missing printer is only a Warning. The installed-printer check runs only when a
            // name is set.
            if (string.IsNullOrWhiteSpace(printing.DefaultPrinter))
            {
                errors.Add(new ValidationError("Printing.DefaultPrinter", 
                    "Default printer is required when printing is enabled", ValidationSeverity.Warning));
            }
            else if (OperatingSystem.IsWindowsVersionAtLeast(6, 1))
            {
                // Check if printer exists
                if (!System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().Contains(printing.DefaultPrinter))
                {
                    // Contains uses ordinal comparison, so a name that differs only in case is
                    // reported as not installed.
                    errors.Add(new ValidationError("Printing.DefaultPrinter", 
                        $"Printer '{printing.DefaultPrinter}' is not installed", ValidationSeverity.Error));
                }
            }
        }
        catch (Exception ex)
        {
            // A failure while enumerating printers is only logged and adds no validation error.
            _logger.LogWarning(ex, "Could not validate printer configuration");
        }

        await Task.CompletedTask;
    }

    // Template creation methods
    private Task<AnhangExporterConfiguration> CreateBasicTemplateAsync()
    {
        // The nested initializers change the default section objects, and the ProcessingPaths
        // initializer adds to the existing list. DefaultBasePath and FromAddress stay empty, so
        // this template fails validation until they are set.
        return Task.FromResult(new AnhangExporterConfiguration
        {
            Metadata = { Description = "Basic configuration template" },
            Service = { WorkerThreads = 1 },
            Email = { Enabled = false },
            Printing = { Enabled = false },
            Performance = { MaxConcurrentFiles = 5 },
            Paths = { ProcessingPaths = { new ProcessingPath 
            { 
                Name = "Default Processing",
                SourcePath = @"C:\AnhangExporter-Import",
                TargetPath = @"C:\AnhangExporter-Export",
                Enabled = true
            }}}
        });
    }

    private async Task<AnhangExporterConfiguration> CreateProfessionalTemplateAsync()
    {
        // Builds on a fresh Basic template. Turning email on without an SMTP server or recipients
        // means validation reports both until they are set.
        var config = await CreateBasicTemplateAsync();
        config.Metadata.Description = "Professional configuration template";
        config.Service.WorkerThreads = 3;
        config.Email.Enabled = true;
        config.Printing.Enabled = true;
        config.Performance.MaxConcurrentFiles = 15;
        config.Performance.EnablePerformanceCounters = true;
        config.Security.EnableFileIntegrityChecks = true;
        return config;
    }

    private async Task<AnhangExporterConfiguration> CreateEnterpriseTemplateAsync()
    {
        // Builds on Professional, so email and printing stay enabled.
        var config = await CreateProfessionalTemplateAsync();
        config.Metadata.Description = "Enterprise configuration template";
        config.Service.WorkerThreads = 5;
        config.Performance.MaxConcurrentFiles = 50;
        config.Security.EnableVirusScanning = true;
        config.Security.QuarantineSuspiciousFiles = true;
        config.Logging.StructuredLogging = true;
        config.Performance.EnableHealthChecks = true;
        return config;
    }

    private async Task<AnhangExporterConfiguration> CreateDevelopmentTemplateAsync()
    {
        // Starts from Basic, not Professional, so email and printing stay off.
        var config = await CreateBasicTemplateAsync();
        config.Metadata.Description = "Development configuration template";
        config.Metadata.Environment = "Development";
        config.Logging.LogLevel = "Debug";
        config.Logging.EnableConsoleLogging = true;
        config.Performance.EnablePerformanceCounters = false;
        return config;
    }

    #endregion

    /// <summary>
    /// Disposes the watcher, so file changes stop triggering reloads. The class declares only
    /// IConfigurationService, so callers have to call this directly.
    /// </summary>
    public void Dispose()
    {
        _fileWatcher?.Dispose();
    }
}
