/*
 * Shows the settings object in a PropertyGrid. Saving persists it, raises SettingsChanged and
 * closes the form, while an exception shows an error box and leaves the form open.
 */
namespace AnhangExporter.PrintService;

/// <summary>
/// Edits the print service settings; "Speichern" saves them and then raises SettingsChanged.
/// </summary>
public class PrintServiceForm : Form
{
    private readonly PrintServiceSettings settings;
    private readonly PropertyGrid grid = new() { Dock = DockStyle.Fill };
    private readonly Button saveButton = new() { Text = "&Speichern", Dock = DockStyle.Bottom, Height = 30 };

    public event EventHandler? SettingsChanged;

    public PrintServiceForm(PrintServiceSettings settings)
    {
        this.settings = settings;
        Text = "AnhangExporter Print Service - Einstellungen";
        ClientSize = new Size(460, 420);
        // The grid edits this shared object directly, so changes stay in memory even when the form
        // is closed without saving.
        grid.SelectedObject = settings;
        saveButton.Click += OnSave;
        Controls.Add(grid);
        Controls.Add(saveButton);
    }

    private void OnSave(object? sender, EventArgs e)
    {
        try
        {
            settings.Save();
            // A subscriber that throws also lands in the catch below and is reported as a save
            // failure.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Die Einstellungen konnten nicht gespeichert werden:\n{ex.Message}", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
