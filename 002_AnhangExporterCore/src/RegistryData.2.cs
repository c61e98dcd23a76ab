using System;
using System.Security.Principal;
using AnhangExporter.Core.Serialization;
using Microsoft.Win32;

namespace AnhangExporter.Core
{
    public class RegistryData
    {
        public static RegistryKey BaseKey { get; set; } = Registry.LocalMachine;

        /// <summary>
        /// Liest einen Wert, welcher als XML in der Registry gespeichert wurde und lädt es in ein Objekt
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static (bool isSuccess, T objtect, string msg) Read<T>(string path, string key, RegistrySettingsType type)
        {
            var (isSucc, dat, msg) = Read(path, key);

            if (!isSucc)
                return (false, default(T), msg);
            if (dat == null)
                return (false, default(T), "Die gelesenen Daten waren null");

            var xmlCont = dat.ToString();
            switch (type)
            {
                case RegistrySettingsType.XML:
                    return AnhangExporter.Core.Serialization.XMLWriter.Deserialize<T>(xmlCont);
                case RegistrySettingsType.JSON:
                    return AnhangExporter.Core.Serialization.JSONWriter.Deserialize<T>(xmlCont);
                default:
                    return AnhangExporter.Core.Serialization.XMLWriter.Deserialize<T>(xmlCont);
            }
        }

        /// <summary>
        /// Liest einen Wert aus der Registry
        /// </summary>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static (bool isSuccess, object data, string msg) Read(string path, string key)
        {
            if (!Exists(path))
                return (false, null, "Der Registry Pfad konnte nicht gefunden werden");
            if (!Exists(path, key))
                return (false, null, "Der Registry Key konnte nicht gefunden werden");
            return ReadKey(path, key);
        }

        /// <summary>
        /// Schreibt ein Objekt in die Registry als XML
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static (bool isSuccess, string msg) Write<T>(T element, string path, string key, RegistrySettingsType type)
        {
            (bool isSucc, string xml, string msg) serRes;

            switch (type)
            {
                case RegistrySettingsType.XML:
                    serRes = AnhangExporter.Core.Serialization.XMLWriter.Serialize<T>(element);
                    break;
                case RegistrySettingsType.JSON:
                    serRes = AnhangExporter.Core.Serialization.JSONWriter.Serialize<T>(element);
                    break;
                default:
                    serRes = AnhangExporter.Core.Serialization.XMLWriter.Serialize<T>(element);
                    break;
            }
            if (serRes.isSucc)
            {
                return Write(serRes.xml, path, key);
            }
            else
            {
                return (false, serRes.msg);
            }
        }

        /// <summary>
        /// Schreibt ein Objekt in die Registry
        /// </summary>
        /// <param name="element"></param>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static (bool isSuccess, string msg) Write(object element, string path, string key)
        {
            if (!Exists(path))
            {
                var ct = CreatePath(path);
                if (!ct.isSuccess)
                    return (false, ct.msg);
            }

            return WriteKey(path, key, element);
        }

        /// <summary>
        /// Prüft, ob der Pfad in der Registry existiert
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool Exists(string path)
        {
            return BaseKey.OpenSubKey(path) != null;
        }

        public static bool Exists(string path, string key)
        {
            if (!Exists(path))
                return false;
            return BaseKey.OpenSubKey(path).GetValue(key) != null;
        }

        /// <summary>
        /// Erstellt den Registry Key in der Registry und gibt den Key zurück (ist er leer wurde er NICHT erstellt)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static (bool isSuccess, RegistryKey key, string msg) CreatePath(string path)
        {
            try
            {
                var reg = BaseKey
                    .CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree);
                return (true, reg, "Erfolgreich Key erstellt");
            }
            catch (Exception e)
            {
                return (false, null, e.Message);
            }
        }

        private static (bool isSuccess, RegistryKey key, string errMsg) CreateKey(string path, string key)
        {
            try
            {
                var reg = BaseKey
                    .OpenSubKey(path, true)
                    .CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
                return (true, reg, "Erfolgreich Key erstellt");
            }
            catch (Exception e)
            {
                return (false, null, e.Message);
            }
        }

        /// <summary>
        /// Liest einen Wert aus der Registry
        /// </summary>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static (bool isSuccess, object data, string msg) ReadKey(string path, string key)
        {
            try
            {
                RegistryKey reg = BaseKey.OpenSubKey(path);
                return (true, reg.GetValue(key), "Registry Key erfolgreich gelesen");
            }
            catch (Exception e)
            {
                return (false, null, e.Message);
            }
        }

        /// <summary>
        /// Schreibt einen Wert in die Registry
        /// </summary>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static (bool isSuccess, string msg) WriteKey(string path, string key, object obj)
        {
            try
            {
                RegistryKey reg = BaseKey.OpenSubKey(path, true);
                reg.SetValue(key, obj);
                return (true, "Erfolgreich geschrieben");
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
