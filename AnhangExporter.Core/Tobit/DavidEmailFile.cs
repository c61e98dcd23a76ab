using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AnhangExporter.Core.Tobit;

public class DavidEmailFile
{
    public string Directory { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public List<DavidAttachementFile> Attachements { get; set; } = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="DavidEmailFile"/> class.
    /// </summary>
    public DavidEmailFile() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DavidEmailFile"/> class from an existing archive.
    /// </summary>
    /// <param name="id">The email archive identifier.</param>
    /// <param name="directory">The directory that contains the email archive.</param>
    /// <param name="load"><see langword="true"/> to load attachment metadata immediately; otherwise <see langword="false"/>.</param>
    public DavidEmailFile(string id, string directory, bool load = true)
    {
        Id = id;
        Directory = directory;

        // If loading fails, Attachements keeps its empty default.
        if (load && GetFileAttachements() is var result && result.Item1)
        {
            Attachements = result.Item2;
        }
    }

    /// <summary>
    /// Reads the original attachment names from the email archive index file.
    /// </summary>
    /// <returns>A tuple with a success flag, the array of names, and a status message.</returns>
    public (bool, string[], string) GetOriginalAttachementNames()
    {
        var startpos = 85;
        var nextoffset = 111;
        // The empty first entry makes names[i] match attachment index i, because index 0 belongs
        // to the ".$00" index file itself.
        var names = new List<string> { "" };

        var filepath = Path.Combine(this.Directory, this.Id + ".$00");
        if (!File.Exists(filepath))
        {
            return (false, [], "Die Datei konnte nicht gefunden werden");
        }

        var datContent = File.ReadAllBytes(filepath);
        var position = 0;
        while (position < datContent.Length)
        {
            int sum = position + startpos;
            if (sum >= datContent.Length)
            {
                break;
            }

            var nameBytes = new List<byte>();
            while (sum < datContent.Length && datContent[sum] != 0)
            {
                nameBytes.Add(datContent[sum]);
                sum++;
            }

            // Convert with explicit codepage
            string name = Encoding.GetEncoding("IBM437").GetString(nameBytes.ToArray());

            // Remove weird characters
            name = Regex.Replace(name, @"[^\u0020-\u007A]+", string.Empty);
            name = Regex.Replace(name, @"[\u0040]+[\u0022]+[\u002A]+[\u002F]+", string.Empty);

            names.Add(name);
            nextoffset = 123 - nameBytes.Count;
            // The next record starts 123 minus the name's byte count after the terminator, so
            // records are 208 bytes apart: a 5-byte name at 85 ends at 90, and the next search
            // starts at 208, reading from 293.
            position = sum + nextoffset;
        }

        return (true, names.ToArray(), "");
    }

    /// <summary>
    /// Loads the attachment files for this email archive, waiting until each file is no longer locked.
    /// </summary>
    /// <param name="repetitions">The number of wait attempts.</param>
    /// <param name="timeout">The timeout passed to the wait.</param>
    /// <returns>The loaded attachment list.</returns>
    public async Task<List<DavidAttachementFile>> GetFileAttachments(int repetitions, int timeout)
    {
        var files = System.IO.Directory.GetFiles(Directory, Id + ".*");
        List<DavidAttachementFile> attachments = new();

        // A ".0tn" file marks the archive as a fax, and parts get generated names instead of index
        // lookups.
        if (files.Where(x => x.EndsWith("0tn")).Any())
        {
            foreach (var file in files)
            {
                // Only decimal extensions qualify, so ".001" becomes FAX_{Id}_1.tiff.
                if (int.TryParse(Path
                        .GetExtension(file)
                        .Replace(".", string.Empty), out int index) &&
                    await FileExtension.LoopWait(() => !FileExtension.IsFileLocked(file), repetitions, timeout).ConfigureAwait(false))
                {
                    var att = new DavidAttachementFile(file)
                    {
                        OriginalName = $"FAX_{Id}_{index}.tiff"
                    };
                    attachments.Add(att);
                }
            }
        }
        else
        {
            var (result, names, message) = GetOriginalAttachementNames();
            if (!result)
            {
                // Unlike the synchronous loader, a missing index file yields an empty list with no
                // message.
                return [];
            }

            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);
                // ".$00" is the index file, read separately. The wait runs only for matching
                // files. A file still locked after all attempts is skipped without notice.
                if (ext.StartsWith(".$") && ext != ".$00" &&
                    await FileExtension.LoopWait(() => !FileExtension.IsFileLocked(file), repetitions, timeout).ConfigureAwait(false))
                {
                    var att = new DavidAttachementFile(file);
                    // If the index falls outside the name table, OriginalName stays empty and the
                    // file is still added.
                    if (att.AttachementIndex >= 0 && att.AttachementIndex < names.Length)
                    {
                        att.OriginalName = names[att.AttachementIndex];
                    }
                    attachments.Add(att);
                }
            }
        }

        return attachments;
    }

    /// <summary>
    /// Loads attachments from the archive directory.
    /// </summary>
    /// <returns>A tuple with a success flag, the resulting attachments, and a status message.</returns>
    public (bool, List<DavidAttachementFile>, string) GetFileAttachements()
    {
        var files = System.IO.Directory.GetFiles(Directory, Id + ".*");
        List<DavidAttachementFile> attachments = new();

        if (files.Where(x => x.EndsWith("0tn")).Any())
        {
            foreach (var file in files)
            {
                if (int.TryParse(Path
                    .GetExtension(file)
                    .Replace(".", string.Empty), out int index))
                {
                    var att = new DavidAttachementFile(file)
                    {
                        OriginalName = $"FAX_{Id}_{index}.tiff"
                    };
                    attachments.Add(att);
                }
            }
        }
        else
        {
            var (result, names, message) = GetOriginalAttachementNames();
            if (!result)
            {
                return (false, new(), message);
            }

            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);
                if (ext.StartsWith(".$") && ext != ".$00")
                {
                    var att = new DavidAttachementFile(file);
                    if (att.AttachementIndex >= 0 && att.AttachementIndex < names.Length)
                    {
                        att.OriginalName = names[att.AttachementIndex];
                    }
                    attachments.Add(att);
                }
            }
        }

        return (true, attachments, "Attachments erfolgreich geladen");
    }
}
