/*
 * Represents one feature entry of a license and stores it under its own registry subkey, guarded
 * by a salted SHA-256 digest over its five data fields. Write stores the fields, records the
 * subkey path in RegPath, then computes and saves Hash. Read rebuilds an instance with the stored
 * Hash, and ValidateIntegrity recomputes the digest to compare. Hash and RegPath are excluded from
 * JSON, so only the registry form carries them.
 */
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
    /// Windows-specific LicenseFeature class for Code E.2.0 client
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class LicenseFeature
    {
        #region Properties

        /// <summary>
        /// License.Write uses this value as the name of the feature's registry subkey.
        /// </summary>
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("license")]
        public string License { get; set; } = string.Empty;

        /// <summary>
        /// FeatureId and Amount are also the values License.FetchIntegrity sorts and hashes.
        /// </summary>
        [JsonPropertyName("feature_id")]
        public int FeatureId { get; set; }

        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Holds the full registry path of the key last written or read, and takes no part in the
        /// digest.
        /// </summary>
        [JsonIgnore]
        public string RegPath { get; set; } = string.Empty;

        #endregion

        #region Methods

        internal string FetchHash()
        {
            // The fields are concatenated without separators in default formatting, then salted
            // and hashed; Id 2, License ABC, FeatureId 3, Amount 10 and Name X give the input
            // 2ABC310X.
            var sb = new StringBuilder();

            sb.Append(Id);
            sb.Append(License);
            sb.Append(FeatureId);
            sb.Append(Amount);
            sb.Append(Name);

            return LicenseDefinitions.Hash(sb.ToString(), LicenseDefinitions.HASH_SALT);
        }

        /// <summary>
        /// Writes the license feature to the registry
        /// </summary>
        /// <param name="key"></param>
        public void Write(RegistryKey key)
        {
            RegPath = key.Name;

            RegistryManager regManager = new RegistryManager(key);
            regManager.WriteValue(Id, LicenseDefinitions.REG_F_ID);
            regManager.WriteValue(License, LicenseDefinitions.REG_F_LICENSE);
            regManager.WriteValue(FeatureId, LicenseDefinitions.REG_F_FEATURE_ID);
            regManager.WriteValue(Amount, LicenseDefinitions.REG_F_AMOUNT);
            regManager.WriteValue(Name, LicenseDefinitions.REG_F_NAME);
            // Computed from the same field values just written, so reading this key back and
            // calling ValidateIntegrity matches while those values stay unchanged.
            Hash = FetchHash();
            regManager.WriteValue(Hash, LicenseDefinitions.REG_F_HASH);
        }

        /// <summary>
        /// Reads the registry key to a new license
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static LicenseFeature Read(RegistryKey key)
        {
            RegistryManager regManager = new RegistryManager(key);

            LicenseFeature lic = new LicenseFeature();
            // Missing values default to 0 or an empty string, and the stored Hash is loaded
            // without being checked.
            lic.Id = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_F_ID) ?? 0);
            lic.License = regManager.GetValue(LicenseDefinitions.REG_F_LICENSE)?.ToString() ?? string.Empty;
            lic.FeatureId = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_F_FEATURE_ID) ?? 0);
            lic.Amount = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_F_AMOUNT) ?? 0);
            lic.Name = regManager.GetValue(LicenseDefinitions.REG_F_NAME)?.ToString() ?? string.Empty;
            lic.Hash = regManager.GetValue(LicenseDefinitions.REG_F_HASH)?.ToString() ?? string.Empty;

            lic.RegPath = key.Name;

            return lic;
        }

        /// <summary>
        /// Validates this <see cref="LicenseFeature"/> by hashing its contents and comparing
        /// them to the given <see cref="Hash"/>
        /// </summary>
        /// <exception cref="InvalidHashException">If the <see cref="Hash"/> does not match</exception>
        public void ValidateIntegrity()
        {
            // An empty stored Hash fails just like a mismatching one; License.ValidateIntegrity
            // calls this for every feature unless the license type id is 1.
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
            {
                throw new InvalidHashException();
            }
        }
        #endregion
    }
}
