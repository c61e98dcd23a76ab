/*
 * Writes the setup's registry entries. The install folder under the program key and the uninstall
 * entry go to the local machine hive, through the 64-bit view. The print service autostart goes to
 * the Run key of the user running the setup. Each method creates or opens its key, writes its
 * values and disposes the key; nothing is read back.
 */
using Microsoft.Win32;

namespace AnhangExporter.Setup.Logic;

/// <summary>
/// The setup's registry entries: the program key, the print service autostart and the uninstall entry.
/// </summary>
public static class RegistryManager
{
    public const string ProgramKey = @"SOFTWARE\AnhangExporter";
    public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AnhangExporter";
    public const string AutostartValue = "AnhangExporterPrintService";

    /// <summary>
    /// With RegistryView.Registry64, a 32-bit process also writes to the 64-bit hive instead of
    /// being redirected to WOW6432Node.
    /// </summary>
    public static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>Creates the program key with the install folder; an existing Settings value stays.</summary>
    public static void CreateKeys(string installDir)
    {
        // CreateSubKey opens an existing key, so only InstallDir is overwritten and other values
        // remain.
        using var key = LocalMachine.CreateSubKey(ProgramKey);
        key.SetValue("InstallDir", installDir);
    }

    public static void SetPrintServiceAutostart(string installDir, bool enable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enable)
            key.SetValue(AutostartValue, Path.Combine(installDir, "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"));
        else
            key.DeleteValue(AutostartValue, false);
    }

    public static void RegisterUninstaller(string installDir)
    {
        using var key = LocalMachine.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "AnhangExporter");
        key.SetValue("Publisher", "Ixnotor Deutschland GmbH");
        key.SetValue("DisplayVersion", typeof(RegistryManager).Assembly.GetName().Version?.ToString(3) ?? "");
        key.SetValue("InstallLocation", installDir);
        // The executable path is quoted so that an install folder containing spaces still parses
        // as one argument.
        key.SetValue("UninstallString", $"\"{Path.Combine(installDir, "AnhangExporter.Setup.exe")}\" /uninstall");
    }
}
