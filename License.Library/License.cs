/*
 * Holds one license, read from JSON or from a registry key, and checks it against two salted
 * SHA-256 digests built by LicenseDefinitions.Hash. Integrity comes with the JSON. It covers a
 * pipe-separated, culture-independent subset of fields, with the features sorted. Hash exists only
 * in the registry. It covers nearly every field plus freshly computed digests of the nested
 * LicenseType, Software and each LicenseFeature. Write stores the scalar values, then the three
 * child subkeys, and computes and saves Hash last. Read rebuilds the object with its stored Hash
 * but does not check it, so callers run HasValidRegistryHash or ValidateIntegrity afterwards.
 */
#region Using Directives

using Microsoft.Win32;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using License.Library.Exceptions;

#endregion

namespace License.Library
{
    /// <summary>
    /// Windows-specific License class for Code E.2.0 client
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class License
    {
        #region Properties

        [JsonPropertyName("license")]
        public string Key { get; set; } = string.Empty;

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("customer_name")]
        public string CustomerName { get; set; } = string.Empty;

        [JsonPropertyName("customer_email")]
        public string CustomerEmail { get; set; } = string.Empty;

        /// <summary>
        /// The registry stores this through EncryptTime at day precision, so any time of day is
        /// lost on a Write and Read round trip.
        /// </summary>
        [JsonPropertyName("runs_until")]
        public DateTime RunsUntil { get; set; }

        [JsonPropertyName("updates_until")]
        public DateTime UpdatesUntil { get; set; }

        [JsonPropertyName("customer_id")]
        public int CustomerId { get; set; }

        /// <summary>
        /// Starts as an empty instance so FetchHash and Write can dereference it; Read replaces it
        /// and throws if its subkey is missing.
        /// </summary>
        [JsonPropertyName("license_type")]
        public LicenseType LicenseType { get; set; } = new LicenseType();

        [JsonPropertyName("software")]
        public Software Software { get; set; } = new Software();

        [JsonPropertyName("features")]
        public List<LicenseFeature> Features { get; set; } = new List<LicenseFeature>();

        /// <summary>
        /// Major feeds both digests, while Minor, Patch and Revision feed only Hash.
        /// </summary>
        [JsonPropertyName("major")]
        public int Major { get; set; }

        [JsonPropertyName("minor")]
        public int Minor { get; set; }

        [JsonPropertyName("patch")]
        public int Patch { get; set; }

        [JsonPropertyName("revision")]
        public int Revision { get; set; }

        [JsonIgnore]
        public Version Version
        {
            get
            {
                // System.Version rejects negative parts, so this throws
                // ArgumentOutOfRangeException if any of the four stored numbers is below zero.
                return new Version(Major, Minor, Patch, Revision);
            }
            set
            {
                Major = value.Major;
                Minor = value.Minor;
                // System.Version calls the third part Build, which maps to Patch; a Version made
                // with fewer parts reports -1 for the missing ones, and that -1 is copied as is.
                Patch = value.Build;
                Revision = value.Revision;
            }
        }

        /// <summary>
        /// Excluded from JSON; filled by Read from the registry or recomputed by Write.
        /// </summary>
        [JsonIgnore]
        public string Hash { get; set; } = string.Empty;

        /// <summary>
        /// Compared by HasValidIntegrity against FetchIntegrity, which covers no customer data,
        /// UpdatesUntil, Minor, Patch or Revision.
        /// </summary>
        [JsonPropertyName("integrity")]
        public string Integrity { get; set; } = string.Empty;

