using System;
using System.IO;

namespace AnhangExporter.Core.Tobit;

public class DavidAttachementFile
{
    public FileInfo FileInfo { get; set; } = null!;
    public int AttachementIndex { get; set; }

    private string _OriginalName = null!;
    public string OriginalName
    {
        get => _OriginalName ?? string.Empty;
        set
        {
            _OriginalName = value;
            // The file type is always derived from the name, so "report.pdf" gives ".pdf". Any
            // value set directly is overwritten on the next name assignment.
            OriginalFileType = value is not null ? Path.GetExtension(value) : string.Empty;
        }
    }

    public string OriginalFileType { get; set; } = string.Empty;
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="DavidAttachementFile"/> class.
    /// </summary>
    public DavidAttachementFile() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DavidAttachementFile"/> class from an existing file path.
    /// </summary>
    /// <param name="file">The path to the source attachment file.</param>
    public DavidAttachementFile(string file)
    {
        FileInfo = new FileInfo(file);

        // The extension is read as hex after dropping ".$" and leading zeros, so ".$0A" gives "A",
        // which is 10. If parsing fails, as with ".$00" (empty after trimming), the index stays 0.
        _ = int.TryParse(Path.GetExtension(FileInfo.FullName)
                .Replace(".$", "")
                .TrimStart('0'),
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.CurrentCulture,
            out int index);
        AttachementIndex = index;

        // The whole file is read here, so callers that wait for a lock must do so before
        // constructing.
        Content = File.ReadAllBytes(FileInfo.FullName);
        Id = Path.GetFileNameWithoutExtension(FileInfo.FullName);
    }
}
