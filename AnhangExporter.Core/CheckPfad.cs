using AnhangExporter.Core.Configuration;
using AnhangExporter.Core.Security;

namespace AnhangExporter.Core
{
    public class CheckPfad
    {
        public string Import { get; set; } = string.Empty;
        public string Export { get; set; } = string.Empty;
        public bool Print { get; set; } = false;
        public string? Printer { get; set; }
        
        /// <summary>
        /// Verwendet den Standard-Export-Pfad aus den AnhangExporterSettings als Ziel
        /// Wenn true, wird StandardExportPfad aus globalen AnhangExporterSettings verwendet
        /// Wenn false, wird der spezifische Export-Pfad dieses Eintrags verwendet
        /// </summary>
        public bool UseDefaultPath { get; set; } = false;

        public NetworkCredentialSettings? NetworkCredentials { get; set; } = null;

        /// <summary>
        /// True when either the import or the export side is a UNC path.
        /// </summary>
        public bool IsNetworkPath => IsUncPath(Import) || IsUncPath(Export);

        /// <summary>
        /// Null, empty or whitespace gives false; otherwise only a leading double backslash counts,
        /// so "\\srv\share" is true and "C:\Daten" is false.
        /// </summary>
        public static bool IsUncPath(string? path)
            => !string.IsNullOrWhiteSpace(path) && path!.StartsWith(@"\\");

        public CheckPfad(string import, string export)
        {
            Import = import;
            Export = export;
        }

        public CheckPfad()
        {
            
        }

        /// <summary>
        /// Backslashes and slashes become underscores and colons are dropped, so "C:\Daten\In" gives
        /// "C_Daten_In" and "/srv/in" gives "_srv_in".
        /// </summary>
        public string GetLogName() => Import?.Replace("\\", "_").Replace("/", "_").Replace(":", "") ?? string.Empty;

        /// <summary>
        /// Never throws: empty input, a rejected path (ArgumentException) or any other error
        /// returns false with a message.
        /// </summary>
        public static (bool Success, string Message) EnsureCreateDirectory(string? dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return (false, "Verzeichnispfad ist leer oder null");

            try
            {
                // SICHERHEIT: Pfad gegen Path Traversal validieren (nur Windows)
                var validatedPath = OperatingSystem.IsWindows() 
                    ? SecurePathValidator.ValidateDirectoryPath(dir) 
                    : dir;

                if (!Directory.Exists(validatedPath))
                    Directory.CreateDirectory(validatedPath);

                return (true, "Verzeichnis existiert jetzt");
            }
            catch (ArgumentException argEx)
            {
                // Sicherheits-Validierungsfehler
                return (false, $"Unsicherer oder ungültiger Pfad: {argEx.Message}");
            }
            catch (Exception ex)
            {
                return (false, $"Fehler beim Erstellen des Verzeichnisses: {ex.Message}");
            }
        }
    }
}
