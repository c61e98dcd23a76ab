// Stand-in for the Tobit David COM API (DvApi32): the David server cannot be had here, so this plain
// stand-in serves an archive folder in the David file format instead. Only the members the
// re-archiving tool calls exist. An archive is a folder; each <ID>.$00 is one mail whose index holds
// 208-byte records, record k naming attachment k+1 at byte 208*k+85 (IBM437, ended by 0x00); each
// <ID>.$NN (NN in hex) is the stored attachment.
using System.Collections;
using System.Text;

namespace DvApi32
{
    public enum DvLoginOptions
    {
        DV_LOGIN_WITH_TEMPLATES = 1
    }

    public class DavidAPIClass
    {
        public DvLoginOptions LoginOptions { get; set; }

        public object Logon(string server, string user, string password, string arg4, string arg5, string arg6) => new Account();
    }

    public class Account
    {
        public Archive GetArchive(string path) =>
            Directory.Exists(path) ? new Archive(path) : throw new DirectoryNotFoundException($"Archiv {path} nicht gefunden");
    }

    public class Archive(string path)
    {
        /// <summary>One entry per mail (&lt;ID&gt;.$00); the filter is not evaluated.</summary>
        public IEnumerable GetArchiveEntries(string filter) =>
            Directory.GetFiles(path, "*.$00").Select(index => new MessageItem2(index)).ToList();
    }

    public class MessageItem2(string indexFile)
    {
        public IEnumerable Attachments
        {
            get
            {
                var index = File.ReadAllBytes(indexFile);
                var id = Path.GetFileNameWithoutExtension(indexFile);
                var attachments = new List<Attachment>();
                for (int k = 0; 208 * k + 85 < index.Length; k++)
                {
                    int start = 208 * k + 85, end = Array.IndexOf(index, (byte)0, start);
                    var stored = Path.Combine(Path.GetDirectoryName(indexFile)!, $"{id}.${k + 1:X2}");
                    if (File.Exists(stored))
                        attachments.Add(new Attachment(stored, Encoding.GetEncoding(437).GetString(index, start, (end < 0 ? index.Length : end) - start)));
                }
                return attachments;
            }
        }
    }

    public class Attachment(string path, string fileName)
    {
        public string _Path { get; } = path;
        public string FileName { get; } = fileName;

        public void CopyOut(string directory, string fileName) => File.Copy(_Path, Path.Combine(directory, fileName));
    }
}
