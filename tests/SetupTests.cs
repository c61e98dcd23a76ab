/*
 * Tests the setup's install and uninstall logic against a temporary working folder, a separate
 * SC_SERVICES folder and the windows-bin folder put first on PATH, and also steps the installer
 * wizard's pages. The constructor and Dispose save and restore process-wide state: the current
 * directory, environment variables and the payload zip next to the test binaries. WritePayload
 * builds the zip that Install then extracts. One test checks a full install, a repeated install
 * and two uninstalls, one checks that an entry escaping the install folder is refused, and one
 * checks the Back and Next buttons.
 */
using System.IO.Compression;
using System.Windows.Forms;
using AnhangExporter.Setup;
using AnhangExporter.Setup.Logic;
using Microsoft.Win32;
using Xunit;

namespace AnhangExporter.Tests;

/// <summary>
/// Install and uninstall through the setup's own logic, with the sc.exe stand-in on PATH and the
/// working folder as the (empty, under Mono) start-menu and desktop folder.
/// </summary>
public class SetupTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes the current directory, so Dispose can put it back
    /// for later tests.
    /// </summary>
    private readonly string _oldDir = Environment.CurrentDirectory;
    private readonly string _payload = Path.Combine(AppContext.BaseDirectory, "AnhangExporter_payload.zip");

    public SetupTests()
    {
        Environment.CurrentDirectory = DavidMail.TempDir();
        Environment.SetEnvironmentVariable("SC_SERVICES", DavidMail.TempDir());
        var bin = Path.Combine(LicenseServer.RepoRoot, "stubs", "windows-bin");
        // The StartsWith check stops PATH from growing each time a test instance is constructed;
        // the ':' separator is the Unix form.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldDir;
        File.Delete(_payload);
    }

    private void WritePayload(params string[] entries)
    {
        // ZipFile.Open in Create mode fails if the file already exists, so an earlier payload is
        // deleted first.
        File.Delete(_payload);
        using var zip = ZipFile.Open(_payload, ZipArchiveMode.Create);
        // Each entry's content is its own path, which lets the assertion after install check a
        // file by comparing its text with that path.
        foreach (var entry in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                writer.Write(entry);
    }

    private static Task Install(string installDir) =>
        new InstallLogic(installDir, true, true, true, new Progress<(int, string)>()).InstallAsync();

    [Fact]
    public async Task Install_extracts_registers_and_uninstall_removes_all_but_the_configuration()
    {
        WritePayload("AnhangExporter/AnhangExporter.Service.exe", "AnhangExporter.PrintService/AnhangExporter.PrintService.exe");
        var installDir = Path.Combine(DavidMail.TempDir(), "AnhangExporter");
        // Settings is written before installing so the uninstall checks can show this key
        // survives.
        using (var program = RegistryManager.LocalMachine.CreateSubKey(RegistryManager.ProgramKey))
            program.SetValue("Settings", "{}");

        await Install(installDir);

        Assert.Equal("AnhangExporter/AnhangExporter.Service.exe", File.ReadAllText(Path.Combine(installDir, "AnhangExporter", "AnhangExporter.Service.exe")));
        Assert.True(ServiceManager.IsServiceInstalled());
        Assert.Contains(Path.Combine(installDir, "AnhangExporter", "AnhangExporter.Service.exe"),
            File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SC_SERVICES")!, ServiceManager.ServiceName)));
        using (var run = Registry.CurrentUser.OpenSubKey(RegistryManager.RunKey))
            Assert.Equal(Path.Combine(installDir, "AnhangExporter.PrintService", "AnhangExporter.PrintService.exe"), run!.GetValue(RegistryManager.AutostartValue));
        using (var uninstall = RegistryManager.LocalMachine.OpenSubKey(RegistryManager.UninstallKey))
            Assert.Equal($"\"{Path.Combine(installDir, "AnhangExporter.Setup.exe")}\" /uninstall", uninstall!.GetValue("UninstallString"));
        // Install is expected to place exactly three .url files in the start-menu folder.
        Assert.Equal(3, Directory.GetFiles(ShortcutManager.StartMenuFolder, "*.url").Length);
        Assert.Contains("AnhangExporterManager.exe", File.ReadAllText(ShortcutManager.DesktopShortcut));

        // After two installs, one uninstall below must still remove everything.
        await Install(installDir); // a second install replaces the service registration

        new UninstallLogic().RunUninstall();
        Assert.False(Directory.Exists(installDir));
        Assert.False(ServiceManager.IsServiceInstalled());
        Assert.False(Directory.Exists(ShortcutManager.StartMenuFolder) || File.Exists(ShortcutManager.DesktopShortcut));
        Assert.Null(RegistryManager.LocalMachine.OpenSubKey(RegistryManager.UninstallKey));
        using (var run = Registry.CurrentUser.OpenSubKey(RegistryManager.RunKey))
            Assert.Null(run!.GetValue(RegistryManager.AutostartValue));
        using (var program = RegistryManager.LocalMachine.OpenSubKey(RegistryManager.ProgramKey))
            Assert.Equal("{}", program!.GetValue("Settings"));

        // A second uninstall finds no recorded install, so the setup executable beside the test
        // binaries must remain.
        new UninstallLogic().RunUninstall(); // no install recorded now: the setup's own folder stays
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "AnhangExporter.Setup.exe")));
        ServiceManager.UninstallService();
    }

    [Fact]
    public async Task A_payload_entry_outside_the_install_folder_is_refused()
    {
        // The second entry resolves one level above the install folder; the install must throw an
        // error naming it, write nothing there and register no service.
        WritePayload("AnhangExporter/ok.txt", "../ausserhalb.txt");
        var installDir = Path.Combine(DavidMail.TempDir(), "AnhangExporter");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(installDir));
        Assert.Contains("../ausserhalb.txt", ex.Message);
        Assert.False(File.Exists(Path.Combine(installDir, "..", "ausserhalb.txt")));
        Assert.False(ServiceManager.IsServiceInstalled());
    }

    [Fact]
    public void Wizard_pages_follow_the_back_next_rules()
    {
        using var form = new InstallerForm();
        var back = Ui.Field<Button>(form, "_btnBack");
        var next = Ui.Field<Button>(form, "_btnNext");
        Assert.False(back.Enabled);
        Assert.Equal("Weiter >", next.Text);

        // On the second page Back is enabled and Next turns into the install button; going back
        // returns to page index 0.
        Ui.Click(form, "BtnNext_Click");
        Assert.True(back.Enabled);
        Assert.Equal("Installieren", next.Text);

        Ui.Click(form, "BtnBack_Click");
        Assert.False(back.Enabled);
        Assert.Equal(0, Ui.Field<int>(form, "_currentPageIndex"));
    }
}
