namespace AnhangExporter.Core.Security;

/// <summary>
/// API-Zugangsdaten, die ein <see cref="ICredentialService"/> speichert.
/// </summary>
public class ApiCredentials;
