/*
 * Runs a four-page setup wizard in a fixed dialog: the welcome, options, progress and finish pages
 * share one content panel, and only the page at _currentPageIndex is visible. Next advances the
 * index, except on the options page, where it shows the progress page and starts InstallLogic with
 * the folder from the welcome page and the three option flags. While the install runs,
 * _installationRunning disables Cancel and blocks closing. The result goes to the finish page,
 * whose checkboxes decide which programs are launched when the dialog is closed from there.
 */
using System.Diagnostics;
using AnhangExporter.Setup.Logic;
using AnhangExporter.Setup.Pages;

namespace AnhangExporter.Setup;

public class InstallerForm : Form
{
    private Panel _headerPanel = null!;
    private Label _lblHeaderTitle = null!;
    private Label _lblHeaderVersion = null!;
    private Panel _contentPanel = null!;
    private Panel _navPanel = null!;
    private Button _btnBack = null!;
    private Button _btnNext = null!;
    private Button _btnCancel = null!;

    private WelcomePage _welcomePage = null!;
    private OptionsPage _optionsPage = null!;
    private ProgressPage _progressPage = null!;
    private FinishPage _finishPage = null!;

    /// <summary>
    /// Page order here is the index used everywhere else: 0 welcome, 1 options, 2 progress, 3
    /// finish. The hard-coded 1, 2 and 3 in the navigation code depend on it.
    /// </summary>
    private List<UserControl> _pages = null!;
    private int _currentPageIndex;
    /// <summary>
    /// True from the start of StartInstallation until its finally block; read by the button logic
    /// and by OnFormClosing.
    /// </summary>
    private bool _installationRunning;
    /// <summary>
    /// Set only when InstallAsync returns without throwing; it gates the launches in
    /// ExecutePostInstallActions.
    /// </summary>
    private bool _installationCompleted;

    public InstallerForm()
    {
        InitializeComponent();
        InitializePages();
        ShowPage(0);
    }

    private void InitializeComponent()
    {
        this.Text = "AnhangExporter Setup";
        this.ClientSize = new Size(604, 530);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = true;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.BackColor = Color.White;

        // Header panel
        _headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Color.FromArgb(0, 102, 153)
        };

        _lblHeaderTitle = new Label
        {
            Text = "AnhangExporter Setup",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = false,
            Location = new Point(20, 15),
            Size = new Size(400, 32),
            BackColor = Color.Transparent
        };

        var versionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.0";
        _lblHeaderVersion = new Label
        {
            Text = $"Version {versionStr} | Ixnotor Deutschland GmbH",
            Font = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(180, 220, 240),
            AutoSize = false,
            Location = new Point(20, 50),
            Size = new Size(400, 20),
            BackColor = Color.Transparent
        };

        var lblLogo = new Label
        {
            Text = "K",
            Font = new Font("Segoe UI", 28, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 255, 255, 80),
            AutoSize = false,
            Location = new Point(530, 15),
            Size = new Size(60, 55),
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter
        };

        _headerPanel.Controls.AddRange(new Control[] { _lblHeaderTitle, _lblHeaderVersion, lblLogo });

        // Content panel
        _contentPanel = new Panel
        {
            Location = new Point(0, 80),
            Size = new Size(604, 390),
            BackColor = Color.White
        };

        // Separator
        var navSeparator = new Panel
        {
            BackColor = Color.FromArgb(180, 195, 210),
            Location = new Point(0, 470),
            Size = new Size(604, 1)
        };

        // Nav panel
        _navPanel = new Panel
        {
            Location = new Point(0, 471),
            Size = new Size(604, 55),
            BackColor = Color.FromArgb(245, 247, 249)
        };

        _btnCancel = new Button
        {
            Text = "Abbrechen",
            Font = new Font("Segoe UI", 9),
            Size = new Size(95, 30),
            Location = new Point(12, 12),
            FlatStyle = FlatStyle.System
        };
        _btnCancel.Click += BtnCancel_Click;

        _btnBack = new Button
        {
            Text = "< Zurück",
            Font = new Font("Segoe UI", 9),
            Size = new Size(95, 30),
            Location = new Point(394, 12),
            FlatStyle = FlatStyle.System,
            Enabled = false
        };
        _btnBack.Click += BtnBack_Click;

        _btnNext = new Button
        {
            Text = "Weiter >",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Size = new Size(110, 30),
            Location = new Point(482, 12),
            FlatStyle = FlatStyle.System
        };
        _btnNext.Click += BtnNext_Click;

