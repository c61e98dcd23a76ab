using System.Text.Json.Serialization;

namespace AnhangExporter.Core.Configuration;

/// <summary>
/// Einstellungen für Netzwerk-Anmeldedaten (für UNC-Pfade)
/// </summary>
public class NetworkCredentialSettings
{
    /// <summary>
    /// Benutzername für Netzwerk-Zugriff
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// Passwort für Netzwerk-Zugriff
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// Domain für Netzwerk-Zugriff
    /// </summary>
    [JsonPropertyName("domain")]
    public string? Domain { get; set; }

    /// <summary>
    /// Ob die Anmeldedaten für UNC-Pfade verwendet werden sollen
    /// </summary>
    [JsonPropertyName("useDefaultCredentials")]
    public bool UseDefaultCredentials { get; set; } = true;

    /// <summary>
    /// Ob auf direkten Zugriff zurückgegriffen werden soll
    /// </summary>
    [JsonPropertyName("fallbackToDirectAccess")]
    public bool FallbackToDirectAccess { get; set; } = true;

    /// <summary>
    /// Gibt an, ob gültige Anmeldedaten vorhanden sind
    /// </summary>
    [JsonIgnore]
    public bool HasCredentials => 
        !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>
    /// Gibt den kompletten Benutzernamen zurück (mit Domain wenn vorhanden)
    /// </summary>
    [JsonIgnore]
    public string FullUsername => string.IsNullOrWhiteSpace(Domain) 
        ? Username ?? string.Empty 
        : $"{Domain}\\{Username}";

    /// <summary>
    /// Klont die Anmeldedaten für Sicherheitskopien
    /// </summary>
    public NetworkCredentialSettings Clone()
    {
        return new NetworkCredentialSettings
        {
            Username = Username,
            Password = Password,
            Domain = Domain,
            UseDefaultCredentials = UseDefaultCredentials,
            FallbackToDirectAccess = FallbackToDirectAccess
        };
    }
}
