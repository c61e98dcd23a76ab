/*
 * A dialog that registers a demo or free license from a company name and an email address.
 * Clicking builds a RegisterRequest whose type follows RegisterType and passes it to
 * Manager.RegisterAsync. Success sets DialogResult to OK. Errors go to the configured error
 * handler and the dialog stays open.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows.Forms;

using License.Library;
using License.Requests;

namespace License.UI;

public enum RegisterType {
    DEMO,
    FREE
}

/// <summary>
/// Registrierung einer Demo- oder Free-Lizenz mit Firmenname und E-Mail; schließt bei Erfolg mit OK.
/// </summary>
[SupportedOSPlatform("windows")]
public class Register : Form {

    private readonly Manager _manager;
    private readonly int _software_Id;
    private readonly RegisterType _type;

    /// <param name="pflicht">true: das Fenster kann nicht ohne Registrierung geschlossen werden</param>
    public Register(Manager manager, int software_id, RegisterType type, bool pflicht) {
        InitializeComponent();

        _manager     = manager;
        _software_Id = software_id;
        _type        = type;

        Text             = type == RegisterType.DEMO ? LicenseDefinitions.DEMO_REGISTER_TITLE : LicenseDefinitions.FREE_REGISTER_TITLE;
        LabelText.Text   = type == RegisterType.DEMO ? LicenseDefinitions.DEMO_REGISTER_TEXT : LicenseDefinitions.FREE_REGISTER_TEXT;
        // Without a control box the title bar has no close button, so a mandatory registration can
        // only end through success.
        ControlBox       = !pflicht;
    }

    private void TextBox_TextChanged(object sender, EventArgs e) {
        // Both text boxes share this handler. It requires only non-empty text and does not check
        // the email format.
        ButtonRegistrieren.Enabled = TextBoxFirmenname.Text.Length > 0 && TextBoxEmail.Text.Length > 0;
    }

    /// <summary>
    /// The button stays disabled while the request runs, preventing a second submission. It is
    /// restored after success as well as after failure.
    /// </summary>
    private async void ButtonRegistrieren_Click(object sender, EventArgs e) {

        string button_OldText = ButtonRegistrieren.Text;

        ButtonRegistrieren.Text    = "Lädt...";
        ButtonRegistrieren.Enabled = false;

        try {

            // The type maps DEMO to Testversion and FREE to Kostenlos. The hardware id is computed
            // the same way as the manager's own. Without an entry assembly, the version falls back
            // to int.MaxValue parts.
            RegisterRequest request = new RegisterRequest() {
                SoftwareId             = _software_Id,
                LicenseTypeId          = (int)(_type == RegisterType.DEMO ? LicenseTypes.Testversion : LicenseTypes.Kostenlos),
                CustomerActivationName = TextBoxFirmenname.Text,
                CustomerEmail          = TextBoxEmail.Text,
                HardwareId             = SystemInfo.GetSystemInfo(_manager.Name),
                Version                = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue)
            };

            await _manager.RegisterAsync(request);

            MessageBox.Show("Die Registrierung war erfolgreich!", "Registrierung erfolgreich!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;

        }
        catch (Exception ex) {

            // The error is only reported; DialogResult stays unset, so the user can correct the
            // input and retry.
            Configuration.ErrorHandler.Run(ex);

        }

        ButtonRegistrieren.Text    = button_OldText;
        ButtonRegistrieren.Enabled = true;
    }

    private void InitializeComponent() {
        this.LabelText = new System.Windows.Forms.Label();
        this.LabelFirmenname = new System.Windows.Forms.Label();
        this.TextBoxFirmenname = new System.Windows.Forms.TextBox();
        this.LabelEmail = new System.Windows.Forms.Label();
        this.TextBoxEmail = new System.Windows.Forms.TextBox();
        this.ButtonRegistrieren = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // LabelText
        // 
        this.LabelText.Location = new System.Drawing.Point(12, 9);
        this.LabelText.Name = "LabelText";
        this.LabelText.Size = new System.Drawing.Size(336, 75);
        // 
        // LabelFirmenname
        // 
        this.LabelFirmenname.AutoSize = true;
        this.LabelFirmenname.Location = new System.Drawing.Point(12, 88);
        this.LabelFirmenname.Name = "LabelFirmenname";
        this.LabelFirmenname.Text = "Firmenname";
        // 
        // TextBoxFirmenname
        // 
        this.TextBoxFirmenname.Location = new System.Drawing.Point(12, 107);
        this.TextBoxFirmenname.Name = "TextBoxFirmenname";
        this.TextBoxFirmenname.Size = new System.Drawing.Size(336, 23);
        this.TextBoxFirmenname.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
        // 
        // LabelEmail
        // 
        this.LabelEmail.AutoSize = true;
        this.LabelEmail.Location = new System.Drawing.Point(12, 134);
        this.LabelEmail.Name = "LabelEmail";
        this.LabelEmail.Text = "E-Mail";
        // 
        // TextBoxEmail
        // 
        this.TextBoxEmail.Location = new System.Drawing.Point(12, 153);
        this.TextBoxEmail.Name = "TextBoxEmail";
        this.TextBoxEmail.Size = new System.Drawing.Size(336, 23);
        this.TextBoxEmail.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
        // 
        // ButtonRegistrieren
        // 
        this.ButtonRegistrieren.Enabled = false;
        this.ButtonRegistrieren.Location = new System.Drawing.Point(238, 182);
        this.ButtonRegistrieren.Name = "ButtonRegistrieren";
        this.ButtonRegistrieren.Size = new System.Drawing.Size(110, 31);
        this.ButtonRegistrieren.Text = "&Registrieren";
        this.ButtonRegistrieren.Click += new System.EventHandler(this.ButtonRegistrieren_Click);
        // 
        // Register
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(360, 222);
        this.Controls.Add(this.LabelText);
        this.Controls.Add(this.LabelFirmenname);
        this.Controls.Add(this.TextBoxFirmenname);
        this.Controls.Add(this.LabelEmail);
        this.Controls.Add(this.TextBoxEmail);
        this.Controls.Add(this.ButtonRegistrieren);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.Name = "Register";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private Label   LabelText;
    private Label   LabelFirmenname;
    private TextBox TextBoxFirmenname;
    private Label   LabelEmail;
    private TextBox TextBoxEmail;
    private Button  ButtonRegistrieren;
}
