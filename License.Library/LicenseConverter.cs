using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text.Json;
using License.Library;

namespace License.Library
{
    /// <summary>
    /// Provides utilities for converting between registry-based and file-based licenses
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class LicenseConverter
    {
        /// <summary>
        /// Converts a registry-based license to file-based (.json) format
        /// </summary>
        /// <param name="softwareName">Software name for registry path</param>
        /// <param name="registryPath">Registry path components</param>
        /// <returns>True if conversion successful, false otherwise</returns>
        public static bool ConvertRegistryToFile(string softwareName, params string[] registryPath)
        {
            try
            {
                Manager manager = new Manager(softwareName, registryPath);
                
                if (manager.Lizenz != null && manager.IntegrityVerified)
                {
                    return FileBasedLicenseManager.SaveToFile(manager);
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks license status in both systems and provides migration guidance
        /// </summary>
        public static void CheckLicenseStatus(string softwareName, params string[] registryPath)
        {
            Console.WriteLine("License Status Check");
            Console.WriteLine("===================");

            // Check for file-based licenses
            string outputPath = AppDomain.CurrentDomain.BaseDirectory;
            string licenseFile = Path.Combine(outputPath, "license.json");
            string licenseFileLegacy = Path.Combine(outputPath, "license.key");

            Console.WriteLine($"File-based licenses:");
            Console.WriteLine($"  license.json: {(File.Exists(licenseFile) ? "EXISTS" : "NOT FOUND")}");
            Console.WriteLine($"  license.key: {(File.Exists(licenseFileLegacy) ? "EXISTS" : "NOT FOUND")}");

            // Check registry license
            try
            {
                Manager manager = new Manager(softwareName, registryPath);
                
                Console.WriteLine($"\nRegistry-based license:");
                Console.WriteLine($"  Status: {(manager.Lizenz != null ? "EXISTS" : "NOT FOUND")}");
                
                if (manager.Lizenz != null)
                {
                    Console.WriteLine($"  Customer: {manager.Lizenz.CustomerName}");
                    Console.WriteLine($"  Type: {manager.Lizenz.LicenseType?.LicenseTypeId}");
                    Console.WriteLine($"  Valid: {manager.IsValid}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  Error checking registry: {ex.Message}");
            }
        }

    }
}
