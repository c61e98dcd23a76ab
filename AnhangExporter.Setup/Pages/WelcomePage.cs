/*
 * Shows a welcome text and an install-directory box prefilled with a default path, which the
 * browse button can replace via a folder dialog; the chosen path is exposed through InstallDir.
 */
using System.Drawing;

namespace AnhangExporter.Setup.Pages;

public class WelcomePage : UserControl
{
    private TextBox _txtInstallDir;
    private Button _btnBrowse;

    /// <summary>
    /// Built once from the 32-bit Program Files folder and reused as the dialog's fallback start
    /// folder.
    /// </summary>
    private static readonly string DefaultInstallDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Ixnotor Deutschland GmbH", "AnhangExporter");

    /// <summary>
    /// Only surrounding whitespace is removed; the result may still be empty or name a folder that
    /// does not exist yet.
    /// </summary>
    public string InstallDir => _txtInstallDir.Text.Trim();

    public WelcomePage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        BackColor = Color.White;
        Size = new Size(604, 390); // the content panel's size, which the anchored controls below keep their distances to
        Dock = DockStyle.Fill;

        var lblTitle = new Label
        {
            Text = "Willkommen beim AnhangExporter Setup",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 102, 153),
            AutoSize = false,
            Location = new Point(30, 25),
            Size = new Size(540, 35)
        };

        var lblDesc = new Label
        {
            Text = "Dieses Programm installiert AnhangExporter auf Ihrem Computer.\n\n" +
                   "AnhangExporter ist ein Windows-Dienst zur automatischen Extraktion von\n" +
                   "E-Mail-Anhängen aus dem Tobit David E-Mail-System.\n\n" +
                   "Klicken Sie auf 'Weiter', um mit der Installation zu beginnen.",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 70),
            Size = new Size(540, 120)
        };

        var pnlSep = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 205),
            Size = new Size(550, 1)
        };

        var lblDir = new Label
        {
            Text = "Installationsverzeichnis:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            AutoSize = false,
            Location = new Point(30, 225),
            Size = new Size(200, 22)
        };

        _txtInstallDir = new TextBox
        {
            Text = DefaultInstallDir,
            Font = new Font("Segoe UI", 9f),
            Location = new Point(30, 250),
            Size = new Size(420, 24),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        _btnBrowse = new Button
        {
            Text = "Ändern...",
            Font = new Font("Segoe UI", 9f),
            Location = new Point(458, 249),
            Size = new Size(90, 26),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        _btnBrowse.Click += BtnBrowse_Click;

        var lblHint = new Label
        {
            Text = "Benötigter Speicherplatz: ca. 50 MB",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.Gray,
            AutoSize = false,
            Location = new Point(30, 285),
            Size = new Size(400, 20)
        };

        Controls.AddRange(new Control[] { lblTitle, lblDesc, pnlSep, lblDir, _txtInstallDir, _btnBrowse, lblHint });
    }

    private void BtnBrowse_Click(object? sender, EventArgs e)
    {
        // A typed path that does not exist falls back to the default as the dialog's start folder.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Installationsverzeichnis auswählen",
            SelectedPath = Directory.Exists(_txtInstallDir.Text) ? _txtInstallDir.Text : DefaultInstallDir,
            ShowNewFolderButton = true
        };
        // Cancelling the dialog leaves the typed path unchanged.
        if (dlg.ShowDialog() == DialogResult.OK)
            _txtInstallDir.Text = dlg.SelectedPath;
    }
}
