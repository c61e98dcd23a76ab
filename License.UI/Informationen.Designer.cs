namespace License.UI
{
	partial class Informationen
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			dgvFeatures = new DataGridView();
			FeatureId = new DataGridViewTextBoxColumn();
			FeatureName = new DataGridViewTextBoxColumn();
			FeatureAmount = new DataGridViewTextBoxColumn();
			lblLizenz = new Label();
			lblCustomerName = new Label();
			lblCustomerMail = new Label();
			lblCustomerId = new Label();
			lblLicenseType = new Label();
			lblRunsUntil = new Label();
			lblUpdatesUntil = new Label();
			gbLicense = new GroupBox();
			lblSoftwareValue = new Label();
			lblVersion = new Label();
			lblVersionValue = new Label();
			lblUpdatesUntilValue = new Label();
			lblRunsUntilValue = new Label();
			lblLicenseTypeValue = new Label();
			lblLicenseValue = new Label();
			lblSoftware = new Label();
			gbCustomer = new GroupBox();
			lblCustomerIdValue = new Label();
			lblCustomerMailValue = new Label();
			lblCustomerNameValue = new Label();
			gbFeatures = new GroupBox();
			btnDeactivate = new Button();
			btnHardwareInfo = new Button();
			((System.ComponentModel.ISupportInitialize)dgvFeatures).BeginInit();
			gbLicense.SuspendLayout();
			gbCustomer.SuspendLayout();
			gbFeatures.SuspendLayout();
			SuspendLayout();
			// 
			// dgvFeatures
			// 
			dgvFeatures.AllowUserToAddRows = false;
			dgvFeatures.AllowUserToDeleteRows = false;
			dgvFeatures.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			dgvFeatures.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dgvFeatures.Columns.AddRange(new DataGridViewColumn[] { FeatureId, FeatureName, FeatureAmount });
			dgvFeatures.Dock = DockStyle.Fill;
			dgvFeatures.Location = new Point(3, 19);
			dgvFeatures.Name = "dgvFeatures";
			dgvFeatures.ReadOnly = true;
			dgvFeatures.Size = new Size(685, 164);
			dgvFeatures.TabIndex = 0;
			// 
			// FeatureId
			// 
			FeatureId.HeaderText = "Id";
			FeatureId.Name = "FeatureId";
			FeatureId.ReadOnly = true;
			// 
			// FeatureName
			// 
			FeatureName.HeaderText = "Name";
			FeatureName.Name = "FeatureName";
			FeatureName.ReadOnly = true;
			// 
			// FeatureAmount
			// 
			FeatureAmount.HeaderText = "Menge";
			FeatureAmount.Name = "FeatureAmount";
			FeatureAmount.ReadOnly = true;
			// 
			// lblLizenz
			// 
			lblLizenz.AutoSize = true;
			lblLizenz.Location = new Point(35, 18);
			lblLizenz.Name = "lblLizenz";
			lblLizenz.Size = new Size(42, 15);
			lblLizenz.TabIndex = 1;
			lblLizenz.Text = "Lizenz:";
			// 
			// lblCustomerName
			// 
			lblCustomerName.AutoSize = true;
			lblCustomerName.Location = new Point(24, 18);
			lblCustomerName.Name = "lblCustomerName";
			lblCustomerName.Size = new Size(81, 15);
			lblCustomerName.TabIndex = 2;
			lblCustomerName.Text = "Kundenname:";
			// 
			// lblCustomerMail
			// 
			lblCustomerMail.AutoSize = true;
			lblCustomerMail.Location = new Point(24, 42);
			lblCustomerMail.Name = "lblCustomerMail";
			lblCustomerMail.Size = new Size(80, 15);
			lblCustomerMail.TabIndex = 3;
			lblCustomerMail.Text = "Kundenemail:";
			// 
			// lblCustomerId
			// 
			lblCustomerId.AutoSize = true;
			lblCustomerId.Location = new Point(7, 66);
			lblCustomerId.Name = "lblCustomerId";
			lblCustomerId.Size = new Size(97, 15);
			lblCustomerId.TabIndex = 4;
			lblCustomerId.Text = "Kundennummer:";
			// 
			// lblLicenseType
			// 
			lblLicenseType.AutoSize = true;
			lblLicenseType.Location = new Point(21, 42);
			lblLicenseType.Name = "lblLicenseType";
			lblLicenseType.Size = new Size(56, 15);
			lblLicenseType.TabIndex = 5;
			lblLicenseType.Text = "Lizenzart:";
			// 
			// lblRunsUntil
			// 
			lblRunsUntil.AutoSize = true;
			lblRunsUntil.Location = new Point(17, 66);
			lblRunsUntil.Name = "lblRunsUntil";
			lblRunsUntil.Size = new Size(60, 15);
			lblRunsUntil.TabIndex = 6;
			lblRunsUntil.Text = "Gültig Bis:";
			// 
			// lblUpdatesUntil
			// 
			lblUpdatesUntil.AutoSize = true;
			lblUpdatesUntil.Location = new Point(6, 90);
			lblUpdatesUntil.Name = "lblUpdatesUntil";
			lblUpdatesUntil.Size = new Size(71, 15);
			lblUpdatesUntil.TabIndex = 7;
			lblUpdatesUntil.Text = "Updates Bis:";
			// 
			// gbLicense
			// 
			gbLicense.Controls.Add(lblSoftwareValue);
			gbLicense.Controls.Add(lblVersionValue);
			gbLicense.Controls.Add(lblVersion);
			gbLicense.Controls.Add(lblUpdatesUntilValue);
			gbLicense.Controls.Add(lblRunsUntilValue);
			gbLicense.Controls.Add(lblLicenseTypeValue);
			gbLicense.Controls.Add(lblLicenseValue);
			gbLicense.Controls.Add(lblSoftware);
			gbLicense.Controls.Add(lblUpdatesUntil);
			gbLicense.Controls.Add(lblLizenz);
			gbLicense.Controls.Add(lblRunsUntil);
			gbLicense.Controls.Add(lblLicenseType);
			gbLicense.Location = new Point(12, 24);
			gbLicense.Name = "gbLicense";
			gbLicense.Size = new Size(332, 160);
			gbLicense.TabIndex = 7;
			gbLicense.TabStop = false;
			gbLicense.Text = "Lizenz";
			// 
			// lblSoftwareValue
			// 
			lblSoftwareValue.AutoSize = true;
			lblSoftwareValue.Location = new Point(83, 114);
			lblSoftwareValue.Name = "lblSoftwareValue";
			lblSoftwareValue.Size = new Size(88, 15);
			lblSoftwareValue.TabIndex = 13;
			lblSoftwareValue.Text = "Programm XXX";
			// 
			// lblUpdatesUntilValue
			// 
			lblUpdatesUntilValue.AutoSize = true;
			lblUpdatesUntilValue.Location = new Point(83, 90);
			lblUpdatesUntilValue.Name = "lblUpdatesUntilValue";
			lblUpdatesUntilValue.Size = new Size(69, 15);
			lblUpdatesUntilValue.TabIndex = 12;
			lblUpdatesUntilValue.Text = "XX.XX.XXXX";
			// 
			// lblRunsUntilValue
			// 
			lblRunsUntilValue.AutoSize = true;
			lblRunsUntilValue.Location = new Point(83, 66);
			lblRunsUntilValue.Name = "lblRunsUntilValue";
			lblRunsUntilValue.Size = new Size(69, 15);
			lblRunsUntilValue.TabIndex = 11;
			lblRunsUntilValue.Text = "XX.XX.XXXX";
			// 
			// lblLicenseTypeValue
			// 
			lblLicenseTypeValue.AutoSize = true;
			lblLicenseTypeValue.Location = new Point(83, 42);
			lblLicenseTypeValue.Name = "lblLicenseTypeValue";
			lblLicenseTypeValue.Size = new Size(105, 15);
			lblLicenseTypeValue.TabIndex = 10;
			lblLicenseTypeValue.Text = "Kostenlose Version";
			// 
			// lblLicenseValue
			// 
			lblLicenseValue.AutoSize = true;
			lblLicenseValue.Location = new Point(83, 18);
			lblLicenseValue.Name = "lblLicenseValue";
			lblLicenseValue.Size = new Size(202, 15);
			lblLicenseValue.TabIndex = 9;
			lblLicenseValue.Text = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX";
			// 
			// lblSoftware
			// 
			lblSoftware.AutoSize = true;
			lblSoftware.Location = new Point(21, 114);
			lblSoftware.Name = "lblSoftware";
			lblSoftware.Size = new Size(56, 15);
			lblSoftware.TabIndex = 8;
			lblSoftware.Text = "Software:";
			// 
			// lblVersion
			// 
			lblVersion.AutoSize = true;
			lblVersion.Location = new Point(30, 138);
			lblVersion.Name = "lblVersion";
			lblVersion.Size = new Size(47, 15);
			lblVersion.TabIndex = 14;
			lblVersion.Text = "Version:";
			// 
			// lblVersionValue
			// 
			lblVersionValue.AutoSize = true;
			lblVersionValue.Location = new Point(83, 138);
			lblVersionValue.Name = "lblVersionValue";
			lblVersionValue.Size = new Size(58, 15);
			lblVersionValue.TabIndex = 15;
			lblVersionValue.Text = "Version X";
			// 
			// gbCustomer
			// 
			gbCustomer.Controls.Add(lblCustomerIdValue);
			gbCustomer.Controls.Add(lblCustomerMailValue);
			gbCustomer.Controls.Add(lblCustomerNameValue);
			gbCustomer.Controls.Add(lblCustomerMail);
			gbCustomer.Controls.Add(lblCustomerName);
			gbCustomer.Controls.Add(lblCustomerId);
			gbCustomer.Location = new Point(369, 24);
			gbCustomer.Name = "gbCustomer";
			gbCustomer.Size = new Size(310, 100);
			gbCustomer.TabIndex = 8;
			gbCustomer.TabStop = false;
			gbCustomer.Text = "Kunde";
			// 
			// lblCustomerIdValue
			// 
			lblCustomerIdValue.AutoSize = true;
			lblCustomerIdValue.Location = new Point(111, 66);
			lblCustomerIdValue.Name = "lblCustomerIdValue";
			lblCustomerIdValue.Size = new Size(42, 15);
			lblCustomerIdValue.TabIndex = 16;
			lblCustomerIdValue.Text = "XXXXX";
			// 
			// lblCustomerMailValue
			// 
			lblCustomerMailValue.AutoSize = true;
			lblCustomerMailValue.Location = new Point(111, 42);
			lblCustomerMailValue.Name = "lblCustomerMailValue";
			lblCustomerMailValue.Size = new Size(54, 15);
			lblCustomerMailValue.TabIndex = 15;
			lblCustomerMailValue.Text = "Mail XXX";
			// 
			// lblCustomerNameValue
			// 
			lblCustomerNameValue.AutoEllipsis = true;
			lblCustomerNameValue.AutoSize = true;
			lblCustomerNameValue.Location = new Point(111, 18);
			lblCustomerNameValue.Name = "lblCustomerNameValue";
			lblCustomerNameValue.Size = new Size(65, 15);
			lblCustomerNameValue.TabIndex = 14;
			lblCustomerNameValue.Text = "Kunde XXX";
			// 
			// gbFeatures
			// 
			gbFeatures.Anchor = AnchorStyles.Bottom;
			gbFeatures.Controls.Add(dgvFeatures);
			gbFeatures.Location = new Point(0, 190);
			gbFeatures.Name = "gbFeatures";
			gbFeatures.Size = new Size(691, 186);
			gbFeatures.TabIndex = 9;
			gbFeatures.TabStop = false;
			gbFeatures.Text = "Features";
			// 
			// btnDeactivate
			// 
			btnDeactivate.Location = new Point(595, 191);
			btnDeactivate.Name = "btnDeactivate";
			btnDeactivate.Size = new Size(84, 23);
			btnDeactivate.TabIndex = 10;
			btnDeactivate.Text = "&Deaktivieren";
			btnDeactivate.UseVisualStyleBackColor = true;
			btnDeactivate.Click += btnDeactivate_Click;
			// 
			// btnHardwareInfo
			// 
			btnHardwareInfo.BackgroundImage = Properties.Resources.Information_6227_32x_exp;
			btnHardwareInfo.BackgroundImageLayout = ImageLayout.Stretch;
			btnHardwareInfo.FlatAppearance.BorderSize = 0;
			btnHardwareInfo.FlatStyle = FlatStyle.Flat;
			btnHardwareInfo.Location = new Point(672, 3);
			btnHardwareInfo.Name = "btnHardwareInfo";
			btnHardwareInfo.Size = new Size(16, 16);
			btnHardwareInfo.TabIndex = 13;
			btnHardwareInfo.UseVisualStyleBackColor = true;
			btnHardwareInfo.Click += btnHardwareInfo_Click;
			// 
			// Informationen
			// 
			AutoScaleDimensions = new SizeF(7F, 15F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(691, 376);
			Controls.Add(btnHardwareInfo);
			Controls.Add(btnDeactivate);
			Controls.Add(gbFeatures);
			Controls.Add(gbCustomer);
			Controls.Add(gbLicense);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "Informationen";
			Text = "Lizenz Informationen";
			((System.ComponentModel.ISupportInitialize)dgvFeatures).EndInit();
			gbLicense.ResumeLayout(false);
			gbLicense.PerformLayout();
			gbCustomer.ResumeLayout(false);
			gbCustomer.PerformLayout();
			gbFeatures.ResumeLayout(false);
			ResumeLayout(false);
		}

		private DataGridView dgvFeatures;
		private Label lblLizenz;
		private Label lblCustomerName;
		private Label lblCustomerMail;
		private Label lblCustomerId;
		private Label lblLicenseType;
		private Label lblRunsUntil;
		private Label lblUpdatesUntil;
		private GroupBox gbLicense;
		private Label lblSoftware;
		private GroupBox gbCustomer;
		private GroupBox gbFeatures;
		private DataGridViewTextBoxColumn FeatureId;
		private DataGridViewTextBoxColumn FeatureName;
		private DataGridViewTextBoxColumn FeatureAmount;
		private Label lblSoftwareValue;
		private Label lblVersion;
		private Label lblVersionValue;
		private Label lblUpdatesUntilValue;
		private Label lblRunsUntilValue;
		private Label lblLicenseTypeValue;
		private Label lblLicenseValue;
		private Label lblCustomerMailValue;
		private Label lblCustomerNameValue;
		private Label lblCustomerIdValue;
		private Button btnDeactivate;
		private Button btnHardwareInfo;
	}
}
