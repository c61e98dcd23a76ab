/*
 * Holds three install choices as checkboxes that the wizard reads when the install starts; desktop
 * and Start menu default to on, print-service autostart to off.
 */
namespace AnhangExporter.Setup.Pages;

public class OptionsPage : UserControl
{
    private CheckBox _cbDesktopIcon = null!;
    private CheckBox _cbStartMenu = null!;
    private CheckBox _cbPrintServiceAutostart = null!;

    public bool CreateDesktopIcon => _cbDesktopIcon.Checked;
    public bool CreateStartMenuEntries => _cbStartMenu.Checked;
    public bool PrintServiceAutostart => _cbPrintServiceAutostart.Checked;

    public OptionsPage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        this.BackColor = Color.White;
        this.Dock = DockStyle.Fill;

        var lblHeader = new Label
        {
            Text = "Installationsoptionen",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 102, 153),
            AutoSize = false,
            Location = new Point(30, 25),
            Size = new Size(540, 35)
        };

        var lblSubHeader = new Label
        {
            Text = "Wählen Sie die gewünschten Installationsoptionen:",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 65),
            Size = new Size(540, 25)
        };

        var separator1 = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 100),
            Size = new Size(550, 1)
        };

        var lblShortcuts = new Label
        {
            Text = "Verknüpfungen",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 120),
            Size = new Size(300, 22)
        };

        _cbDesktopIcon = new CheckBox
        {
            Text = "Desktop-Verknüpfung erstellen",
            Font = new Font("Segoe UI", 9.5f),
            Checked = true,
            AutoSize = false,
            Location = new Point(45, 148),
            Size = new Size(450, 24)
        };

        _cbStartMenu = new CheckBox
        {
            Text = "Startmenü-Einträge erstellen",
            Font = new Font("Segoe UI", 9.5f),
            Checked = true,
            AutoSize = false,
            Location = new Point(45, 178),
            Size = new Size(450, 24)
        };

        var lblShortcutsDetail = new Label
        {
            Text = "   Erstellt Einträge für Manager, Nacharchivierung und Handbuch.",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.Gray,
            AutoSize = false,
            Location = new Point(45, 200),
            Size = new Size(480, 20)
        };

        var separator2 = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 235),
            Size = new Size(550, 1)
        };

        var lblServices = new Label
        {
            Text = "Dienste",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 250),
            Size = new Size(300, 22)
        };

        _cbPrintServiceAutostart = new CheckBox
        {
            Text = "Print Service automatisch mit Windows starten",
            Font = new Font("Segoe UI", 9.5f),
            Checked = false,
            AutoSize = false,
            Location = new Point(45, 278),
            Size = new Size(490, 24)
        };

        var lblServicesDetail = new Label
        {
            Text = "   Startet AnhangExporter.PrintService beim Windows-Start (nur bei Nutzung der\n" +
                   "   PDF-Druckfunktion erforderlich).",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.Gray,
            AutoSize = false,
            Location = new Point(45, 300),
            Size = new Size(490, 38)
        };

        this.Controls.AddRange(new Control[]
        {
            lblHeader, lblSubHeader, separator1,
            lblShortcuts, _cbDesktopIcon, _cbStartMenu, lblShortcutsDetail,
            separator2, lblServices, _cbPrintServiceAutostart, lblServicesDetail
        });
    }
}
