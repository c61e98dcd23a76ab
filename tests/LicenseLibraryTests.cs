/*
 * Tests License.Library with the LicenseServer class fixture and HKCU. A manager without a stored
 * licence is refused with status 403 on validate and activate and stores nothing. A licence
 * written to a registry key reads back field by field, and a hash exposes a changed value. The
 * heartbeat date is read back from where it is saved, and the time encoding is checked under
 * German culture. Registry data goes under GUID-named subkeys of Software\AnhangExporter.Tests.
 */
using System.Globalization;
using License.Library;
using License.Library.Exceptions;
using License.Requests;
using Microsoft.Win32;
using Xunit;

namespace AnhangExporter.Tests;

public class LicenseLibraryTests : IClassFixture<LicenseServer>
{
    /// <summary>A rental licence that only ever lives under the tests' own registry key.</summary>
    internal static License.Library.License SampleLicense() => new()
    {
        Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", Active = true, CustomerName = "Muster GmbH",
        CustomerEmail = "info@muster.example", CustomerId = 17, RunsUntil = new DateTime(2027, 3, 31),
        UpdatesUntil = new DateTime(2028, 1, 5), Major = 5, Minor = 2, Patch = 1, Revision = 9, Erneuert = 1,
        LicenseType = new LicenseType { LicenseTypeId = 3, Name = "Mietversion", TimeLimited = true },
        Software = new Software { SoftwareId = 4, Name = "AnhangExporter" },
        Features = [new LicenseFeature { Id = 8, License = "ABCDE", FeatureId = 4, Amount = 2, Name = "PRO" }],
    };

    /// <summary>
    /// Each call creates a new GUID-named key, so tests never share registry state.
    /// </summary>
    private static RegistryKey TestKey() => Registry.CurrentUser.CreateSubKey($@"Software\AnhangExporter.Tests\{Guid.NewGuid():N}");

    [Fact]
    public async Task Validate_without_licence_is_refused_and_stays_invalid()
    {
        var manager = new Manager($"Test-{Guid.NewGuid():N}", "Software", "AnhangExporter.Tests");
        Assert.Null(manager.Lizenz);

        // With no licence stored, validation fails with 403, and afterwards the manager still
        // reports invalid and lacks feature 4.
        var ex = await Assert.ThrowsAsync<ApiException>(() => manager.ValidateAsync());
        Assert.Equal(403, ex.Status);
        Assert.Contains("lehnt ab: /validate", ex.Message);
        Assert.False(manager.IsValid);
        Assert.False(manager.HasFeature(4));
    }

    [Fact]
    public async Task Activate_is_refused_and_stores_nothing()
    {
        var name = $"Test-{Guid.NewGuid():N}";
        var manager = new Manager(name, "Software", "AnhangExporter.Tests");

        var ex = await Assert.ThrowsAsync<ApiException>(() => manager.ActivateAsync(new ActivateRequest
        {
            CustomerActivationName = "Muster GmbH",
            License = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY",
            HardwareId = manager.HardwareId,
            SoftwareId = 4,
        }));
        Assert.Equal(403, ex.Status);
        Assert.Null(manager.Lizenz);
        // A refused activation must leave both the manager's licence and its registry key absent.
        Assert.Null(Registry.CurrentUser.OpenSubKey($@"Software\AnhangExporter.Tests\{name}"));
    }

    [Fact]
    public void Registry_round_trip_keeps_every_field_and_a_changed_value_breaks_the_hash()
    {
        var old = CultureInfo.CurrentCulture;
        // de-DE is set so the round trip runs under a culture whose number and date formats differ
        // from the invariant ones; the old culture comes back in finally.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var lic = SampleLicense();
            using var key = TestKey();
            lic.Write(key);

            var read = License.Library.License.Read(key);
            Assert.Equal((lic.Key, lic.Active, lic.CustomerName, lic.CustomerEmail, lic.CustomerId, lic.RunsUntil, lic.UpdatesUntil),
                (read.Key, read.Active, read.CustomerName, read.CustomerEmail, read.CustomerId, read.RunsUntil, read.UpdatesUntil));
            Assert.Equal((lic.Version, lic.Erneuert), (read.Version, read.Erneuert));
            Assert.Equal((3, "Mietversion", true), (read.LicenseType.LicenseTypeId, read.LicenseType.Name, read.LicenseType.TimeLimited));
            Assert.Equal((4, "AnhangExporter"), (read.Software.SoftwareId, read.Software.Name));
            var feature = Assert.Single(read.Features);
            Assert.Equal((8, "ABCDE", 4, 2, "PRO"), (feature.Id, feature.License, feature.FeatureId, feature.Amount, feature.Name));
            Assert.True(read.HasValidRegistryHash());
            read.ValidateIntegrity(string.Empty);

            // Changing one stored value after writing makes the stored hash disagree, so
            // HasValidRegistryHash is false and ValidateIntegrity throws InvalidHashException.
            key.SetValue(LicenseDefinitions.REG_L_CUSTOMER_NAME, "Andere GmbH");
            var changed = License.Library.License.Read(key);
            Assert.False(changed.HasValidRegistryHash());
            Assert.Throws<InvalidHashException>(() => changed.ValidateIntegrity(string.Empty));
        }
        finally
        {
            CultureInfo.CurrentCulture = old;
        }
    }

    [Fact]
    public void Heartbeat_date_is_read_where_it_is_saved()
    {
        var name = $"Test-{Guid.NewGuid():N}";
        var lic = SampleLicense();
        lic.LicenseType = new LicenseType { LicenseTypeId = 1, Name = "Vollversion" };
        // The licence is written straight to the key that the manager then opens by the same name.
        using (var key = Registry.CurrentUser.CreateSubKey($@"Software\AnhangExporter.Tests\{name}"))
            lic.Write(key);
        var manager = new Manager(name, "Software", "AnhangExporter.Tests");

        // A heartbeat is due before SaveHeartbeatDate and not right after it, so the saved date is
        // found again.
        Assert.True(manager.ShouldSendHeartbeat());
        manager.SaveHeartbeatDate();
        Assert.False(manager.ShouldSendHeartbeat());
    }

    [Fact]
    public void Time_encryption_round_trips_under_german_culture()
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var date = new DateTime(2027, 12, 24);
            // The date's digits as day, month, year times 7: 24122027 × 7 = 168854189.
            Assert.Equal(24122027 * 7, LicenseDefinitions.EncryptTime(date));
            Assert.Equal(date, LicenseDefinitions.DecryptTime(LicenseDefinitions.EncryptTime(date)));
            // A single-digit day loses its leading zero as a number (5012027 × 7 = 35084189), and
            // DecryptTime must still give back the fifth of January.
            Assert.Equal(new DateTime(2027, 1, 5), LicenseDefinitions.DecryptTime(LicenseDefinitions.EncryptTime(new DateTime(2027, 1, 5))));
            // Zero decrypts to DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, LicenseDefinitions.DecryptTime(0));
        }
        finally
        {
            CultureInfo.CurrentCulture = old;
        }
    }
}
