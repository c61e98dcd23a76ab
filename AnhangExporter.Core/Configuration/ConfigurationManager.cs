/*
 * Defines the result, validation-error, change-event and template types used when configuration is
 * updated or checked. ConfigurationResult and ValidationResult offer factory members that hand
 * callers empty error lists rather than null. ConfigurationChangedEventArgs carries both the old
 * and the new configuration together with a UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using AnhangExporter.Core.Configuration;
using Microsoft.Extensions.Logging;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Configuration result information
/// </summary>
public record ConfigurationResult(
    bool Success,
    string Message,
    IEnumerable<string>? Errors = null)
{
    /// <summary>
    /// Redeclaring the positional Errors property turns a null argument into an empty array, so
    /// readers can enumerate Errors without a null check.
    /// </summary>
    public IEnumerable<string> Errors { get; init; } = Errors ?? Array.Empty<string>();

    public static ConfigurationResult Successful(string message = "Configuration updated successfully")
        => new(true, message, Array.Empty<string>());

    /// <summary>
    /// A null errors argument becomes an empty array here, before the Errors initializer also
    /// guards against it.
    /// </summary>
    public static ConfigurationResult Failed(string message, IEnumerable<string>? errors = null)
        => new(false, message, errors ?? Array.Empty<string>());
}

/// <summary>
/// Validation result with detailed error information
/// </summary>
public record ValidationResult(
    bool IsValid,
    IEnumerable<ValidationError> Errors)
{
    /// <summary>
    /// Valid is an expression-bodied property, so every read builds a new instance.
    /// </summary>
    public static ValidationResult Valid => new(true, Array.Empty<ValidationError>());
    public static ValidationResult Invalid(IEnumerable<ValidationError> errors) => new(false, errors);
}

/// <summary>
/// Validation error details
/// </summary>
public record ValidationError(
    string PropertyPath,
    string Message,
    ValidationSeverity Severity = ValidationSeverity.Error);

/// <summary>
/// Configuration change event arguments
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
    public AnhangExporterConfiguration OldConfiguration { get; }
    public AnhangExporterConfiguration NewConfiguration { get; }
    public string ChangeSource { get; }
    public DateTime ChangeTime { get; }

    public ConfigurationChangedEventArgs(
        AnhangExporterConfiguration oldConfiguration,
        AnhangExporterConfiguration newConfiguration,
        string changeSource)
    {
        OldConfiguration = oldConfiguration;
        NewConfiguration = newConfiguration;
        ChangeSource = changeSource;
        // The time is taken in UTC when these arguments are constructed, not when the change
        // itself was applied.
        ChangeTime = DateTime.UtcNow;
    }
}

/// <summary>
/// Configuration template for common scenarios
/// </summary>
public record ConfigurationTemplate(
    string Name,
    string Description,
    string Category,
    AnhangExporterConfiguration Configuration);