        _navPanel.Controls.AddRange(new Control[] { _btnCancel, _btnBack, _btnNext });
        this.Controls.AddRange(new Control[] { _headerPanel, _contentPanel, navSeparator, _navPanel });
    }

    private void InitializePages()
    {
        _welcomePage = new WelcomePage();
        _optionsPage = new OptionsPage();
        _progressPage = new ProgressPage();
        _finishPage = new FinishPage();

        _pages = new List<UserControl>
        {
            _welcomePage,
            _optionsPage,
            _progressPage,
            _finishPage
        };

        // Each page fills the content panel and starts hidden; ShowPage reveals one at a time.
        foreach (var page in _pages)
        {
            page.Visible = false;
            page.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(page);
        }
    }

    /// <summary>
    /// Hides every page, shows the one at index and then recomputes the buttons. Index is not
    /// range-checked, so callers must pass 0 to 3.
    /// </summary>
    private void ShowPage(int index)
    {
        _currentPageIndex = index;
        foreach (var page in _pages)
            page.Visible = false;
        _pages[index].Visible = true;

        UpdateNavigationButtons();
    }

    private void UpdateNavigationButtons()
    {
        var isLast = _currentPageIndex == _pages.Count - 1;
        var isFirst = _currentPageIndex == 0;
        var isProgress = _currentPageIndex == 2;

        // With four pages this leaves Back enabled only on the options page, so neither a running
        // nor a finished install can be left by going back.
        _btnBack.Enabled = !isFirst && !isProgress && !isLast;
        _btnCancel.Enabled = !_installationRunning;

        if (isLast)
        {
            _btnNext.Text = "Schließen";
            // On the finish page Next acts as the close button; it stays disabled while an install
            // is running.
            _btnNext.Enabled = !_installationRunning;
            _btnCancel.Visible = false;
            _btnBack.Visible = false;
        }
        else if (_currentPageIndex == 1)
        {
            _btnNext.Text = "Installieren";
            _btnNext.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _btnCancel.Visible = true;
            _btnBack.Visible = true;
        }
        else if (isProgress)
        {
            // Next stays off here because StartInstallation moves to the finish page by itself.
            _btnNext.Enabled = false;
            _btnNext.Text = "Weiter >";
            _btnCancel.Visible = true;
            _btnBack.Visible = true;
        }
        else
        {
            _btnNext.Text = "Weiter >";
            _btnNext.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _btnNext.Enabled = true;
            _btnCancel.Visible = true;
            _btnBack.Visible = true;
        }
    }

    /// <summary>
    /// On the finish page it closes the form, first launching the chosen programs only if the
    /// install succeeded. On the options page it shows the progress page and starts the install;
    /// otherwise it steps forward by one page.
    /// </summary>
    private void BtnNext_Click(object? sender, EventArgs e)
    {
        if (_currentPageIndex == _pages.Count - 1)
        {
            if (_installationCompleted)
            {
                ExecutePostInstallActions();
            }
            Close();
            return;
        }

        if (_currentPageIndex == 1)
        {
            ShowPage(2);
            StartInstallation();
        }
        else if (_currentPageIndex < _pages.Count - 1)
        {
            ShowPage(_currentPageIndex + 1);
        }
    }

    private void BtnBack_Click(object? sender, EventArgs e)
    {
        if (_currentPageIndex > 0)
        {
            ShowPage(_currentPageIndex - 1);
        }
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        // Returns early while an install runs; the button is also disabled then.
        if (_installationRunning) return;

        var result = MessageBox.Show(
            "Möchten Sie die Installation wirklich abbrechen?",
            "Installation abbrechen",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result == DialogResult.Yes)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Declared async void, so exceptions from InstallAsync must be handled inside; the catch turns
    /// them into the error text on the finish page.
    /// </summary>
    private async void StartInstallation()
    {
        _installationRunning = true;
        // ShowPage(2) ran before the flag was set and so left Cancel enabled. The buttons are
        // therefore disabled here explicitly.
        _btnNext.Enabled = false;
        _btnBack.Enabled = false;
        _btnCancel.Enabled = false;

        _progressPage.Reset();

        var installDir = _welcomePage.InstallDir;

        // Progress<T> posts reports to the synchronization context captured at construction, here
        // the UI thread, so the callback may touch the progress page controls.
        var progress = new Progress<(int percentage, string status)>(report =>
        {
            _progressPage.UpdateProgress(report.percentage, report.status);
        });

        var installer = new InstallLogic(
            installDir,
            _optionsPage.CreateDesktopIcon,
            _optionsPage.CreateStartMenuEntries,
            _optionsPage.PrintServiceAutostart,
            progress);

        try
        {
            await installer.InstallAsync();
            _installationCompleted = true;
            _finishPage.SetSuccess(
                $"AnhangExporter wurde erfolgreich installiert.\n\n" +
                $"Installationsverzeichnis: {installDir}\n\n" +
                $"Der Windows-Dienst 'AnhangExporterDienst' wurde registriert.\n" +
                $"Bitte konfigurieren Sie AnhangExporter über den Manager\n" +
                $"und starten Sie anschließend den Dienst.");
        }
        catch (Exception ex)
        {
            _installationCompleted = false;
            _finishPage.SetError(ex.Message);
        }
        finally
        {
            // Cleared before ShowPage(3) so the finish page's close button is enabled and
            // OnFormClosing lets the form close.
            _installationRunning = false;
        }

        ShowPage(3);
    }

    /// <summary>
    /// Each launch is skipped when its file does not exist, and start errors are caught and
    /// ignored, so closing the wizard does not fail because of them.
    /// </summary>
    private void ExecutePostInstallActions()
    {
        var installDir = _welcomePage.InstallDir;

        if (_finishPage.OpenHandbuch)
        {
            var handbuchPath = Path.Combine(installDir, "AnhangExporterHandbuch.pdf");
            if (File.Exists(handbuchPath))
            {
                try { Process.Start(new ProcessStartInfo { FileName = handbuchPath, UseShellExecute = true }); }
                catch { }
            }
        }

        if (_finishPage.StartManager)
        {
            var managerPath = Path.Combine(installDir, "AnhangExporterManager", "AnhangExporterManager.exe");
            if (File.Exists(managerPath))
            {
                // The manager runs with its own folder as working directory; installDir is used
                // only if no folder can be taken from the path.
                try { Process.Start(new ProcessStartInfo { FileName = managerPath, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(managerPath) ?? installDir }); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Cancelling the event blocks every way of closing, including the title-bar button, while the
    /// install runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_installationRunning)
        {
            e.Cancel = true;
            MessageBox.Show(
                "Bitte warten Sie, bis die Installation abgeschlossen ist.",
                "Installation läuft",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        base.OnFormClosing(e);
    }
}
