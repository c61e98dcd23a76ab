/*
 * Serializes and deserializes with System.Text.Json, turning any exception into a false flag with
 * its message as info, and an empty string or default value as data.
 */
using System.Text.Json;

namespace AnhangExporter.Core.Serialization;

/// <summary>
/// JSON-Gegenstück zu <see cref="XMLWriter"/>: gleiche Rückgabeform, Fehler kommen als Meldung zurück.
/// </summary>
public static class JSONWriter
{
    public static (bool success, string data, string info) Serialize<T>(T element)
    {
        try
        {
            return (true, JsonSerializer.Serialize(element), "Erfolgreich serialisiert");
        }
        catch (Exception e)
        {
            return (false, "", e.Message);
        }
    }

    public static (bool success, T? data, string info) Deserialize<T>(string data)
    {
        try
        {
            // Deserializing the JSON literal null still succeeds, with default data, so the
            // success flag alone does not promise a value.
            return (true, JsonSerializer.Deserialize<T>(data), "Erfolgreich deserialisiert");
        }
        catch (Exception e)
        {
            return (false, default, e.Message);
        }
    }
}
