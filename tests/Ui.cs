using System.Reflection;
using System.Windows.Forms;

namespace AnhangExporter.Tests;

/// <summary>Drives forms without a person: private members, event handlers and the message loop.</summary>
internal static class Ui
{
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(owner)!;

    private static System.Windows.Forms.Timer? _closer;

    /// <summary>Calls an event handler; message boxes it opens are closed until PumpUntil ends.</summary>
    public static void Click(object owner, string handler)
    {
        _closer?.Dispose();
        _closer = new System.Windows.Forms.Timer { Interval = 200 }; // on the calling thread, whose loop runs the boxes
        _closer.Tick += (_, _) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                form.Close();
        };
        _closer.Start();
        // Mono posts every WinForms continuation to the first thread that used WinForms, which a
        // later test's thread cannot pump: async handlers continue on the thread pool here.
        SynchronizationContext.SetSynchronizationContext(null);
        owner.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, [owner, EventArgs.Empty]);
    }

    /// <summary>Runs the message loop until the condition holds.</summary>
    public static bool PumpUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        _closer?.Dispose();
        _closer = null;
        return condition();
    }
}
