using System.Runtime.InteropServices;
using System.Security.Principal;
using AnhangExporter.Core.Configuration;
using Microsoft.Win32.SafeHandles;

namespace AnhangExporter.Core.Security;

/// <summary>
/// Führt einen Zugriff mit den Netzwerk-Anmeldedaten eines Pfads aus. Gelingt die Windows-Anmeldung
/// nicht (oder läuft kein Windows), läuft der Ersatzweg unter dem aktuellen Benutzer, sofern
/// FallbackToDirectAccess gesetzt ist.
/// </summary>
public static class WindowsImpersonationHelper
{
    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
    private const int LOGON32_PROVIDER_WINNT50 = 3;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int provider, out SafeAccessTokenHandle token);

    public static async Task<T> ExecuteWithImpersonationAsync<T>(NetworkCredentialSettings credentials, Func<Task<T>> action, Func<Task<T>> fallback)
    {
        if (OperatingSystem.IsWindows() &&
            LogonUser(credentials.Username!, credentials.Domain, credentials.Password!, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out var token))
        {
            using (token)
                return await WindowsIdentity.RunImpersonated(token, action);
        }

        if (credentials.FallbackToDirectAccess)
            return await fallback();

        throw new UnauthorizedAccessException($"Anmeldung als {credentials.FullUsername} fehlgeschlagen");
    }
}
