/*
 * Builds throwaway David-format mails for the tests: an <ID>.$00 index of 208-byte records plus
 * one <ID>.$NN content file per attachment, in fresh temp folders.
 */
using System.Text;

namespace AnhangExporter.Tests;

/// <summary>Writes a mail in the David archive format: &lt;ID&gt;.$00 index and &lt;ID&gt;.$NN attachments.</summary>
internal static class DavidMail
{
    public static void Write(string dir, string id, params (string Name, string Content)[] attachments)
    {
        // Record k holds its code page 437 name from byte 208k+85, zero-padded; for k = 1 that is
        // byte 293, and attachment 10 is stored as .$0A.
        var index = new byte[208 * attachments.Length];
        for (int k = 0; k < attachments.Length; k++)
        {
            var name = Encoding.GetEncoding(437).GetBytes(attachments[k].Name);
            Array.Copy(name, 0, index, 208 * k + 85, name.Length);
            File.WriteAllText(Path.Combine(dir, $"{id}.${k + 1:X2}"), attachments[k].Content);
        }
        File.WriteAllBytes(Path.Combine(dir, $"{id}.$00"), index);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ae-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
