#region Using Directives

using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace License.Library
{
    /// <summary>
    /// License Hilfsklasse
    /// </summary>
    public static class LicenseDefinitions
    {
        #region Felder

        /// <summary>
        /// Hash
        /// </summary>
        public const string REG_L_HASH = "Color";

        /// <summary>
        /// Lizenz key
        /// </summary>
        public const string REG_L_LICENSE = "License";

        /// <summary>
        /// Status ob die Lizenz aktiv ist
        /// </summary>
        public const string REG_L_ACTIVE = "Active";

        /// <summary>
        /// Enzeitpunkt nach dem die Software nicht mehr funktioniert
        /// </summary>
        public const string REG_L_RUNS_UNTIL = "Color2";

        /// <summary>
        /// Endzeitpunkt für Updates
        /// </summary>
        public const string REG_L_UPDATES_UNTIL = "Color3";

        /// <summary>
        /// Name des Kunden
        /// </summary>
        public const string REG_L_CUSTOMER_NAME = "Name";

        /// <summary>
        /// E-Mail des Kunden
        /// </summary>
        public const string REG_L_CUSTOEMR_EMAIL = "Email";

        /// <summary>
        /// Kunden ID
        /// </summary>
        public const string REG_L_CUSTOMER_ID = "Id";

        /// <summary>
        /// Hauptversion
        /// </summary>
        public const string REG_L_V_MAJOR = "Major";

        /// <summary>
        /// Unterversion
        /// </summary>
        public const string REG_L_V_MINOR = "Minor";

        /// <summary>
        /// Patch Version
        /// </summary>
        public const string REG_L_V_PATCH = "Patch";

        /// <summary>
        /// Revisions Version
        /// </summary>
        public const string REG_L_V_REVISION = "Revision";

        /// <summary>
        /// Lizenztyp
        /// </summary>
        public const string REG_L_TYPE = "Type";

        /// <summary>
        /// Software
        /// </summary>
        public const string REG_L_SOFTWARE = "Software";

        /// <summary>
        /// Features
        /// </summary>
        public const string REG_L_FEATURES = "Features";

        public const string REG_L_ERNEUERT = "Color4";

        /// <summary>
        /// Lizenztyp ID
        /// </summary>
        public const string REG_T_LICENSE_TYPE_ID = "Id";

        /// <summary>
        /// Name des Lizenztyps
        /// </summary>
        public const string REG_T_NAME = "Name";

        /// <summary>
        /// Ob eine Zeitliche Begrenzung vorliegt
        /// </summary>
        public const string REG_T_TIME_LIMITED = "TimeLimited";

        /// <summary>
        /// Hash
        /// </summary>
        public const string REG_T_HASH = "Color";

        /// <summary>
        /// Feature id
        /// </summary>
        public const string REG_F_ID = "Id";

        /// <summary>
        /// Lizenz Key
        /// </summary>
        public const string REG_F_LICENSE = "License";

        /// <summary>
        /// Feature id
        /// </summary>
        public const string REG_F_FEATURE_ID = "FeatureId";

        /// <summary>
        /// Features menge
        /// </summary>
        public const string REG_F_AMOUNT = "Amount";

        /// <summary>
        /// Name des Features
        /// </summary>
        public const string REG_F_NAME = "Name";

        /// <summary>
        /// Hash
        /// </summary>
        public const string REG_F_HASH = "Color";

        /// <summary>
        /// Software id
        /// </summary>
        public const string REG_S_SOFTWARE_ID = "Id";

        /// <summary>
        /// Software Name
        /// </summary>
        public const string REG_S_NAME = "Name";

        /// <summary>
        /// Hash
        /// </summary>
        public const string REG_S_HASH = "Color";

        /// <summary>
        /// Anzahl Versuche einen Client zu erreichenn
        /// </summary>
        public const int API_TRIES = 3;

        /// <summary>
        /// Wieviele Tage zu dem Datumspanne hinzugefügt werden soll falls der Server nicht 
        /// erreichbar ist
        /// </summary>
        public const int API_ADD_DAYS_IF_UNAVAILABLE = 2;

        /// <summary>
        /// Salz für die Hashes
        /// </summary>
        public const string HASH_SALT = "dlfoTUctw7";

        /// <summary>
        /// Text für Demo Archive
        /// </summary>
        public const string DEMO_REGISTER_TEXT = "Geben Sie Ihre Daten an, um eine Demo Lizenz anzufordern.";

        /// <summary>
        /// Der Text für die Registrierung der Free Version
        /// </summary>
        public const string FREE_REGISTER_TEXT = "Um die Software zu nutzen, müssen Sie sich einmal registrieren. Ihre Daten werde nur für die Zählung der aktivierten Lizenzen genutzt und die Lizenz kann so einfach auf eine Pro Version nach dem Kauf upgegraded werden. \r\nWenn sie eine Version vor der 4.0.0.0 besaßen müssen eine upgrade Lizenz kaufen und sich neu registrieren .\r\n";

        /// <summary>
        /// Titel für das Demo Registrieren Fenster
        /// </summary>
        public const string DEMO_REGISTER_TITLE = "Demo anfordern";

        /// <summary>
        /// Titel für die Registrierung der Free Version
        /// </summary>
        public const string FREE_REGISTER_TITLE = "Registrieren";

        #endregion

        #region Hasher

        /// <summary>
        /// Hasht das Angegebene in eine SHA256 Zeichenfolge
        /// </summary>
        /// <param name="raw">Treib der gehasht werden soll</param>
        /// <returns>SHA 256 Hash</returns>
        public static string Hash(string raw, string? salt = null)
        {
            if (!string.IsNullOrWhiteSpace(salt))
            {
                raw += salt;
            }

            StringBuilder sb = new StringBuilder();
            using (SHA256 hash = SHA256.Create())
            {
                foreach (byte b in hash.ComputeHash(Encoding.ASCII.GetBytes(raw)))
                {
                    sb.Append(b.ToString("X2"));
                }

                return sb.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Wandelt ein DateTime Object in ein Integer verschlüsselt um
        /// </summary>
        /// <param name="endzeit">Endzeit das in einen Integer umgewandelt werden soll</param>
        /// <returns>Verschlüsselte Endzeit</returns>
        public static int EncryptTime(DateTime endzeit)
        {
            return (Convert.ToInt32(endzeit.ToShortDateString().Replace(".", "").Replace(",", "")) * 7);
        }

        /// <summary>
        /// Entschlüsselt einen Integer der die Endzeitpunkt drstellt zu einem DateTime Object
        /// </summary>
        /// <param name="endzeit">Endzeitpunkt</param>
        /// <returns>Endzeitpunkt alsd DateTime</returns>
        public static DateTime DecryptTime(int endzeit)
        {
            if (endzeit == 0)
            {
                return DateTime.MinValue;
            }

            endzeit = (endzeit / 7);
            string endzeit2 = endzeit.ToString();

            if (endzeit2.Length < 8)
            {
                endzeit2 = "0" + endzeit2;
            }

            string endzeitCorrect = $"{endzeit2.Substring(0, 2)}.{endzeit2.Substring(2, 2)}.{endzeit2.Substring(4, 4)}";

            DateTime endzeitOut = DateTime.Now;
            try
            {
                endzeitOut = Convert.ToDateTime(endzeitCorrect);
            }
            catch (Exception)
            {
                // Silent
            }

            return endzeitOut;
        }
    }

}
