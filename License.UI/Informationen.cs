/*
 * Shows the manager's current license in a fixed-size dialog: key, type, validity and update
 * dates, software and version, customer data, and a feature grid. A feature row turns red when its
 * integrity check throws. With no license, the value labels are blanked, the group boxes are
 * disabled, and a semi-transparent overlay with a notice covers the form. Deactivate awaits the
 * manager's deactivation and closes the dialog on success. The info button opens a hardware dialog
 * with the same manager.
 */
using License.Library;

namespace License.UI
{
	public partial class Informationen : Form
	{
		private readonly Manager _manager;
		public Informationen(Manager manager)
		{
			InitializeComponent();

			_manager = manager;
			dgvFeatures.Rows.Clear();

			if (manager.Lizenz != null)
			{
				lblLicenseValue.Text = manager.Lizenz.Key;
				lblLicenseTypeValue.Text = manager.Lizenz.LicenseType.Name;
				// A default DateTime counts as unset, so a time-limited license with no RunsUntil
				// shows "Unbegrenzt", as does any license type that is not time-limited.
				lblRunsUntilValue.Text = manager.Lizenz.LicenseType.TimeLimited && manager.Lizenz.RunsUntil != new DateTime() ? manager.Lizenz.RunsUntil.ToString("dd.MM.yyyy") : "Unbegrenzt";
				lblUpdatesUntilValue.Text = manager.Lizenz.LicenseType.TimeLimited && manager.Lizenz.UpdatesUntil != new DateTime() ? manager.Lizenz.UpdatesUntil.ToString("dd.MM.yyyy") : "Unbegrenzt";

				lblSoftwareValue.Text = manager.Lizenz.Software.Name;
				// A Major of 0 or less is shown as covering all versions.
				if (manager.Lizenz.Major > 0)
				{
					lblVersionValue.Text = $"Version {manager.Lizenz.Major}";
					if (manager.IsUpgradeLocked)
					{
						lblVersionValue.Text += $" – Upgrade auf {Manager.InstalledVersion.Major} erforderlich";
						lblVersionValue.ForeColor = Color.Red;
					}
				}
				else
					lblVersionValue.Text = "Alle Versionen";

				lblCustomerNameValue.Text = manager.Lizenz.CustomerName;
				lblCustomerMailValue.Text = manager.Lizenz.CustomerEmail;
				lblCustomerIdValue.Text = manager.Lizenz.CustomerId > 0 ? manager.Lizenz.CustomerId.ToString() : "Nicht angegeben";

				foreach (LicenseFeature feature in manager.Lizenz.Features)
				{
					int i = dgvFeatures.Rows.Add(feature.FeatureId, feature.Name, feature.Amount);
					// Features of license type 1 are listed but skip the integrity check, so their
					// rows are never coloured red.
					if (manager.Lizenz.LicenseType.LicenseTypeId == 1) continue;
					try
					{
						feature.ValidateIntegrity();
					}
					catch (Exception)
					{
						// i is the index returned by Rows.Add, so only the row of the failing
						// feature turns red.
						dgvFeatures.Rows[i].DefaultCellStyle.BackColor = Color.Red;
					}
				}
			}
			else
			{
				foreach (Label lbl in new List<Label> { lblLicenseValue, lblLicenseTypeValue, lblRunsUntilValue, lblUpdatesUntilValue, lblSoftwareValue, lblVersionValue, lblCustomerNameValue, lblCustomerMailValue, lblCustomerIdValue })
					lbl.Text = string.Empty;
				gbCustomer.Enabled = false;
				gbFeatures.Enabled = false;
				gbLicense.Enabled = false;

				var overlay = new Panel
				{
					Dock = DockStyle.Fill,
					BackColor = Color.FromArgb(150, Color.Gray)
				};
				Controls.Add(overlay);
				var overlayLabel = new Label
				{
					Text = "Keine Lizenz aktiviert",
					AutoSize = false,
					TextAlign = ContentAlignment.MiddleCenter,
					Dock = DockStyle.Fill
				};
				overlay.Controls.Add(overlayLabel);
				// The overlay was added after the designer controls, so BringToFront is needed to
				// place it above them.
				overlay.BringToFront();
			}
		}

		private async void btnDeactivate_Click(object sender, EventArgs e)
		{
			try
			{
				// If deactivation throws, the exception goes to the error handler and the dialog
				// stays open.
				await _manager.DeactivateAsync();
				MessageBox.Show($"Die Lizenz wurde erfolgreich deaktiviert!", "Erfolg", MessageBoxButtons.OK, MessageBoxIcon.Information);
				Close();
			}
			catch (Exception ex)
			{
				Configuration.ErrorHandler.Run(ex);
			}
		}

		private void btnHardwareInfo_Click(object sender, EventArgs e)
		{
			var dialog = new HardwareInformationen(_manager)
			{
				Icon = this.Icon
			};
			dialog.ShowDialog();
        }
	}
}
