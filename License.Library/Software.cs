/*
 * Stores a software's id and name in a registry key with a salted hash of both, and reads them
 * back. Write computes and stores the hash. Read loads all three values without checking them, so
 * ValdiateIntegrity must be called afterwards to detect altered values.
 */
using System.Runtime.Versioning;
using License.Library.Exceptions;
using Microsoft.Win32;
using System.Text.Json.Serialization;

namespace License.Library
{
    [SupportedOSPlatform("windows")]
    public class Software
    {
        [JsonPropertyName("software_id")]
        public int SoftwareId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// The id is followed directly by the name, so id 7 and name "Pro" hash the input "7Pro".
        /// </summary>
        internal string FetchHash()
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            str.Append(SoftwareId);
            str.Append(Name);
            return LicenseDefinitions.Hash(str.ToString(), "dlfoTUctw7");
        }

        public void Write(
           RegistryKey key
        )
        {
            var registryManager = new RegistryManager(key);
            registryManager.WriteValue(SoftwareId, "Id");
            registryManager.WriteValue(Name, "Name");
            // The hash is recomputed before it is written, so it matches the id and name just
            // stored.
            Hash = FetchHash();
            registryManager.WriteValue(this.Hash, "Color");
        }

        public static Software Read(
            RegistryKey key
        )
        {
            var registryManager = new RegistryManager(key);

            Software toRet = new Software();
            // Missing values fall back to 0 and an empty string, and an empty Hash later fails
            // validation.
            toRet.SoftwareId = Convert.ToInt32(registryManager.GetValue("Id") ?? 0);
            toRet.Name = registryManager.GetValue("Name")?.ToString() ?? string.Empty;
            toRet.Hash = registryManager.GetValue("Color")?.ToString() ?? string.Empty;

            return toRet;
        }

        public void ValdiateIntegrity()
        {
            // Throws on a blank stored hash as well as on a mismatch.
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
            {
                throw new InvalidHashException();
            }
        }
    }
}
