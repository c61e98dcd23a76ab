/*
 * Stores the license as JSON next to the application, using AppDomain.BaseDirectory. Loading
 * prefers license.json over the legacy license.key. Saving always writes license.json with a
 * freshly computed integrity value, and deleting removes both names.
 */
using System.Text.Json;

namespace License.Library;

/// <summary>
/// Lizenzablage als Datei im Programmordner: license.json, ältere Installationen license.key
/// </summary>
public static class FileBasedLicenseManager
{
    private static string LicenseFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.json");
    private static string LicenseFileLegacy => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.key");

    public static bool LicenseFileExists() => File.Exists(LicenseFile) || File.Exists(LicenseFileLegacy);

    /// <summary>
    /// Liest die Lizenz in den Manager; IntegrityVerified sagt, ob ihr Integritäts-Hash stimmt
    /// </summary>
    public static bool LoadFromFile(Manager manager)
    {
        try
        {
            // Falls back to license.key only when license.json is absent. Any read or parse error,
            // and a JSON literal null, yields false and leaves the manager untouched.
            var lic = JsonSerializer.Deserialize<License>(File.ReadAllText(File.Exists(LicenseFile) ? LicenseFile : LicenseFileLegacy));
            if (lic == null) return false;

            manager.Lizenz = lic;
            manager.IntegrityVerified = lic.HasValidIntegrity();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool SaveToFile(Manager manager)
    {
        try
        {
            if (manager.Lizenz == null) return false;

            // Integrity is recomputed before serializing, so the hash that LoadFromFile later
            // checks matches the saved fields.
            manager.Lizenz.Integrity = manager.Lizenz.FetchIntegrity();
            File.WriteAllText(LicenseFile, JsonSerializer.Serialize(manager.Lizenz));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// File.Delete does not fail for a file that is already missing, so either name may be absent.
    /// </summary>
    public static void DeleteLicenseFiles()
    {
        File.Delete(LicenseFile);
        File.Delete(LicenseFileLegacy);
    }
}
