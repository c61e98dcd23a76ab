using AnhangExporter.Core.Serialization;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace AnhangExporter.Core
{
    /// <summary>
    /// All access goes through BaseKey, which by default is the 64-bit view of LocalMachine, so 32-
    /// and 64-bit processes resolve the same paths. Writing requires write access to that hive.
    /// </summary>
    [SupportedOSPlatform("windows")]
    /// Registry Zugriffe via XML und JSON Dateien
    public class RegistryData
    {
        /// <summary>
        /// Settable so another hive or view can be used. It is never disposed here.
        /// </summary>
        public static RegistryKey? BaseKey { get; set; } = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        /// <summary>
        /// Liest eine Instanz des Objektes über Registry als XML/Json Datei
        /// </summary>
        /// <param name="type">XML oder Json</param>
        /// <typeparam name="T">Typ des Objektes</typeparam>
        /// <param name="path">Registry Pfad</param>
        /// <param name="key">Registry Key</param>
        /// <returns>Erfolg, das Objekt, Hinweis</returns>
        public static (bool Success, T? Value, string Message) Read<T>(string path, string key, RegistrySettingsType type) where T : class
        {
            // Returns (success, object, message). The stored value is turned into a string and
            // deserialized as XML or JSON. Unknown types fall back to XML.
            var extract = Read(path, key);
            if (!extract.Item1) return (false, null, extract.Item3);
            // A value that exists but reads as null is reported as failure.
            if (extract.Item2 == null) return (false, null, "Die gelesenen Daten waren null");

            string orgstring = extract.Item2?.ToString() ?? string.Empty;
            return type switch
            {
                RegistrySettingsType.XML => XMLWriter.Deserialize<T>(orgstring),
                RegistrySettingsType.JSON => JSONWriter.Deserialize<T>(orgstring),
                _ => XMLWriter.Deserialize<T>(orgstring),
            };
        }

        /// <summary>
        /// Liest eine Instanz eines Objektes über Registry als XML/Json Datei
        /// </summary>
        /// <param name="path">Registry Pfad</param>
        /// <param name="key">Registry Key</param>
        /// <returns>Erfolg, das Objekt, Hinweis</returns>
        public static (bool, object?, string) Read(string path, string key)
        {
            // The two checks report a missing path and a missing value with different messages.
            // Each check opens the key again.
            if (!Exists(path))
            {
                return (false, null, "Der Registry Pfad konnte nicht gefunden werden");
            }
            if (!Exists(path, key))
            {
                return (false, null, "Der Registry Key konnte nicht gefunden werden");
            }
            return ReadKey(path, key);
        }

        /// <summary>
        /// Speichert eine Instanz des Objektes über Registry als XML/Json Datei
        /// </summary>
        /// <param name="element">Objekt</param>
        /// <param name="path">Registry Pfad</param>
        /// <param name="key">Registry Key</param>
        /// <param name="type">XML oder Json</param>
        /// <typeparam name="T">Typ des Objektes</typeparam>
        /// <returns>Erfolg, Hinweis</returns>
        public static (bool Success, string Message) Write<T>(T element, string path, string key, RegistrySettingsType type)
        {
            // Unknown types serialize as XML, matching Read<T>, so a value written and read with
            // the same type round-trips.
            var serialize = type switch
            {
                RegistrySettingsType.XML => XMLWriter.Serialize<T>(element),
                RegistrySettingsType.JSON => JSONWriter.Serialize<T>(element),
                _ => XMLWriter.Serialize<T>(element),
            };
            if (serialize.Item1)
            {
                return Write(serialize.Item2, path, key);
            }
            else
            {
                return (false, serialize.Item3);
            }
        }

        /// <summary>
        /// alles schreiben
        /// </summary>
        /// <param name="element">Die Daten die geschrieben werden sollen</param>
        /// <param name="path">Der Registry Pfad, wird erstellt, wenn noch nicht vorhanden</param>
        /// <param name="key">Der Key der gesetzt wird</param>
        public static (bool, string) Write(object element, string path, string key)
        {
            // The path is created on demand, so writing needs no prior setup.
            if (!Exists(path))
            {
                var created = CreatePath(path);
                if (!created.Item1)
                {
                    return (false, created.Item3);
                }
            }
            return WriteKey(path, key, element);
        }

        public static bool Exists(string path)
        {
            // A blank path counts as missing without touching the registry.
            if (string.IsNullOrWhiteSpace(path)) return false;
            return BaseKey?.OpenSubKey(path) != null;
        }

        public static bool Exists(string path, string key)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(key)) return false;
            if (!Exists(path)) return false;
            using var openSubKey = BaseKey?.OpenSubKey(path);
            // GetValue returns null for a missing value, so an existing value is found whatever
            // its kind.
            return openSubKey?.GetValue(key) != null;
        }

        /// <summary>
        /// Hilfsmethode - Pfad erstellen
        /// </summary>
        private static (bool, RegistryKey?, string) CreatePath(string path)
        {
            // CreateSubKey also opens a key that already exists, so this succeeds for an existing
            // path.
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return (false, null, "Pfad ist leer oder null");

                var key = BaseKey?.CreateSubKey(path, true);

                // Auf 64-Bit Systemen auch die 32-Bit (WOW6432Node) Registry-Pfade anlegen,
                // damit 32-Bit Anwendungen (z.B. TobitDavidEMailExporter Add-In) die Werte lesen koennen.
                if (BaseKey == Registry.LocalMachine && path.StartsWith(@"SOFTWARE\AnhangExporter"))
                {
                    // Errors while creating the mirrored path are swallowed, so the main path
                    // counts as created even if the mirror failed.
                    try
                    {
                        // Fuer 64-Bit-Pfad: einen 32-Bit-Pfad erstellen
                        if (!path.Contains("WOW6432Node"))
                        {
                            // Example: SOFTWARE\AnhangExporter\X becomes
                            // SOFTWARE\WOW6432Node\AnhangExporter\X. Replace changes every
                            // occurrence of "SOFTWARE\" in the path.
                            var pathForThirtyTwoBit = path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\");
                            BaseKey?.CreateSubKey(pathForThirtyTwoBit, true);
                        }
                        else
                        {
                            // Fuer 32-Bit-Pfad: einen 64-Bit-Pfad erstellen
                            var pathFor64Bit = path.Replace(@"SOFTWARE\WOW6432Node\", @"SOFTWARE\");
                            // Example: SOFTWARE\WOW6432Node\AnhangExporter\X becomes
                            // SOFTWARE\AnhangExporter\X.
                            BaseKey?.CreateSubKey(pathFor64Bit, true);
                        }
                    }
                    catch { }
                }

                return (true, key, "Erfolgreich Key erstellt");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        /// <summary>
        /// Hilfsmethode - Key erstellen
        /// </summary>
        private static (bool, RegistryKey?, string) CreateKey(string path, string key)
        {
            // Creates key as a subkey of path, not as a value, and path must already exist. The
            // parent handle is disposed here; the returned child is left to the caller.
            try
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(key)) return (false, null, "Pfad oder Key ist leer oder null");

                RegistryKey? parent = BaseKey?.OpenSubKey(path, true);
                try
                {
                    if (parent == null) return (false, null, "Parent registry key could not be opened");
                    var childKey = parent.CreateSubKey(key, true);
                    return (true, childKey, "Erfolgreich Key erstellt");
                }
                finally
                {
                    parent?.Dispose();
                }
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        /// <summary>
        /// Hilfsmethode - Key lesen
        /// </summary>
        private static (bool, object?, string) ReadKey(string path, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(key)) return (false, null, "Pfad oder Key ist leer oder null");
                // If the key was removed after the existence checks, this yields null with success
                // true. Read<T> then reports the null.
                var subKey = BaseKey?.OpenSubKey(path);
                return (true, subKey?.GetValue(key), "Registry Key erfolgreich gelesen");
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }
        /// <summary>
        /// Hilfsmethode - Key setzten
        /// </summary>
        private static (bool, string) WriteKey(string path, string key, object obj)
        {
            // Writes the main path first and only then the mirrored one. Mirror failures are
            // swallowed, so the result reflects the main path only.
            try
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(key))
                    return (false, "Pfad oder Key ist leer oder null");
                // Null if the path is missing, which Write avoids by creating the path beforehand.
                RegistryKey? registryKey = BaseKey?.OpenSubKey(path, true);
                try
                {
                    if (registryKey == null) return (false, "Registry key could not be opened for writing");
                    // SetValue derives the value kind from the object's type; a string, for
                    // example, is stored as REG_SZ.
                    registryKey.SetValue(key, obj);

                    // Auf 64-Bit Systemen auch die 32-Bit (WOW6432Node) Registry-Pfade schreiben
                    // damit 32-Bit Anwendungen (z.B. TobitDavidEMailExporter Add-In) die Werte lesen koennen.
                    // UseForDav liegt nie unter AnhangExporter-Pfad, daher hier nicht relevant
                    if (BaseKey?.Name == Registry.LocalMachine.Name && path.StartsWith(@"SOFTWARE\AnhangExporter"))
                    {
                        try
                        {
                            string mirrorPath;
                            if (!path.Contains("WOW6432Node"))
                            {
                                // Fuer 64-Bit-Pfad: auch 32-Bit-Pfad schreiben
                                mirrorPath = path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\");
                                // A missing mirror path is created first, so the other registry
                                // view receives the same value without prior setup.
                                if (!Exists(mirrorPath))
                                {
                                    BaseKey?.CreateSubKey(mirrorPath);
                                }
                                using RegistryKey? secondHive = BaseKey?.OpenSubKey(mirrorPath, true);
                                secondHive?.SetValue(key, obj);
                            }
                            else
                            {
                                // Fuer 32-Bit-Pfad: auch 64-Bit-Pfad schreiben
                                mirrorPath = path.Replace(@"SOFTWARE\WOW6432Node\", @"SOFTWARE\");
                                if (!Exists(mirrorPath))
                                {
                                    BaseKey?.CreateSubKey(mirrorPath);
                                }
                                using RegistryKey? secondHive = BaseKey?.OpenSubKey(mirrorPath, true);
                                secondHive?.SetValue(key, obj);
                            }
                        }
                        catch { }
                    }

                    return (true, "Erfolgreich geschrieben");
                }
                finally
                {
                    registryKey?.Dispose();
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
