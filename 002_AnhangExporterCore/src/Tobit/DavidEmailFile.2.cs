using System.Text;
using System.Text.RegularExpressions;

namespace AnhangExporter.Core.Tobit;

public class DavidEmailFile
{
    public string Directory { get; set; }
    public string Id { get; set; }

    public List<DavidAttachementFile> Attachements { get; set; }

    public DavidEmailFile()
    {

    }

    /// <summary>
    /// With load set, attachments are read at once; a failed read leaves an empty list, while load
    /// false leaves Attachements null.
    /// </summary>
    public DavidEmailFile(string id, string directory, bool load = true)
    {
        Id = id;
        Directory = directory;
        if (load)
        {
            var result = GetFileAttachements();
            if (result.success)
            {
                Attachements = result.data;
            }
            else
            {
                Attachements = [];
            }
        }
    }

    /// <summary>
    /// Reads the name table in the .$00 file. Each record's name starts a fixed offset into the
    /// record and ends at a zero byte.
    /// </summary>
    public (bool success, string[] data, string info) GetOriginalAttachementNames()
    {
        string file = Path.Combine(Directory, Id + ".$00");

        if (!File.Exists(file)) return (false, [], $"Die Datei konnte nicht gefunden werden");

        byte[] bytes = File.ReadAllBytes(file);

        int i = 0;
        int particlePosition = 85;
        int padding = 111;
        List<byte[]> list = [];
        // Position 0 stays empty so the first name read sits at position 1, because attachment
        // indices are used directly as positions in this array.
        List<string> fileNames = [""];

        while (i < bytes.Length)
        {
            List<byte> byteList = [];

            var start = i + particlePosition;

            while (bytes[start] != 0)
            {
                byteList.Add(bytes[start]);
                start++;
            }

            list.Add(byteList.ToArray());

            string test = Encoding.GetEncoding("IBM437").GetString(byteList.ToArray());

            // Keeps only characters from space to 'z', dropping braces, tilde, control and
            // non-ASCII bytes.
            test = Regex.Replace(test, @"[^\u0020-\u007A]+", string.Empty);

            test = Regex.Replace(test, @"[\u0040]+[\u0022]+[\u002A]+[\u002F]+", string.Empty);

            fileNames.Add(test);

            // The next record starts after the name, shifted by the cleaned length: a 10-character
            // name moves on 113 bytes past its zero byte.
            padding = 123 - test.Length;

            i = start + padding;
        }

        return (true, fileNames.ToArray(), "");
    }

    public async Task<List<DavidAttachementFile>> GetFileAttachments(int repetitions, int timeout)
    {
        var all = System.IO.Directory.GetFiles(this.Directory, this.Id + ".*");

        List<DavidAttachementFile> attachments = [];

        // A file ending in 0tn marks a fax, and its numerically named files become pages named
        // FAX_<Id>_<n>.tiff. Otherwise the .$NN files are attachments named from the .$00 table.
        if (all.Where(x => x.EndsWith("0tn")).Any())
        {
            foreach (var file in all)
            {
                var relevant = Path.GetExtension(file);
                relevant = relevant.Replace(".", string.Empty);

                if (int.TryParse(relevant, out var index))
                {
                    // Files still locked after all retries are skipped, not returned.
                    var fileUnlocked = await FileExtension.LoopWait(() => !file.IsFileLocked(), repetitions, timeout).ConfigureAwait(false);

                    if (!fileUnlocked)
                    {
                        continue;
                    }

                    var attachementFile = new DavidAttachementFile(file);

                    attachementFile.OriginalName = $"FAX_{Id}_{index}.tiff";

                    attachments.Add(attachementFile);
                }
            }
        }
        else
        {
            var result = GetOriginalAttachementNames();
            // Unlike GetFileAttachements, an unreadable name table gives an empty list with no
            // reason.
            if (!result.success) return [];

            foreach (var file in all)
            {
                var relevant = Path.GetExtension(file);

                if (!relevant.StartsWith(".$") || relevant == ".$00")
                {
                    continue;
                }

                var fileUnlocked = await FileExtension.LoopWait(() => !file.IsFileLocked(), repetitions, timeout).ConfigureAwait(false);

                if (!fileUnlocked)
                {
                    continue;
                }

                var attachementFile = new DavidAttachementFile(file);

                attachementFile.OriginalName = result.data[attachementFile.AttachementIndex];

                attachments.Add(attachementFile);
            }
        }

        return attachments;
    }


    public (bool success, List<DavidAttachementFile>? data, string info) GetFileAttachements()
    {
        var all = System.IO.Directory.GetFiles(this.Directory, this.Id + ".*");

        List<DavidAttachementFile> attachments = [];

        if (all.Where(x => x.EndsWith("0tn")).Any())
        {
            foreach (var file in all)
            {
                var relevant = Path.GetExtension(file);
                relevant = relevant.Replace(".", string.Empty);

                if (int.TryParse(relevant, out var index))
                {
                    var attachementFile = new DavidAttachementFile(file);

                    attachementFile.OriginalName = $"FAX_{Id}_{index}.tiff";

                    attachments.Add(attachementFile);
                }
            }
        }
        else
        {
            var result = GetOriginalAttachementNames();
            if (!result.success) return (false, null, result.info);

            foreach (var file in all)
            {
                var relevant = Path.GetExtension(file);

                if (!relevant.StartsWith(".$") || relevant == ".$00")
                {
                    continue;
                }

                var attachementFile = new DavidAttachementFile(file);

                attachementFile.OriginalName = result.data[attachementFile.AttachementIndex];

                attachments.Add(attachementFile);
            }
        }

        return (true, attachments, "Attachments erfolgreich geladen");
    }
}
