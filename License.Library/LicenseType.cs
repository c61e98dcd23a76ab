#region Using Directives

using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using License.Library.Exceptions;

#endregion

namespace License.Library
{
    /// <summary>
    /// Windows-specific LicenseType class for Code E.2.0 client
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class LicenseType
    {
        #region Properties

        [JsonPropertyName("license_type_id")]
        public int LicenseTypeId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("time_limited")]
        public bool TimeLimited { get; set; }

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the HashCode of this <see cref="LicenseType"/>
        /// </summary>
        /// <returns>Contents of this <see cref="LicenseType"/> as Hash</returns>
        internal string FetchHash()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(LicenseTypeId);
            sb.Append(Name);

            return LicenseDefinitions.Hash(sb.ToString(), LicenseDefinitions.HASH_SALT);
        }

        /// <summary>
        /// Writes the license type to the given key
        /// </summary>
        /// <param name="key"></param>
        public void Write(RegistryKey key)
        {
            RegistryManager regManager = new RegistryManager(key);
            regManager.WriteValue(LicenseTypeId, LicenseDefinitions.REG_T_LICENSE_TYPE_ID);
            regManager.WriteValue(Name, LicenseDefinitions.REG_T_NAME);
            regManager.WriteValue(TimeLimited, LicenseDefinitions.REG_T_TIME_LIMITED);
            Hash = FetchHash();
            regManager.WriteValue(Hash, LicenseDefinitions.REG_T_HASH);
        }

        /// <summary>
        /// Converts the given registry key into a new <see cref="LicenseType"/>
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static LicenseType Read(RegistryKey key)
        {
            RegistryManager regManager = new RegistryManager(key);

            LicenseType lic = new LicenseType();
            lic.LicenseTypeId = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_T_LICENSE_TYPE_ID) ?? 0);
            lic.Name = regManager.GetValue(LicenseDefinitions.REG_T_NAME)?.ToString() ?? string.Empty;
            lic.TimeLimited = Convert.ToBoolean(regManager.GetValue(LicenseDefinitions.REG_T_TIME_LIMITED) ?? false);

            lic.Hash = regManager.GetValue(LicenseDefinitions.REG_T_HASH)?.ToString() ?? string.Empty;
            return lic;
        }

        /// <summary>
        /// Validates the Hash value by calculating a new hash
        /// </summary>
        /// <exception cref="InvalidHashException">If the <see cref="Hash"/> does not match</exception>
        public void ValidateIntegrity()
        {
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
            {
                throw new InvalidHashException();
            }
        }

        public bool IsFree()
        {
            return LicenseTypeId == 4 || LicenseTypeId == 5;
        }
        #endregion
    }
}
