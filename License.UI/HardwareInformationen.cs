/*
 * Shows the hardware ID, registry base, software name and API version in a small fixed dialog. The
 * constructor fills the designer labels, then widens the client area to fit them. Clicking the
 * hardware-ID label copies it.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows.Forms;
using License.Library;

namespace License.UI;

[SupportedOSPlatform("windows")]
public partial class HardwareInformationen : Form {

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ToolTip tooltip { get; set; } = new ToolTip();

    public HardwareInformationen(Manager manager) {
        InitializeComponent();

        lblHardwareIdValue.Text  = manager.HardwareId;
        lblRegistryBaseValue.Text = Manager.RegistryBase.Name;
        lblSoftwareNameValue.Text = manager.Name;
        // Shows "Unknown" when GetVersion returns null.
        lblLicenseVersionValue.Text = APIClient.GetVersion()?.ToString() ?? "Unknown";

        // AutoSize labels grow with their new texts; a label at X 113 and 150 wide widens the 247
        // client area to 263.
        foreach (Control ctr in Controls) {
            if (ctr.Location.X + ctr.Size.Width > this.ClientSize.Width) {
                this.ClientSize = new System.Drawing.Size(ctr.Location.X + ctr.Size.Width, this.ClientSize.Height);
            }
        }

        tooltip.SetToolTip(lblHardwareIdValue, "HardwareId kopieren");
        // Disposed with the form.
        components = new Container();
        components.Add(tooltip);
    }

    /// <summary>
    /// Copies through a temporary TextBox, whose Copy puts the selected text on the clipboard.
    /// </summary>
    private void CopyLabelToClipboard(Label lbl) {
        using TextBox tmp = new TextBox();
        tmp.Text = lbl.Text;
        tmp.SelectAll();
        tmp.Copy();
    }


    private void lblHardwareIdValue_Click(object sender, System.EventArgs e) {
        CopyLabelToClipboard(lblHardwareIdValue);
    }
}
