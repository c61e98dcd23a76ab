using System;
using System.IO;

namespace AnhangExporter.Core.Tobit
{
    public class DavidAttachementFile
    {
        private string _OriginalName;

        public DavidAttachementFile()
        {
        }

        public DavidAttachementFile(string file)
        {
            this.FileInfo = new FileInfo(file);
            var w = int.TryParse(
                Path.GetExtension(this.FileInfo.FullName).Replace(".$", "").TrimStart('0'),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.CurrentCulture,
                out var beisp);
            this.AttachementIndex = beisp;
            this.Content = System.IO.File.ReadAllBytes(this.FileInfo.FullName);
            this.Id = Path.GetFileNameWithoutExtension(this.FileInfo.FullName);
        }

        public FileInfo FileInfo { get; set; }

        public int AttachementIndex { get; set; }

        public byte[] Content { get; set; }

        public string Id { get; set; }

        public string OriginalName 
        { get=> _OriginalName;
            set 
            {
                _OriginalName = value;
                this.OriginalFileType = Path.GetExtension(value);
            }
        }

        public string OriginalFileType { get; set; }
    }
}
