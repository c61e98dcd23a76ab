/*
 * Wraps one base registry key and joins path segments with backslashes. Keys opened through
 * GetRegistryKey and CreateRegistryKey are handed to the caller.
 */
using Microsoft.Win32;

namespace License.Library;

/// <summary>
/// Zugriff auf Unterschlüssel und Werte eines Registry-Schlüssels; Pfadteile werden mit \ verbunden
/// </summary>
internal class RegistryManager
{
    private readonly RegistryKey _key;

    public RegistryManager(RegistryKey key)
    {
        _key = key;
    }

    /// <summary>
    /// Opens read-only and disposes the key immediately; only its existence matters.
    /// </summary>
    public bool RegistryKeyExists(params string[] path)
    {
        using var key = _key.OpenSubKey(string.Join("\\", path));
        return key != null;
    }

    /// <summary>
    /// Opens the key writable, so the caller can delete subkeys or set values on it.
    /// </summary>
    public RegistryKey? GetRegistryKey(params string[] path) => _key.OpenSubKey(string.Join("\\", path), true);

    public RegistryKey? CreateRegistryKey(params string[] path) => _key.CreateSubKey(string.Join("\\", path));

    public void DeleteRegistryKey(string name) => _key.DeleteSubKeyTree(name, false);

    /// <summary>
    /// Writes onto the wrapped key itself, not a subkey. Any exception becomes false.
    /// </summary>
    public bool WriteValue(object value, string name)
    {
        try
        {
            _key.SetValue(name, value);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public object? GetValue(string name) => _key.GetValue(name);
}
