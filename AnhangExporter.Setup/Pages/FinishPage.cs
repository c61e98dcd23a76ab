/*
 * Shows the result of the install. SetSuccess or SetError switches the title, its colour, the
 * message and the painted icon, and shows or hides the two checkboxes that InstallerForm reads
 * after closing.
 */
namespace AnhangExporter.Setup.Pages;

public class FinishPage : UserControl
{
    private Label _lblTitle = null!;
    private Label _lblMessage = null!;
    private Panel _iconPanel = null!;
    private CheckBox _cbStartManager = null!;
    private CheckBox _cbOpenHandbuch = null!;
    /// <summary>
    /// A hidden checkbox reads as false, so after SetError nothing is launched, even though Start
    /// Manager is checked by default.
    /// </summary>
    public bool StartManager => _cbStartManager.Checked && _cbStartManager.Visible;
    public bool OpenHandbuch => _cbOpenHandbuch.Checked && _cbOpenHandbuch.Visible;
    /// <summary>
    /// Starts true so the first paint draws the success icon; SetSuccess and SetError set it.
    /// </summary>
    private bool _isSuccess = true;

    public FinishPage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        this.BackColor = Color.White;
        this.Dock = DockStyle.Fill;

        _iconPanel = new Panel
        {
            Location = new Point(30, 25),
            Size = new Size(50, 50),
            BackColor = Color.Transparent
        };
        _iconPanel.Paint += IconPanel_Paint;

        _lblTitle = new Label
        {
            Text = "Installation abgeschlossen",
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 102, 153),
            AutoSize = false,
            Location = new Point(90, 33),
            Size = new Size(460, 35)
        };

        var separator = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 90),
            Size = new Size(550, 1)
        };

        _lblMessage = new Label
        {
            Text = "AnhangExporter wurde erfolgreich installiert.\n\n" +
                   "Der Dienst 'AnhangExporterDienst' wurde registriert und kann\n" +
                   "nach der Konfiguration über den Manager gestartet werden.",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 108),
            Size = new Size(540, 90)
        };

        var separator2 = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 210),
            Size = new Size(550, 1)
        };

        var lblPostInstall = new Label
        {
            Text = "Nach dem Schließen:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            AutoSize = false,
            Location = new Point(30, 225),
            Size = new Size(300, 22)
        };

        _cbStartManager = new CheckBox
        {
            Text = "AnhangExporter Manager starten",
            Font = new Font("Segoe UI", 9.5f),
            Checked = true,
            AutoSize = false,
            Location = new Point(45, 253),
            Size = new Size(490, 24)
        };

        _cbOpenHandbuch = new CheckBox
        {
            Text = "Handbuch öffnen",
            Font = new Font("Segoe UI", 9.5f),
            Checked = false,
            AutoSize = false,
            Location = new Point(45, 283),
            Size = new Size(490, 24)
        };

        this.Controls.AddRange(new Control[]
        {
            _iconPanel, _lblTitle, separator, _lblMessage, separator2, lblPostInstall, _cbStartManager, _cbOpenHandbuch
        });
    }

    private void IconPanel_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Draws a 44-pixel circle inset 2 pixels in the 50-pixel panel, green on success and red
        // on failure, then a white tick or cross over it.
        using var brush = new SolidBrush(_isSuccess ? Color.FromArgb(76, 175, 80) : Color.FromArgb(244, 67, 54));
        g.FillEllipse(brush, 2, 2, 44, 44);

        using var pen = new Pen(Color.White, 3.5f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        if (_isSuccess)
        {
            g.DrawLine(pen, 12, 25, 21, 34);
            g.DrawLine(pen, 21, 34, 36, 14);
        }
        else
        {
            g.DrawLine(pen, 14, 14, 34, 34);
            g.DrawLine(pen, 34, 14, 14, 34);
        }
    }

    public void SetSuccess(string message)
    {
        _isSuccess = true;
        _lblTitle.Text = "Installation abgeschlossen";
        _lblTitle.ForeColor = Color.FromArgb(0, 102, 153);
        _lblMessage.Text = message;
        _cbStartManager.Visible = true;
        _cbOpenHandbuch.Visible = true;
        // Invalidate forces a repaint so the icon matches the new _isSuccess value.
        _iconPanel.Invalidate();
    }

    public void SetError(string errorMessage)
    {
        _isSuccess = false;
        _lblTitle.Text = "Installation fehlgeschlagen";
        _lblTitle.ForeColor = Color.FromArgb(180, 0, 0);
        _lblMessage.Text = $"Bei der Installation ist ein Fehler aufgetreten:\n\n{errorMessage}\n\n" +
                          "Bitte prüfen Sie die Fehlermeldung und versuchen Sie es erneut.\n" +
                          "Bei anhaltenden Problemen wenden Sie sich an den Support.";
        _cbStartManager.Visible = false;
        _cbOpenHandbuch.Visible = false;
        _iconPanel.Invalidate();
    }
}
