/*
 * Entry point with two paths. With /uninstall as the first argument, it asks for confirmation,
 * runs UninstallLogic and exits without the wizard. Otherwise it asks DotNetChecker for missing
 * runtimes and offers to install them through a modal progress dialog. It then checks again and
 * opens the InstallerForm wizard only when nothing is reported missing.
 */
using System.Windows.Forms;
using AnhangExporter.Setup.Logic;

namespace AnhangExporter.Setup;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Only the first argument is tested, ignoring case; any further arguments are ignored.
        if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
        {
            var result = MessageBox.Show(
                "Möchten Sie AnhangExporter wirklich deinstallieren?\n\nAlle Programmdateien werden entfernt. Ihre Konfigurationsdaten bleiben erhalten.",
                "AnhangExporter deinstallieren",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                var uninstaller = new UninstallLogic();
                uninstaller.RunUninstall();

                MessageBox.Show(
                    "AnhangExporter wurde erfolgreich deinstalliert.\n\nDie Programmdateien werden nach dem Schließen dieses Fensters gelöscht.",
                    "Deinstallation abgeschlossen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            return;
        }

        var missing = DotNetChecker.GetMissingRuntimes();
        if (missing.Count > 0)
        {
            // Lists each missing runtime with its name and reason, one per line.
            var missingNames = string.Join("\n", missing.Select(m => $"  - {m.DisplayName} ({m.Reason})"));
            var result = MessageBox.Show(
                $"AnhangExporter benötigt folgende .NET 10 Runtimes:\n\n{missingNames}\n\n" +
                $"Sollen die fehlenden Runtimes jetzt automatisch heruntergeladen und installiert werden?",
                "Fehlende Voraussetzungen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Declining ends the program without opening the wizard.
            if (result != DialogResult.Yes)
                return;

            var installed = RunDotNetInstall(missing);
            if (!installed)
            {
                MessageBox.Show(
                    "Die .NET 10 Runtimes konnten nicht installiert werden.\n\n" +
                    "Bitte manuell herunterladen:\n" +
                    "https://dotnet.microsoft.com/download/dotnet/10.0",
                    "Installation fehlgeschlagen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Prüfen ob jetzt alles da ist
            var stillMissing = DotNetChecker.GetMissingRuntimes();
            // A second check covers runtimes that are still not found after a reported success.
            // The user is told to restart and run setup again instead of entering the wizard.
            if (stillMissing.Count > 0)
            {
                var stillNames = string.Join("\n", stillMissing.Select(m => $"  - {m.DisplayName}"));
                MessageBox.Show(
                    $"Folgende Runtimes wurden nicht erkannt:\n\n{stillNames}\n\n" +
                    "Bitte starten Sie den PC neu und führen Sie das Setup erneut aus.",
                    "Neustart erforderlich",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
        }

        Application.Run(new InstallerForm());
    }

    /// <summary>
    /// Shows a small modal dialog while DotNetChecker downloads and installs the given runtimes,
    /// and returns its result; any exception counts as failure.
    /// </summary>
    private static bool RunDotNetInstall(List<MissingRuntime> missingRuntimes)
    {
        // ControlBox is off, so the user cannot close this dialog; only the Shown handler closes
        // it.
        using var form = new Form
        {
            Text = ".NET 10 Runtime installieren",
            Size = new System.Drawing.Size(450, 160),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false
        };

        var label = new Label { Text = "Lade .NET 10 Runtime herunter...", Location = new System.Drawing.Point(20, 15), Size = new System.Drawing.Size(400, 25), Font = new System.Drawing.Font(form.Font.FontFamily, 9.5f) };
        var progressBar = new ProgressBar { Location = new System.Drawing.Point(20, 45), Size = new System.Drawing.Size(395, 28), Style = ProgressBarStyle.Continuous };
        var percentLabel = new Label { Text = "", Location = new System.Drawing.Point(20, 80), Size = new System.Drawing.Size(400, 20), ForeColor = System.Drawing.Color.Gray };
        form.Controls.AddRange(new Control[] { label, progressBar, percentLabel });

        bool success = false;

        var progress = new Progress<(int percentage, string status)>(update =>
        {
            // The bar is capped at 100 while the text shows the raw number; for example, 105 gives
            // a full bar and "105%".
            progressBar.Value = Math.Min(update.percentage, 100);
            label.Text = update.status;
            percentLabel.Text = $"{update.percentage}%";
        });

        // Work starts once the dialog is on screen. ShowDialog keeps processing messages during
        // the await, form.Close ends ShowDialog, and then the success value set by the closure is
        // returned.
        form.Shown += async (_, _) =>
        {
            try
            {
                success = await DotNetChecker.DownloadAndInstallAsync(missingRuntimes, progress);
            }
            catch
            {
                success = false;
            }
            form.Close();
        };

        form.ShowDialog();
        return success;
    }
}
