/*
 * Detects which .NET 10 runtimes are missing by looking for version folders under the x64 and x86
 * dotnet directories, then downloads and silently installs the missing ones. GetMissingRuntimes
 * builds MissingRuntime records whose DownloadKey selects a URL from DownloadUrls.
 * DownloadAndInstallAsync walks that list in order and hands each URL to
 * DownloadAndRunInstallerAsync. It rescales each installer's own 0–95 progress into an equal share
 * of the overall 0–100 range, and the first failed installer stops the rest.
 */
using System.Net.Http;
using System.Diagnostics;

namespace AnhangExporter.Setup.Logic;

public static class DotNetChecker
{
    /// <summary>
    /// Used as a folder-name prefix with the pattern "10.*", which matches a folder named 10.0.2
    /// but not one named 100.0.0.
    /// </summary>
    private const string RequiredMajorVersion = "10.";

    /// <summary>
    /// Prüft, ob die benötigten Architektur-spezifischen .NET-Runtimes installiert sind.
    /// Gibt eine Liste der fehlenden Runtimes zurück.
    /// </summary>
    public static List<MissingRuntime> GetMissingRuntimes()
    {
        var missing = new List<MissingRuntime>();

        // The x64 check looks for the Windows Desktop runtime, while the x86 check below looks
        // only for the base runtime.
        if (!IsRuntimeInstalled("x64", "Microsoft.WindowsDesktop.App"))
        {
            missing.Add(new MissingRuntime(
                Arch: "x64",
                DisplayName: ".NET 10 Desktop Runtime (x64)",
                Reason: "Für Service, Manager, PrintService",
                DownloadKey: "desktop-x64"
            ));
        }

        if (!IsRuntimeInstalled("x86", "Microsoft.NETCore.App"))
        {
            missing.Add(new MissingRuntime(
                Arch: "x86",
                DisplayName: ".NET 10 Runtime (x86)",
                Reason: "Für Nacharchivierung",
                DownloadKey: "x86"
            ));
        }

        return missing;
    }

    private static bool IsRuntimeInstalled(string arch, string runtimeName)
    {
        // Only "x64" selects the 64-bit Program Files folder; any other architecture string falls
        // back to the x86 Program Files folder.
        var dotnetBase = arch == "x64"
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet");

        var sharedDir = Path.Combine(dotnetBase, "shared", runtimeName);
        if (!Directory.Exists(sharedDir)) return false;

        // The runtime counts as installed when the shared runtime folder holds at least one
        // subfolder whose name starts with the required major version.
        return Directory.GetDirectories(sharedDir, RequiredMajorVersion + "*").Length > 0;
    }

    /// <summary>
    /// Lädt die fehlenden Runtimes herunter und installiert sie.
    /// progress(percent, message) wird während des Downloads aufgerufen.
    /// </summary>
    public static async Task<bool> DownloadAndInstallAsync(
        List<MissingRuntime> missingRuntimes,
        IProgress<(int Percent, string Message)>? progress = null)
    {
        // An empty list never enters the loop, so a totalSteps of zero is never divided by and the
        // method returns true.
        int totalSteps = missingRuntimes.Count;
        int currentStep = 0;

        foreach (var rt in missingRuntimes)
        {
            // Each runtime gets an equal slice of the overall range; with two runtimes, the second
            // starts at 50 and spans 50 points.
            int basePercent = currentStep * 100 / totalSteps;
            int stepSize = 100 / totalSteps;

            // A key with no URL is skipped and does not count as a failure.
            if (!DownloadUrls.TryGetValue(rt.DownloadKey, out var url)) continue;

            var result = await DownloadAndRunInstallerAsync(url, rt.DisplayName, new Progress<(int Percent, string Message)>(update =>
            {
                // Maps the installer's percentage into this slice: for the second of two runtimes,
                // a report of 75 becomes 50 + 75*50/100 = 87.
                int adjusted = basePercent + update.Percent * stepSize / 100;
                progress?.Report((adjusted, update.Message));
            }));

            // A failed installer ends the run at once, and later runtimes are not attempted.
            if (!result) return false;
            currentStep++;
        }

        return true;
    }

    private static readonly Dictionary<string, string> DownloadUrls = new()
    {
        ["x64"] = "https://aka.ms/dotnet/10.0/dotnet-runtime-win-x64.exe",
        ["x86"] = "https://aka.ms/dotnet/10.0/dotnet-runtime-win-x86.exe",
        ["desktop-x64"] = "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe",
    };

    private static async Task<bool> DownloadAndRunInstallerAsync(string downloadUrl, string displayName,
        IProgress<(int Percent, string Message)>? progress = null)
    {
        // The GUID in the file name keeps repeated or parallel runs from writing to the same temp
        // file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"dotnet-runtime-9-{Guid.NewGuid():N}.exe");

        try
        {
            progress?.Report((0, $"Lade {displayName} herunter..."));

            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(10);

            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed in
            // chunks with progress instead of being buffered whole.
            using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header, no per-chunk progress is reported, only the fixed
            // 0, 80 and 95 marks.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;

                if (totalBytes > 0)
                {
                    // The download fills 0–75 percent: 30 MB read of 60 MB gives 30*75/60 = 37.
                    int percent = (int)(totalRead * 75 / totalBytes);
                    var mbRead = totalRead / (1024.0 * 1024.0);
                    var mbTotal = totalBytes / (1024.0 * 1024.0);
                    progress?.Report((percent, $"Lade {displayName}: {mbRead:F1} / {mbTotal:F1} MB"));
                }
            }

            // The file is opened with FileShare.None, so it is closed before the installer process
            // is started on it.
            fileStream.Close();
            progress?.Report((80, $"Installiere {displayName}..."));

            // ShellExecute with the runas verb requests elevation, and the arguments run the
            // installer silently without a restart.
            var procInfo = new ProcessStartInfo
            {
                FileName = tempFile,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas"
            };

            using var process = Process.Start(procInfo);
            if (process == null) return false;

            await process.WaitForExitAsync();
            progress?.Report((95, $"{displayName} installiert."));

            // Only exit codes 0, 3010 and 1638 count as success; any exception above, such as a
            // declined elevation prompt, reaches the catch and yields false.
            return process.ExitCode == 0 || process.ExitCode == 3010 || process.ExitCode == 1638;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The temp installer is deleted on every outcome, and a failure to delete it is
            // ignored.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }
}

/// <summary>
/// Within this class, only DisplayName and DownloadKey are read; Arch and Reason are carried for
/// callers.
/// </summary>
public record MissingRuntime(string Arch, string DisplayName, string Reason, string DownloadKey);
