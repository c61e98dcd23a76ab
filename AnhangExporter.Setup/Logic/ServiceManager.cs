/*
 * Manages the AnhangExporterDienst service by running sc.exe with query, stop, delete or create
 * and reading its exit code, where zero means success. Only InstallService turns a nonzero code
 * into an exception. Stop and delete results are ignored, so uninstalling a service that is
 * already stopped or absent raises no error.
 */
using System.Diagnostics;

namespace AnhangExporter.Setup.Logic;

/// <summary>
/// Registers the Windows service AnhangExporterDienst through the service control program sc.exe.
/// </summary>
public static class ServiceManager
{
    public const string ServiceName = "AnhangExporterDienst";

    public static bool IsServiceInstalled() => Sc($"query {ServiceName}") == 0;

    public static void StopService() => Sc($"stop {ServiceName}");

    public static void UninstallService()
    {
        StopService();
        Sc($"delete {ServiceName}");
    }

    /// <summary>Creates the service for &lt;installDir&gt;\AnhangExporter\AnhangExporter.Service.exe, started automatically.</summary>
    public static void InstallService(string installDir)
    {
        var exe = Path.Combine(installDir, "AnhangExporter", "AnhangExporter.Service.exe");
        // sc.exe expects a space after each "name=" option, as written here.
        if (Sc($"create {ServiceName} binPath= \"{exe}\" start= auto DisplayName= \"AnhangExporter\"") != 0)
            throw new InvalidOperationException($"Der Dienst '{ServiceName}' konnte nicht registriert werden.");
    }

    private static int Sc(string arguments)
    {
        using var sc = Process.Start(new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        // The redirected output is drained before WaitForExit so that sc.exe cannot block on a
        // full pipe buffer and leave both processes waiting.
        sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        return sc.ExitCode;
    }
}
