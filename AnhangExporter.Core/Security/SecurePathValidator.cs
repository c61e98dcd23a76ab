namespace AnhangExporter.Core.Security;

/// <summary>
/// Prüft Pfade auf ungültige Zeichen und Path Traversal ("..").
/// </summary>
public static class SecurePathValidator
{
    /// <summary>
    /// Gibt den vollständigen Pfad zurück; ein ungültiger oder unsicherer Pfad wirft ArgumentException.
    /// </summary>
    public static string ValidateDirectoryPath(string path)
    {
        if (!IsValidPath(path))
            throw new ArgumentException($"Ungültiger oder unsicherer Pfad: {path}", nameof(path));

        return Path.GetFullPath(path);
    }

    public static bool IsValidPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
        && !path.Split('\\', '/').Contains("..");
}
