/*
 * Windows Forms dialog that obtains a licence for one software id, either from a company name and
 * licence key or as a demo. The key fields are checked locally on every edit to decide whether the
 * activate button is enabled, and the request goes to the shared Manager. A successful request
 * sets DialogResult to OK, which closes a modally shown form. For the demo, an existing licence of
 * type 4 is sent straight to the manager, and with no licence a Register dialog is opened instead.
 * Failures are passed to Configuration.ErrorHandler, and the clicked button gets its text back and
 * is enabled again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Win32;

using License.Library;
using License.Requests;

namespace License.UI;

[SupportedOSPlatform("windows")]
public class Aktivieren : Form {
    
    /// <summary>
    /// Holds the current licence (Lizenz), supplies the name used for the hardware id, and performs
    /// the activation and demo requests.
    /// </summary>
    private readonly Manager _manager;
    /// <summary>
    /// Sent with every request and passed on to the Register dialog.
    /// </summary>
    private readonly int _software_Id;

    /// <summary>
    /// The designer does not serialize this property, so only code sets it, and it defaults to
    /// true.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowDemo { get; set; } = true;
    
    public Aktivieren(Manager manager, int software_id) {
        InitializeComponent();

        _manager     = manager;
        _software_Id = software_id;
    }

    private async void ButtonLizenzAktivieren_Click(object sender, EventArgs e) {

        // Saved so the caption can be restored after the awaited request.
        string button_OldText = ButtonAktivieren.Text;

        ButtonAktivieren.Text    = "Lädt...";
        // Disabling the button during the await keeps a second click from starting another
        // request.
        ButtonAktivieren.Enabled = false;

        try {

            // Without an entry assembly or its version, all four version components are
            // int.MaxValue. The hardware id comes from SystemInfo.GetSystemInfo, using the
            // manager's name.
            ActivateRequest request = new ActivateRequest() {
                SoftwareId            = _software_Id,
                CustomerActivationName = TextBoxFirmenname.Text,
                License                   = TextBoxLizenz.Text,
                HardwareId                = SystemInfo.GetSystemInfo(_manager.Name),
                Version   = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue)
            };
            
            // If this throws, the success message and the DialogResult assignment are skipped.
            await _manager.ActivateAsync(request);

            MessageBox.Show("Die Lizenz wurde erfolgreich aktiviert!", "Aktivierung erfolgreich!", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Assigning DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.OK;

        }
        catch (Exception ex) {
            
            // Receives any exception from the try block, including any thrown while the request is
            // being built.
            Configuration.ErrorHandler.Run(ex);
            
        }

        // The catch handles every exception, so the button is restored after both success and
        // failure.
        ButtonAktivieren.Text   = button_OldText;
        ButtonAktivieren.Enabled = true;
    }

    private void TextBoxLizenz_TextChanged(object sender, EventArgs e) {
        int minus = TextBoxLizenz.Text.Count(x => x == '-');

        // Enables activation only with a non-empty company name and a key of exactly 29 characters
        // containing exactly four hyphens, e.g. "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX" is 5×5 characters
        // plus 4 hyphens. Both text boxes use this handler.
        ButtonAktivieren.Enabled = TextBoxFirmenname.Text.Length > 0 && TextBoxLizenz.Text.Length == 29 && minus == 4;
    }

    private async void ButtonDemoFreischalten_Click(object sender, EventArgs e) {

        // Guards the handler even if the button is triggered while hidden.
        if (this.ShowDemo == false)
            return;

        // An existing licence with type id 4 requests the demo directly. Load hides this button
        // for any other existing licence, so the else branch is reached only when no licence
        // exists.
        if (_manager.Lizenz != null && _manager.Lizenz.LicenseType.LicenseTypeId == 4 ) {

            string oldText = ButtonDemoFreischalten.Text;
            ButtonDemoFreischalten.Text = "Lädt...";
            ButtonDemoFreischalten.Enabled = false;


            // Carries the same identity fields as the activation request, but no customer name or
            // licence key.
            BaseRequest baseRequest = new BaseRequest()
            {
                SoftwareId     = _software_Id,
                HardwareId     = SystemInfo.GetSystemInfo(_manager.Name),
                Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue)
            };

            try {

                // On failure the form stays open, and the button is restored below.
                await _manager.DemoAsync(baseRequest);

                MessageBox.Show("Ihre Demo Lizenz wurde erfolgreich aktiviert", "Erfolgreiche Aktivierung", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) {
                
                Configuration.ErrorHandler.Run(ex);
                
            }

            ButtonDemoFreischalten.Text    = oldText;
            ButtonDemoFreischalten.Enabled = true;

        }
        else {

            // The registration dialog runs in DEMO mode, and its OK result also closes this form
            // with OK.
            Register frm_Register = new Register(_manager, _software_Id, RegisterType.DEMO, false ) {
                Icon = this.Icon,
            };

            if (frm_Register.ShowDialog() == DialogResult.OK) {
                DialogResult = DialogResult.OK;
            }
        }
    }

    private void LizenzAktivieren_Load(object sender, EventArgs e) {
        // ShowDemo is read only here, so it must be set before the form loads.
        ButtonDemoFreischalten.Visible = ShowDemo;
        ButtonDemoFreischalten.Enabled = ShowDemo;

        // Overrides ShowDemo: an existing licence with any type id other than 4 hides the demo
        // button even when ShowDemo is true.
        if (_manager.Lizenz != null && _manager.Lizenz.LicenseType.LicenseTypeId != 4 ) {
            ButtonDemoFreischalten.Enabled = false;
            ButtonDemoFreischalten.Visible = false;
        }
    }

    private void btnHardwareInfo_Click(object sender, EventArgs e) {
        // Opened modally with this form's icon, and shows the manager's hardware id and related
        // values.
        HardwareInformationen frm = new HardwareInformationen(_manager) { Icon = this.Icon };
        frm.ShowDialog();
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both text boxes attach the same TextChanged handler, so an edit in either field re-evaluates
    /// the activate button.
    /// </summary>
    private void InitializeComponent() {
        this.LabelFirmenname = new System.Windows.Forms.Label();
        this.TextBoxFirmenname = new System.Windows.Forms.TextBox();
        this.ButtonAktivieren = new System.Windows.Forms.Button();
        this.LabelLizenz = new System.Windows.Forms.Label();
        this.TextBoxLizenz = new System.Windows.Forms.TextBox();
        this.ButtonDemoFreischalten = new System.Windows.Forms.Button();
        this.btnHardwareInfo = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // LabelFirmenname
        // 
        this.LabelFirmenname.AutoSize = true;
        this.LabelFirmenname.Location = new System.Drawing.Point(12, 12);
        this.LabelFirmenname.Name = "LabelFirmenname";
        this.LabelFirmenname.Size = new System.Drawing.Size(74, 15);
        this.LabelFirmenname.TabIndex = 6;
        this.LabelFirmenname.Text = "Firmenname";
        // 
        // TextBoxFirmenname
        // 
        this.TextBoxFirmenname.Location = new System.Drawing.Point(12, 31);
        this.TextBoxFirmenname.Name = "TextBoxFirmenname";
        this.TextBoxFirmenname.Size = new System.Drawing.Size(242, 23);
        this.TextBoxFirmenname.TabIndex = 7;
        this.TextBoxFirmenname.TextChanged += new System.EventHandler(this.TextBoxLizenz_TextChanged);
        // 
        // ButtonAktivieren
        // 
        this.ButtonAktivieren.Location = new System.Drawing.Point(165, 105);
        this.ButtonAktivieren.Name = "ButtonAktivieren";
        this.ButtonAktivieren.Size = new System.Drawing.Size(89, 31);
        this.ButtonAktivieren.TabIndex = 10;
        this.ButtonAktivieren.Text = "&Aktivieren";
        this.ButtonAktivieren.UseVisualStyleBackColor = true;
        this.ButtonAktivieren.Click += new System.EventHandler(this.ButtonLizenzAktivieren_Click);
        // 
        // LabelLizenz
        // 
        this.LabelLizenz.AutoSize = true;
        this.LabelLizenz.Location = new System.Drawing.Point(12, 58);
        this.LabelLizenz.Name = "LabelLizenz";
        this.LabelLizenz.Size = new System.Drawing.Size(86, 15);
        this.LabelLizenz.TabIndex = 8;
        this.LabelLizenz.Text = "Lizenzschlüssel";
        // 
        // TextBoxLizenz
        // 
        this.TextBoxLizenz.Location = new System.Drawing.Point(12, 77);
        this.TextBoxLizenz.Name = "TextBoxLizenz";
        this.TextBoxLizenz.Size = new System.Drawing.Size(242, 23);
        this.TextBoxLizenz.TabIndex = 9;
        this.TextBoxLizenz.TextChanged += new System.EventHandler(this.TextBoxLizenz_TextChanged);
        // 
        // ButtonDemoFreischalten
        // 
        this.ButtonDemoFreischalten.Location = new System.Drawing.Point(22, 106);
        this.ButtonDemoFreischalten.Name = "ButtonDemoFreischalten";
        this.ButtonDemoFreischalten.Size = new System.Drawing.Size(137, 30);
        this.ButtonDemoFreischalten.TabIndex = 11;
        this.ButtonDemoFreischalten.Text = "Demo freischalten";
        this.ButtonDemoFreischalten.UseVisualStyleBackColor = true;
        this.ButtonDemoFreischalten.Click += new System.EventHandler(this.ButtonDemoFreischalten_Click);
        // 
        // btnHardwareInfo
        // 
        this.btnHardwareInfo.BackgroundImage = global::License.UI.Properties.Resources.Information_6227_32x_exp;
        this.btnHardwareInfo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
        this.btnHardwareInfo.FlatAppearance.BorderSize = 0;
        this.btnHardwareInfo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnHardwareInfo.Location = new System.Drawing.Point(238, 0);
        this.btnHardwareInfo.Name = "btnHardwareInfo";
        this.btnHardwareInfo.Size = new System.Drawing.Size(16, 16);
        this.btnHardwareInfo.TabIndex = 12;
        this.btnHardwareInfo.UseVisualStyleBackColor = true;
        this.btnHardwareInfo.Click += new System.EventHandler(this.btnHardwareInfo_Click);
        // 
        // Aktivieren
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(260, 141);
        this.Controls.Add(this.btnHardwareInfo);
        this.Controls.Add(this.ButtonDemoFreischalten);
        this.Controls.Add(this.LabelFirmenname);
        this.Controls.Add(this.TextBoxFirmenname);
        this.Controls.Add(this.ButtonAktivieren);
        this.Controls.Add(this.LabelLizenz);
        this.Controls.Add(this.TextBoxLizenz);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.Name = "Aktivieren";
        this.Text = "Lizenz Aktivieren";
        this.Load += new System.EventHandler(this.LizenzAktivieren_Load);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
    
    private IContainer components;

    private Label     LabelFirmenname;
    private TextBox   TextBoxFirmenname;
    private Button    ButtonAktivieren;
    private Label     LabelLizenz;
    private TextBox   TextBoxLizenz;
    private Button    ButtonDemoFreischalten;
    private Button    btnHardwareInfo;
}
