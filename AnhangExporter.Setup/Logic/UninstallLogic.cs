using System.Diagnostics;

namespace AnhangExporter.Setup.Logic;

/// <summary>
/// Removes what the install created: service, shortcuts, autostart, uninstall entry and program
/// files. The configuration (the Settings value and the export history) stays.
/// </summary>
public class UninstallLogic
{
    public void RunUninstall()
    {
        string installDir;
        using (var entry = RegistryManager.LocalMachine.OpenSubKey(RegistryManager.UninstallKey))
            installDir = entry?.GetValue("InstallLocation") as string ?? ""; // without a recorded install folder no folder is deleted

        if (ServiceManager.IsServiceInstalled())
            ServiceManager.UninstallService();

        if (Directory.Exists(ShortcutManager.StartMenuFolder))
            Directory.Delete(ShortcutManager.StartMenuFolder, true);
        File.Delete(ShortcutManager.DesktopShortcut);

        RegistryManager.SetPrintServiceAutostart(installDir, false);
        RegistryManager.LocalMachine.DeleteSubKeyTree(RegistryManager.UninstallKey, false);

        if (!Directory.Exists(installDir))
            return;

        if (OperatingSystem.IsWindows())
        {
            // The running setup exe lies in the install folder, so the folder is removed once it has ended.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{installDir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        else
        {
            Directory.Delete(installDir, true);
        }
    }
}
