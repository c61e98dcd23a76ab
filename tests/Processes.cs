/*
 * Wraps a child process for tests and collects its stdout and stderr lines into one shared buffer
 * as they arrive. WaitFor is a polling helper that the other test classes use for their waits.
 * Smtp starts an aiosmtpd server whose printed mails the tests search for subjects and texts.
 */
using System.Diagnostics;
using System.Text;

namespace AnhangExporter.Tests;

/// <summary>A program started for a test, with everything it prints collected.</summary>
internal sealed class RunningProcess : IDisposable
{
    private readonly StringBuilder _output = new();
    public Process Process { get; }

    public RunningProcess(string file, string arguments, string workingDirectory, params (string Key, string Value)[] environment)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, WorkingDirectory = workingDirectory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // Entries here override or extend the environment the child inherits from the test
        // process.
        foreach (var (key, value) in environment) info.EnvironmentVariables[key] = value;
        Process = Process.Start(info)!;
        // Both events can fire on different threads, so every append and the Output read take the
        // same lock.
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    /// <summary>Waits for the end, then for the last output lines.</summary>
    public bool WaitForExit(int milliseconds)
    {
        // The timed overload does not wait for the redirected streams to drain; the parameterless
        // call that follows does.
        if (!Process.WaitForExit(milliseconds)) return false;
        Process.WaitForExit();
        return true;
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>A local SMTP server (python3-aiosmtpd) that prints every mail it receives.</summary>
    public static RunningProcess Smtp(int port) =>
        new("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{port}", Path.GetTempPath());

    public static bool WaitFor(Func<bool> condition, int seconds = 60)
    {
        // Polls every 200 ms until the condition holds or time runs out, then checks once more, so
        // a condition met right at the deadline still counts; with 60 seconds that is about 300
        // polls.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) Thread.Sleep(200);
        return condition();
    }

    public void Dispose()
    {
        // Kills only a process that is still running; one that ended on its own is left alone.
        if (!Process.HasExited) Process.Kill();
    }
}
