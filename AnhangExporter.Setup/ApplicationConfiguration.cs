namespace AnhangExporter.Setup;

/// <summary>
/// Hand-written stand-in for the .NET 6+ generated ApplicationConfiguration; call before any form
/// is created.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
