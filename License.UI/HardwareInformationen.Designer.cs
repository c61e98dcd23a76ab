using System.ComponentModel;
using System.Runtime.Versioning;

namespace License.UI;

partial class HardwareInformationen
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label lblHardwareId;
    private System.Windows.Forms.Label lblHardwareIdValue;
    private System.Windows.Forms.Label lblRegistryBase;
    private System.Windows.Forms.Label lblSoftwareName;
    private System.Windows.Forms.Label lblRegistryBaseValue;
    private System.Windows.Forms.Label lblSoftwareNameValue;
    private System.Windows.Forms.Label lblLicenseVersionValue;
    private System.Windows.Forms.Label lblLicenseVersion;
   

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.lblHardwareId = new System.Windows.Forms.Label();
        this.lblHardwareIdValue = new System.Windows.Forms.Label();
        this.lblRegistryBase = new System.Windows.Forms.Label();
        this.lblSoftwareName = new System.Windows.Forms.Label();
        this.lblRegistryBaseValue = new System.Windows.Forms.Label();
        this.lblSoftwareNameValue = new System.Windows.Forms.Label();
        this.lblLicenseVersionValue = new System.Windows.Forms.Label();
        this.lblLicenseVersion = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // lblHardwareId
        // 
        this.lblHardwareId.AutoSize = true;
        this.lblHardwareId.Location = new System.Drawing.Point(30, 10);
        this.lblHardwareId.Name = "lblHardwareId";
        this.lblHardwareId.Size = new System.Drawing.Size(77, 15);
        this.lblHardwareId.TabIndex = 0;
        this.lblHardwareId.Text = "Hardware-ID:";
        // 
        // lblHardwareIdValue
        // 
        this.lblHardwareIdValue.AutoSize = true;
        this.lblHardwareIdValue.Cursor = System.Windows.Forms.Cursors.Hand;
        this.lblHardwareIdValue.Location = new System.Drawing.Point(113, 9);
        this.lblHardwareIdValue.Name = "lblHardwareIdValue";
        this.lblHardwareIdValue.Size = new System.Drawing.Size(119, 15);
        this.lblHardwareIdValue.TabIndex = 1;
        this.lblHardwareIdValue.Text = "XXXXXXXXXXXXXXXX";
        this.lblHardwareIdValue.Click += new System.EventHandler(lblHardwareIdValue_Click);
        // 
        // lblRegistryBase
        // 
        this.lblRegistryBase.AutoSize = true;
        this.lblRegistryBase.Location = new System.Drawing.Point(24, 30);
        this.lblRegistryBase.Name = "lblRegistryBase";
        this.lblRegistryBase.Size = new System.Drawing.Size(83, 15);
        this.lblRegistryBase.TabIndex = 2;
        this.lblRegistryBase.Text = "Registry-Basis:";
        // 
        // lblSoftwareName
        // 
        this.lblSoftwareName.AutoSize = true;
        this.lblSoftwareName.Location = new System.Drawing.Point(14, 50);
        this.lblSoftwareName.Name = "lblSoftwareName";
        this.lblSoftwareName.Size = new System.Drawing.Size(93, 15);
        this.lblSoftwareName.TabIndex = 4;
        this.lblSoftwareName.Text = "Software-Name:";
        // 
        // lblRegistryBaseValue
        // 
        this.lblRegistryBaseValue.AutoSize = true;
        this.lblRegistryBaseValue.Location = new System.Drawing.Point(113, 30);
        this.lblRegistryBaseValue.Name = "lblRegistryBaseValue";
        this.lblRegistryBaseValue.Size = new System.Drawing.Size(119, 15);
        this.lblRegistryBaseValue.TabIndex = 5;
        this.lblRegistryBaseValue.Text = "XXXXXXXXXXXXXXXX";
        // 
        // lblSoftwareNameValue
        // 
        this.lblSoftwareNameValue.AutoSize = true;
        this.lblSoftwareNameValue.Location = new System.Drawing.Point(113, 50);
        this.lblSoftwareNameValue.Name = "lblSoftwareNameValue";
        this.lblSoftwareNameValue.Size = new System.Drawing.Size(119, 15);
        this.lblSoftwareNameValue.TabIndex = 7;
        this.lblSoftwareNameValue.Text = "XXXXXXXXXXXXXXXX";
        // 
        // lblLicenseVersionValue
        // 
        this.lblLicenseVersionValue.AutoSize = true;
        this.lblLicenseVersionValue.Location = new System.Drawing.Point(113, 70);
        this.lblLicenseVersionValue.Name = "lblLicenseVersionValue";
        this.lblLicenseVersionValue.Size = new System.Drawing.Size(119, 15);
        this.lblLicenseVersionValue.TabIndex = 9;
        this.lblLicenseVersionValue.Text = "XXXXXXXXXXXXXXXX";
        // 
        // lblLicenseVersion
        // 
        this.lblLicenseVersion.AutoSize = true;
        this.lblLicenseVersion.Location = new System.Drawing.Point(59, 70);
        this.lblLicenseVersion.Name = "lblLicenseVersion";
        this.lblLicenseVersion.Size = new System.Drawing.Size(48, 15);
        this.lblLicenseVersion.TabIndex = 8;
        this.lblLicenseVersion.Text = "Version:";
        // 
        // HardwareInformationen
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(247, 88);
        this.Controls.Add(this.lblLicenseVersionValue);
        this.Controls.Add(this.lblLicenseVersion);
        this.Controls.Add(this.lblSoftwareNameValue);
        this.Controls.Add(this.lblRegistryBaseValue);
        this.Controls.Add(this.lblSoftwareName);
        this.Controls.Add(this.lblRegistryBase);
        this.Controls.Add(this.lblHardwareIdValue);
        this.Controls.Add(this.lblHardwareId);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "HardwareInformationen";
        this.Text = "Informationen";
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
