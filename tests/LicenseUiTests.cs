/*
 * UI tests for the licence forms Aktivieren, Register and Informationen, run against the
 * LicenseServer fixture, whose refusals arrive as ApiException with status 403. Each test builds a
 * Manager with a fresh GUID name under Software\AnhangExporter.Tests in the current user's
 * registry, so no stored licence carries over between tests. Controls and handler methods are
 * named as strings, so renaming them in the forms breaks these tests.
 */
using System.Windows.Forms;
using License.Library;
using License.Library.Exceptions;
using License.UI;
using License.UI.Error;
using Microsoft.Win32;
using Xunit;

namespace AnhangExporter.Tests;

public class LicenseUiTests : IClassFixture<LicenseServer>
{
    /// <summary>
    /// Keeps every exception passed to Handle, in arrival order, so a test can wait for a count and
    /// inspect each one; the Error data is ignored.
    /// </summary>
    private class Recorder : IErrorHandler
    {
        public List<Exception> Seen { get; } = new();
        public void Handle(Error data, Exception ex) => Seen.Add(ex);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call gets its own registry name.
    /// </summary>
    private static Manager NewManager() => new($"Test-{Guid.NewGuid():N}", "Software", "AnhangExporter.Tests");

    [Fact]
    public void Aktivieren_is_enabled_only_with_company_and_a_29_character_key_with_four_hyphens()
    {
        using var form = new Aktivieren(NewManager(), 4);
        var company = Ui.Field<TextBox>(form, "TextBoxFirmenname");
        var key = Ui.Field<TextBox>(form, "TextBoxLizenz");
        var button = Ui.Field<Button>(form, "ButtonAktivieren");

        // A valid key alone leaves the button disabled, because the company field is also
        // required.
        key.Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
        Assert.False(button.Enabled);
        company.Text = "Muster GmbH";
        Assert.True(button.Enabled);
        // 28 characters, one short of 29, disables the button again.
        key.Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWX";
        Assert.False(button.Enabled);
        // Still 29 characters, but one hyphen is replaced by X, leaving three hyphens; the length
        // alone is not enough.
        key.Text = "ABCDE-FGHIJ-KLMNO-PQRSTXUVWXY";
        Assert.False(button.Enabled);
    }

    [Fact]
    public void Refused_activation_and_demo_registration_reach_the_error_handler()
    {
        var recorder = new Recorder();
        // The error handler is global configuration, so the finally block puts the previous one
        // back for other tests.
        var old = License.UI.Configuration.ErrorHandler;
        License.UI.Configuration.ErrorHandler = new ErrorHandler().Register(recorder);
        try
        {
            using var form = new Aktivieren(NewManager(), 4);
            Ui.Field<TextBox>(form, "TextBoxFirmenname").Text = "Muster GmbH";
            Ui.Field<TextBox>(form, "TextBoxLizenz").Text = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
            Ui.Click(form, "ButtonLizenzAktivieren_Click");
            // Activation completes asynchronously, so the test pumps until exactly one error has
            // arrived; on timeout the message lists what was seen.
            Assert.True(Ui.PumpUntil(() => recorder.Seen.Count == 1), string.Join("\n", recorder.Seen));
            Assert.Equal(403, Assert.IsType<ApiException>(recorder.Seen[0]).Status);
            Assert.Contains("/activate", recorder.Seen[0].Message);
            // After a refusal the button is enabled again, so the user can retry.
            Assert.True(Ui.Field<Button>(form, "ButtonAktivieren").Enabled);

            using var register = new Register(NewManager(), 4, RegisterType.DEMO, false);
            Assert.Equal(LicenseDefinitions.DEMO_REGISTER_TITLE, register.Text);
            Ui.Field<TextBox>(register, "TextBoxFirmenname").Text = "Muster GmbH";
            Ui.Field<TextBox>(register, "TextBoxEmail").Text = "info@muster.example";
            Ui.Click(register, "ButtonRegistrieren_Click");
            Assert.True(Ui.PumpUntil(() => recorder.Seen.Count == 2));
            Assert.Contains("/register", Assert.IsType<ApiException>(recorder.Seen[1]).Message);
            // A refused registration must not close the dialog with OK.
            Assert.NotEqual(DialogResult.OK, register.DialogResult);
        }
        finally
        {
            License.UI.Configuration.ErrorHandler = old;
        }
    }

    [Fact]
    public void Informationen_shows_the_licence_and_Deaktivieren_removes_it()
    {
        var name = $"Test-{Guid.NewGuid():N}";
        // Writes the sample licence straight into the registry key that the Manager below reads,
        // without going through activation.
        using (var key = Registry.CurrentUser.CreateSubKey($@"Software\AnhangExporter.Tests\{name}"))
            LicenseLibraryTests.SampleLicense().Write(key);
        var manager = new Manager(name, "Software", "AnhangExporter.Tests");
        Assert.NotNull(manager.Lizenz);

        using var form = new Informationen(manager);
        Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", Ui.Field<Label>(form, "lblLicenseValue").Text);
        // The end date is expected in day.month.year form.
        Assert.Equal("31.03.2027", Ui.Field<Label>(form, "lblRunsUntilValue").Text);
        // The form is shown because a shown, non-modal form disposes itself when it closes, which
        // the wait below checks.
        form.Show();
        Ui.Click(form, "btnDeactivate_Click");
        Assert.True(Ui.PumpUntil(() => manager.Lizenz == null && form.IsDisposed));
        // Deactivation removes the whole registry key, not only its values.
        Assert.Null(Registry.CurrentUser.OpenSubKey($@"Software\AnhangExporter.Tests\{name}"));
    }

    [Fact]
    public void Informationen_without_licence_is_covered_by_the_overlay()
    {
        using var form = new Informationen(NewManager());
        // Without a licence the licence group is disabled, and a panel carrying the label "Keine
        // Lizenz aktiviert" lies on the form.
        Assert.False(Ui.Field<GroupBox>(form, "gbLicense").Enabled);
        Assert.Contains(form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()), l => l.Text == "Keine Lizenz aktiviert");
    }
}
