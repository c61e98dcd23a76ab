/*
 * Shows install progress as a bar, the current action and a timestamped log list, and accepts
 * calls from any thread by re-invoking itself on the UI thread.
 */
using System.Drawing;

namespace AnhangExporter.Setup.Pages;

public class ProgressPage : UserControl
{
    private ProgressBar _progressBar;
    private ListBox _lstMessages;
    private Label _lblCurrentAction;

    public ProgressPage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        BackColor = Color.White;
        Dock = DockStyle.Fill;

        var lblTitle = new Label
        {
            Text = "Installation wird durchgeführt...",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 102, 153),
            AutoSize = false,
            Location = new Point(30, 25),
            Size = new Size(540, 35)
        };

        var lblSub = new Label
        {
            Text = "Bitte warten Sie, während AnhangExporter installiert wird.",
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(50, 50, 50),
            AutoSize = false,
            Location = new Point(30, 65),
            Size = new Size(540, 25)
        };

        var pnlSep = new Panel
        {
            BackColor = Color.FromArgb(200, 210, 220),
            Location = new Point(20, 100),
            Size = new Size(550, 1)
        };

        _lblCurrentAction = new Label
        {
            Text = "Warte auf Start...",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(0, 102, 153),
            AutoSize = false,
            Location = new Point(30, 115),
            Size = new Size(540, 22)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(30, 140),
            Size = new Size(540, 24),
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous
        };

        var lblLogTitle = new Label
        {
            Text = "Installationsprotokoll:",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            AutoSize = false,
            Location = new Point(30, 178),
            Size = new Size(200, 20)
        };

        _lstMessages = new ListBox
        {
            Location = new Point(30, 200),
            Size = new Size(540, 170),
            Font = new Font("Consolas", 8.5f),
            ScrollAlwaysVisible = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(248, 249, 250),
            SelectionMode = SelectionMode.None
        };

        Controls.AddRange(new Control[] { lblTitle, lblSub, pnlSep, _lblCurrentAction, _progressBar, lblLogTitle, _lstMessages });
    }

    public void UpdateProgress(int percent, string message)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => UpdateProgress(percent, message)));
            return;
        }

        // Clamping keeps an out-of-range percentage from throwing, because the bar accepts only 0
        // to 100.
        _progressBar.Value = Math.Clamp(percent, 0, 100);
        _lblCurrentAction.Text = message;

        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        _lstMessages.Items.Add($"[{timestamp}] {message}");
        // Scrolls so that the newest log line stays visible.
        if (_lstMessages.Items.Count > 0)
            _lstMessages.TopIndex = _lstMessages.Items.Count - 1;

        // DoEvents lets the page repaint when updates arrive on the UI thread during long-running
        // work.
        Application.DoEvents();
    }

    public void Reset()
    {
        if (InvokeRequired)
        {
            Invoke(new Action(Reset));
            return;
        }
        _progressBar.Value = 0;
        _lblCurrentAction.Text = "Warte auf Start...";
        _lstMessages.Items.Clear();
    }
}
