/*
 * Creates Start menu and desktop shortcuts for all users. Each shortcut points to a path built
 * under installDir: the manager, the re-archiving tool and the PDF manual. Write stores each one
 * as a small INI-style file whose URL line holds the target as a file URI.
 */
namespace AnhangExporter.Setup.Logic;

/// <summary>
/// Start-menu entries and the desktop shortcut, written as Internet shortcut files (.url with a
/// file URL), which need no COM.
/// </summary>
public static class ShortcutManager
{
    public static string StartMenuFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "AnhangExporter");

    public static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "AnhangExporter Manager.url");

    public static void CreateStartMenuEntries(string installDir)
    {
        // WriteAllText does not create folders, so the folder must exist first; this call does
        // nothing if it already exists.
        Directory.CreateDirectory(StartMenuFolder);
        Write(Path.Combine(StartMenuFolder, "AnhangExporter Manager.url"), ManagerPath(installDir));
        Write(Path.Combine(StartMenuFolder, "AnhangExporter Nacharchivierung.url"), Path.Combine(installDir, "AnhangExporter", "AnhangExporter-Nacharchivierung.exe"));
        Write(Path.Combine(StartMenuFolder, "AnhangExporter Handbuch.url"), Path.Combine(installDir, "AnhangExporterHandbuch.pdf"));
    }

    public static void CreateDesktopShortcut(string installDir) => Write(DesktopShortcut, ManagerPath(installDir));

    private static string ManagerPath(string installDir) => Path.Combine(installDir, "AnhangExporterManager", "AnhangExporterManager.exe");

    private static void Write(string shortcut, string target) =>
        File.WriteAllText(shortcut, $"[InternetShortcut]\r\nURL={new Uri(Path.GetFullPath(target)).AbsoluteUri}\r\n");
}
