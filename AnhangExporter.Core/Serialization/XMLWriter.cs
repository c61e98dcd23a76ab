/*
 * Stores objects and lists as XML files, reporting each outcome as a success flag plus a German
 * status text or an exception message. Write and Read add file access around Serialize and
 * Deserialize. ReadList turns an empty file into an empty list. The list helpers read the whole
 * file, change the list in memory, and then rewrite the whole file.
 */
using System.Xml.Serialization;

namespace AnhangExporter.Core.Serialization;
public static class XMLWriter
{
    /// <summary>
    /// Calls Write with List&lt;T&gt; as the type, so the XML root is the whole list.
    /// </summary>
    public static (bool success, string info) WriteList<T>(this List<T> elemente, string datei)
    {
        return Write(elemente, datei);
    }

    public static (bool success, string info) Write<T>(T element, string datei)
    {
        try
        {
            var (success, xml, info) = Serialize(element);
            if (success)
            {
                // Replaces any existing file content completely.
                File.WriteAllText(datei, xml);
                return (true, "Erfolgreich geschrieben");
            }
            else
            {
                return (false, info);
            }
        }
        catch (Exception e)
        {
            return (false, e.Message);
        }
    }

    public static (bool success, List<T>? data, string info) ReadList<T>(this string datei)
    {
        var result = Read<List<T>>(datei);
        if (result.success)
        {
            // Read reports success with null data for a blank file; replacing that with an empty
            // list lets callers add to it at once. Example: an empty file gives (true, [], "Der
            // Inhalt der Datei war leer").
            result.data ??= [];
        }

        return result;
    }

    public static (bool success, T? data, string info) Read<T>(string datei)
    {
        try
        {
            var data = File.ReadAllText(datei);
            // A whitespace-only file counts as success, with default data and no deserialization
            // attempt.
            if (string.IsNullOrWhiteSpace(data)) return (true, default, "Der Inhalt der Datei war leer");
            var (success, output, info) = Deserialize<T>(data);
            if (success)
            {
                return (true, output, "Erfolgreich gelesen");
            }
            else
            {
                return (false, default, info);
            }
        }
        catch (Exception e)
        {
            return (false, default, e.Message);
        }
    }

    public static (bool success, string info) ListAppend<T>(T element, string datei)
    {
        (bool success, List<T>? list, string info) = ReadList<T>(datei);
        if (success)
        {
            // The list is not null here, because ReadList replaces null whenever it succeeds.
            list!.Add(element);
            return WriteList(list!, datei);
        }
        else
        {
            return (false, info);
        }
    }

    public static (bool success, string info) ListPrepend<T>(T element, string datei)
    {
        (bool success, List<T>? list, string info) = ReadList<T>(datei);
        if (success)
        {
            // Index 0 makes the element the first entry in the saved list.
            list!.Insert(0, element);

            return WriteList(list!, datei);
        }
        else
        {
            return (false, info);
        }
    }

    public static (bool success, string info) ListDelete<T>(T element, string datei)
    {
        (bool success, List<T>? list, string info) = ReadList<T>(datei);
        if (success)
        {
            while (list!.Contains(element)) list!.Remove(element);

            return WriteList(list!, datei);
        }
        else
        {
            return (false, info);
        }
    }

    public static (bool success, string info) ListDelete<T>(Predicate<T> removeCond, string datei)
    {
        (bool success, List<T>? list, string info) = ReadList<T>(datei);
        if (success)
        {
            // RemoveAll drops every element that matches the predicate in a single pass.
            list!.RemoveAll(removeCond);

            return WriteList(list!, datei);
        }
        else
        {
            return (false, info);
        }
    }

    public static (bool success, string data, string info) Serialize<T>(T element)
    {
        try
        {
            // The serializer is built from the compile-time T, not from the element's runtime
            // type.
            var xs = new XmlSerializer(typeof(T));
            using (StringWriter textwriter = new StringWriter())
            {
                xs.Serialize(textwriter, element);
                return (true, textwriter.ToString(), "Erfolgreich serialisiert");
            }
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
            var xs = new XmlSerializer(typeof(T));
            using (StringReader textReader = new StringReader(data))
            {
                return (true, (T)xs.Deserialize(textReader)!, "Erfolgreich deserialisiert");
            }
        }
        catch (Exception e)
        {
            return (false, default, e.Message);
        }
    }
}