        /// <summary>
        /// Erneuert has no JSON name attribute, is written to and read from its own registry value,
        /// and is part of neither digest.
        /// </summary>
        public int Erneuert { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Cross-platform integrity check based on normalized fields
        /// </summary>
        internal string FetchIntegrity()
        {
            // Fields are joined with '|' and bools are written as 1 or 0, with a missing
            // LicenseType or Software counting as 0 and false; key ABC, active, type 2 not time
            // limited, software 7, runs until 5 March 2025, major 4 and features (3,1) and (1,5)
            // give ABC|1|2|0|7|20250305|4|1:5;3:1; before salting.
            var sb = new StringBuilder();
            sb.Append(Key).Append('|');
            sb.Append(Active ? 1 : 0).Append('|');
            sb.Append(LicenseType?.LicenseTypeId ?? 0).Append('|');
            sb.Append((LicenseType?.TimeLimited ?? false) ? 1 : 0).Append('|');
            sb.Append(Software?.SoftwareId ?? 0).Append('|');
            // Only the date goes in, in invariant yyyyMMdd form, so neither the time of day nor
            // the current culture changes the digest.
            sb.Append(RunsUntil.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append('|');

            // Include major version to enforce upgrade entitlements
            sb.Append(Major).Append('|');

            // Include features deterministically
            foreach (var f in (Features ?? new List<LicenseFeature>()).OrderBy(f => f.FeatureId).ThenBy(f => f.Amount))
            {
                // Sorting by FeatureId then Amount makes the digest independent of list order; a
                // null Features list hashes like an empty one.
                sb.Append(f.FeatureId).Append(':').Append(f.Amount).Append(';');
            }

            // Yields 64 uppercase hex characters: SHA-256 of the ASCII bytes of the text with
            // HASH_SALT appended.
            return LicenseDefinitions.Hash(sb.ToString(), LicenseDefinitions.HASH_SALT);
        }

        /// <summary>
        /// Validates this license's integrity against the current cross-platform hash function
        /// </summary>
        internal bool HasValidIntegrity()
        {
            // An empty or whitespace Integrity fails without hashing; the ordinal comparison
            // matches the uppercase hex that FetchIntegrity produces.
            return !string.IsNullOrWhiteSpace(Integrity) && Integrity == FetchIntegrity();
        }

        /// <summary>
        /// Validates the hash that was stored together with the license in the registry
        /// </summary>
        internal bool HasValidRegistryHash()
        {
            try
            {
                // FetchHash dereferences LicenseType, Software and Features without null checks,
                // so a missing child makes it throw, which the catch turns into false.
                return !string.IsNullOrWhiteSpace(Hash) && Hash == FetchHash();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string FetchHash()
        {
            // Values are concatenated with no separators using the current culture's default
            // formatting for bools and dates, so a stored digest only matches when computed under
            // the same culture settings.
            StringBuilder sb = new StringBuilder();

            sb.Append(Key);
            sb.Append(Active);
            // Because the registry keeps only the date, a stored digest matches after Read only if
            // both dates were at midnight when Write ran.
            sb.Append(RunsUntil);
            sb.Append(UpdatesUntil);
            sb.Append(CustomerName);
            sb.Append(CustomerEmail);
            sb.Append(CustomerId);
            sb.Append(Major);
            sb.Append(Minor);
            sb.Append(Patch);
            sb.Append(Revision);
            // Child digests are recomputed from their current fields, not taken from their stored
            // Hash values.
            sb.Append(LicenseType.FetchHash());
            sb.Append(Software.FetchHash());

            // Features are hashed in list order, so Read must return them in the same order they
            // had when Write ran for the stored Hash to match.
            foreach (LicenseFeature feat in Features)
            {
                sb.Append(feat.FetchHash());
            }

            return LicenseDefinitions.Hash(sb.ToString(), LicenseDefinitions.HASH_SALT);
        }

        /// <summary>
        /// Writes the currnet license data to the registry
        /// </summary>
        /// <param name="key"></param>
        public void Write(RegistryKey key)
        {
            RegistryManager regManager = new RegistryManager(key);
            regManager.WriteValue(Key, LicenseDefinitions.REG_L_LICENSE);
            regManager.WriteValue(Active, LicenseDefinitions.REG_L_ACTIVE);
            // EncryptTime takes the current culture's short date, removes dots and commas and
            // multiplies by 7; 05.03.2025 becomes 5032025 * 7 = 35224175.
            regManager.WriteValue(LicenseDefinitions.EncryptTime(RunsUntil), LicenseDefinitions.REG_L_RUNS_UNTIL);
            regManager.WriteValue(LicenseDefinitions.EncryptTime(UpdatesUntil), LicenseDefinitions.REG_L_UPDATES_UNTIL);
            regManager.WriteValue(CustomerName, LicenseDefinitions.REG_L_CUSTOMER_NAME);
            regManager.WriteValue(CustomerEmail, LicenseDefinitions.REG_L_CUSTOEMR_EMAIL);
            regManager.WriteValue(CustomerId, LicenseDefinitions.REG_L_CUSTOMER_ID);
            regManager.WriteValue(Major, LicenseDefinitions.REG_L_V_MAJOR);
            regManager.WriteValue(Minor, LicenseDefinitions.REG_L_V_MINOR);
            regManager.WriteValue(Patch, LicenseDefinitions.REG_L_V_PATCH);
            regManager.WriteValue(Revision, LicenseDefinitions.REG_L_V_REVISION);
            regManager.WriteValue(Erneuert, LicenseDefinitions.REG_L_ERNEUERT);

            // Each child goes into a subkey that is opened if present and created otherwise; if no
            // key results, that child is skipped.
            RegistryKey licTypeKey = null;
            if (regManager.RegistryKeyExists(LicenseDefinitions.REG_L_TYPE))
            {
                licTypeKey = regManager.GetRegistryKey(LicenseDefinitions.REG_L_TYPE);
            }
            else
            {
                licTypeKey = regManager.CreateRegistryKey(LicenseDefinitions.REG_L_TYPE);
            }

            if (licTypeKey != null)
            {
                LicenseType.Write(licTypeKey);
            }

            RegistryKey softKey = null;
            if (regManager.RegistryKeyExists(LicenseDefinitions.REG_L_SOFTWARE))
            {
                softKey = regManager.GetRegistryKey(LicenseDefinitions.REG_L_SOFTWARE);
            }
            else
            {
                softKey = regManager.CreateRegistryKey(LicenseDefinitions.REG_L_SOFTWARE);
            }

            if (softKey != null)
            {
                Software.Write(softKey);
            }

            RegistryKey featKey = null;
            if (regManager.RegistryKeyExists(LicenseDefinitions.REG_L_FEATURES))
            {
                featKey = regManager.GetRegistryKey(LicenseDefinitions.REG_L_FEATURES);
            }
            else
            {
                featKey = regManager.CreateRegistryKey(LicenseDefinitions.REG_L_FEATURES);
            }

            if (featKey != null)
            {
                RegistryManager fetMan = new RegistryManager(featKey);

                // All existing feature subkeys are deleted first so features removed from the list
                // do not survive, then each feature gets a fresh subkey named by its Id.
                foreach (string licKeyName in featKey.GetSubKeyNames())
                {
                    fetMan.DeleteRegistryKey(licKeyName);
                }

                foreach (LicenseFeature feat in Features)
                {
                    RegistryKey fetKey = fetMan.CreateRegistryKey(feat.Id.ToString());
                    if (fetKey != null)
                    {
                        feat.Write(fetKey);
                    }
                }
            }


            // Computed after the children are written, which also sets their own Hash values, and
            // kept both on this object and in the registry.
            Hash = FetchHash();
            regManager.WriteValue(Hash, LicenseDefinitions.REG_L_HASH);
        }

        /// <summary>
        /// Creates a new license out of registry keys
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static License Read(RegistryKey key)
        {
            // Absent scalar values fall back to an empty string, false or 0.
            RegistryManager regManager = new RegistryManager(key);

            License lic = new License();
            lic.Key = regManager.GetValue(LicenseDefinitions.REG_L_LICENSE)?.ToString() ?? string.Empty;
            lic.Active = Convert.ToBoolean(regManager.GetValue(LicenseDefinitions.REG_L_ACTIVE) ?? false);
            lic.CustomerName = regManager.GetValue(LicenseDefinitions.REG_L_CUSTOMER_NAME)?.ToString() ?? string.Empty;
            lic.CustomerEmail = regManager.GetValue(LicenseDefinitions.REG_L_CUSTOEMR_EMAIL)?.ToString() ?? string.Empty;
            lic.CustomerId = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_CUSTOMER_ID) ?? 0);
            lic.Major = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_V_MAJOR) ?? 0);
            lic.Minor = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_V_MINOR) ?? 0);
            lic.Patch = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_V_PATCH) ?? 0);
            lic.Revision = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_V_REVISION) ?? 0);
            lic.Erneuert = Convert.ToInt32(regManager.GetValue(LicenseDefinitions.REG_L_ERNEUERT) ?? 0);

            // An absent date keeps DateTime's default and a stored 0 decodes to DateTime.MinValue;
            // otherwise DecryptTime divides by 7, pads to eight digits and parses dd.MM.yyyy, so
            // 35224175 gives 05.03.2025, and it returns the current time if parsing fails.
            var runsUntilObj = regManager.GetValue(LicenseDefinitions.REG_L_RUNS_UNTIL);
            if (runsUntilObj != null)
            {
                lic.RunsUntil = LicenseDefinitions.DecryptTime(Convert.ToInt32(runsUntilObj ?? 0));
            }

            var updatesUntilObj = regManager.GetValue(LicenseDefinitions.REG_L_UPDATES_UNTIL);
            if (updatesUntilObj != null)
            {
                lic.UpdatesUntil = LicenseDefinitions.DecryptTime(Convert.ToInt32(updatesUntilObj));
            }

            // Loaded but not checked here.
            lic.Hash = regManager.GetValue(LicenseDefinitions.REG_L_HASH)?.ToString() ?? string.Empty;

            // A missing Type or Software subkey aborts the read with a plain Exception, so no
            // License is returned without both children.
            RegistryKey licTypeKey = regManager.GetRegistryKey(LicenseDefinitions.REG_L_TYPE);
            if (licTypeKey != null)
            {
                lic.LicenseType = LicenseType.Read(licTypeKey);
            }
            else
            {
                throw new Exception("Der Registry Key des Lizenztyp wurde nicht gefunden!");
            }

            RegistryKey softKey = regManager.GetRegistryKey(LicenseDefinitions.REG_L_SOFTWARE);
            if (softKey != null)
            {
                lic.Software = Software.Read(softKey);
            }
            else
            {
                throw new Exception("Der Registry Key der Software wurde nicht gefunden!");
            }

            // A missing Features subkey leaves an empty list; otherwise features arrive in the
            // order GetSubKeyNames returns.
            lic.Features = new List<LicenseFeature>();

            RegistryKey feats = regManager.GetRegistryKey(LicenseDefinitions.REG_L_FEATURES);
            if (feats != null)
            {
                RegistryManager regManager2 = new RegistryManager(feats);

                foreach (string licKeyName in feats.GetSubKeyNames())
                {
                    RegistryKey fetKey = regManager2.GetRegistryKey(licKeyName);
                    if (fetKey != null)
                    {
                        lic.Features.Add(LicenseFeature.Read(fetKey));
                    }
                }
            }

            return lic;
        }

        /// <summary>
        /// Validates this <see cref="License"/> by hashing its contents and comparing
        /// them to the given <see cref="Hash"/>
        /// </summary>
        /// <exception cref="InvalidHashException">If the <see cref="Hash"/> does not match</exception>
        public void ValidateIntegrity(string hardwareId)
        {
            // For license type id 1 only the LicenseType's own stored hash is checked, and the
            // license, software and feature hashes are skipped.
            if (LicenseType != null && LicenseType.LicenseTypeId == 1)
            {
                LicenseType.ValidateIntegrity();
                return;
            }

            // Otherwise the license Hash must match FetchHash, then each child's stored hash is
            // checked in turn, and the first mismatch throws InvalidHashException.
            if (string.IsNullOrWhiteSpace(Hash) || Hash != FetchHash())
            {
                throw new InvalidHashException();
            }

            LicenseType?.ValidateIntegrity();
            Software?.ValdiateIntegrity();

            foreach (LicenseFeature feat in Features)
            {
                feat.ValidateIntegrity();
            }
        }
        #endregion
    }
}
