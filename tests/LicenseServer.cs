/*
 * Starts a Python licence server from the repository's stubs folder as a child process on a free
 * loopback port. It waits until the port accepts TCP connections, then points
 * APIClient.BaseAddress at it. Disposing kills the process. RepoRoot and FreePort are static, so
 * other test classes use them without a server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using License.Library;

namespace AnhangExporter.Tests;

/// <summary>
/// Starts the refusing licence-server stand-in (stubs/license-server) on a free local port and
/// points the APIClient at it.
/// </summary>
public sealed class LicenseServer : IDisposable
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    private readonly Process _process;

    public string Url { get; }

    public LicenseServer()
    {
        int port = FreePort();
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot, "stubs", "license-server", "license_server.py")}\" {port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Polls up to 50 times with 100 ms pauses, about 5 seconds in all; if the server never
        // answers, the constructor still continues and sets Url.
        for (int i = 0; i < 50; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        Url = $"http://127.0.0.1:{port}/";
        APIClient.BaseAddress = Url;
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped at once so that the child
        // process or SMTP server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => _process.Kill();
}
