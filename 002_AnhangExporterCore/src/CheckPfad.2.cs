using System.Runtime.CompilerServices;

namespace AnhangExporter.Core
{
    /// <summary>
    /// One watched folder: files are taken from Import and go to Export, and may be printed on the
    /// given printer.
    /// </summary>
    public class CheckPfad
    {
        public string Import { get; set; }
        public string Export { get; set; }
        public bool Print { get; set; } = false;
        public string Printer { get; set; } = null;
        public bool UseDefaultPath { get; set; } = false;
        public CheckPfad(string import, string export)
        {
            this.Import = import;
            this.Export = export;
        }

        public CheckPfad() { }
        /// <summary>
        /// Builds a log name from the import path, e.g. "C:\Mail\In" becomes "C_Mail_In".
        /// </summary>
        public string GetLogName()
        {
            return this.Import.Replace("\\", "_").Replace(":","");
        }

        /// <summary>
        /// The first path segment (e.g. the drive "C:") must already exist; only the folders below
        /// it are created, one level at a time.
        /// </summary>
        public static (bool, string) EnsureCreateDirectory(string dir)
        {
            String[] folds = dir.Split('\\');
            string parent = folds[0];

            if (!Directory.Exists(parent))
            {
                return (false, "Das Verzeichnis "+ parent + " existiert nicht");
            }

            for (int i = 1; i < folds.Length; i++)
            {
                parent = parent + '\\' + folds[i];
                if (!Directory.Exists(parent))
                {
                    try
                    {
                        Directory.CreateDirectory(parent);
                    }
                    catch (Exception ex)
                    {
                        return (false, ex.Message);
                    }

                }
            }
            return (true, "Verzeichnis existiert jetzt");
        }
    }
}
