using System.Security;

namespace AnhangExporter.Core.Security;

/// <summary>
/// Service für die Speicherung von API-Zugangsdaten.
/// </summary>
public interface ICredentialService
{
    /// <summary>Lädt aktuell hinterlegte API-Zugangsdaten.</summary>
    Task<ApiCredentials> GetApiCredentialsAsync();

    /// <summary>Speichert API-Zugangsdaten.</summary>
    Task SetApiCredentialsAsync(ApiCredentials credentials);

    /// <summary>Prüft, ob API-Zugangsdaten hinterlegt sind.</summary>
    Task<bool> HasApiCredentialsAsync();

    /// <summary>Löscht die API-Zugangsdaten.</summary>
    Task ClearApiCredentialsAsync();
}
