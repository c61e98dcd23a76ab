namespace AnhangExporter.Core;

/// <summary>
/// Definitions for AnhangExporter constants and enums
/// </summary>
public static class AnhangExporterDefinitions
{
    /// <summary>
    /// Software ID for license validation
    /// </summary>
    public const int SOFTWARE_ID = 4;
    
    /// <summary>
    /// Software name for license validation
    /// </summary>
    public const string SOFTWARE_NAME = "AnhangExporter-License";
    
    /// <summary>
    /// Version from which upgrades are locked
    /// </summary>
    public const int UPGRADE_LOCK_FROM_MAJOR = 5;
}

/// <summary>
/// Available features in the software
/// </summary>
public enum Features
{
    /// <summary>
    /// Professional version features
    /// </summary>
    PRO = 4
}

/// <summary>
/// E-Mail notification types
/// </summary>
public enum Benachrichtigungsmails
{
    /// <summary>
    /// No email notifications
    /// </summary>
    keinemails = 0,
    
    /// <summary>
    /// Email notifications for errors only
    /// </summary>
    beifehlern,
    
    /// <summary>
    /// Email notifications for all events
    /// </summary>
    immer
}

/// <summary>
/// Registry settings storage format
/// </summary>
public enum RegistrySettingsType
{
    /// <summary>
    /// XML format
    /// </summary>
    XML = 0,
    
    /// <summary>
    /// JSON format
    /// </summary>
    JSON
}
