/*
 * Holds one software's license and decides validity and feature access from its type, integrity
 * checks and the last server answer. The constructor loads it from the program-folder file or else
 * from the registry key RegistryBase\RegistryPath\Name. ValidateAsync combines offline checks for
 * integrity, end date and major version with a validate call through APIClient. Successful
 * validate, activate, demo and register answers replace Lizenz and are written to both the
 * registry and the file. A 401 answer, ResetLicense and DeactivateAsync delete both stores.
 */
using System.Reflection;
using System.Runtime.Versioning;
using License.Library.Exceptions;
using License.Requests;
using License.Responses;
using Microsoft.Win32;

namespace License.Library;

[SupportedOSPlatform("windows")]
public class Manager
{
    /// <summary>
    /// Null means no license is known; most members check this before reading license fields.
    /// </summary>
    public License? Lizenz { get; set; }
    /// <summary>
    /// Segments of the parent key below RegistryBase; Name is appended as the final segment to
    /// reach the license key.
    /// </summary>
    private string[] RegistryPath { get; }
    public string Name { get; }
    /// <summary>
    /// Computed once in the constructor from machine data and Name, and sent with every server
    /// request.
    /// </summary>
    public string HardwareId { get; }
    
    /// <summary>
    /// Outcome of the last ValidateAsync, DemoAsync or RegisterAsync. It stays false until one of
    /// them sets it, so IsValid for non-full licenses needs one of those calls first.
    /// </summary>
    private bool _isValid { get; set; }
    /// <summary>
    /// When set, installed major versions at or above this value are upgrade-protected. For
    /// example, with 5 the installed versions 5.x and 6.x are protected and 4.x is not.
    /// </summary>
    public int? UpgradeLockFromMajor { get; set; }
    public bool IntegrityVerified { get; internal set;  }

    public static Version InstalledVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    private bool IsVollversion => Lizenz != null && Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Vollversion;

    private bool IsInstalledVersionUpgradeProtected =>
        UpgradeLockFromMajor.HasValue && InstalledVersion.Major >= UpgradeLockFromMajor.Value;

    /// <summary>
    /// Example: lock from major 5, installed 6.x and license major 5 gives 6 ≥ 5 and 6 &gt; 5, so
    /// the license is locked. A license major of 6 is not locked.
    /// </summary>
    public bool IsUpgradeLocked =>
        IsVollversion && IsInstalledVersionUpgradeProtected && InstalledVersion.Major > Lizenz!.Major;

    /// <summary>
    /// Only a protected full version can require the online check: either it is upgrade-locked or
    /// its stored hash did not verify. Without UpgradeLockFromMajor this is always false.
    /// </summary>
    public bool RequiresOnlineValidation =>
        IsVollversion && IsInstalledVersionUpgradeProtected && (IsUpgradeLocked || !IntegrityVerified);

    private bool IsTrustedVollversion => IsVollversion && !RequiresOnlineValidation;

    /// <summary>
    /// A trusted full version is valid without any server call; every other case depends on
    /// _isValid.
    /// </summary>
    public bool IsValid => IsTrustedVollversion || _isValid;
    
    /// <summary>
    /// The checks run in order. A full version still needing online validation gets no feature even
    /// after a successful validation. A test version grants any featureId while unexpired and last
    /// validated online. Other types need a matching feature with Amount above zero.
    /// </summary>
    public bool HasFeature(int featureId)
    {
        if (IsTrustedVollversion) return true;
        if (IsVollversion) return false;

        if (Lizenz != null && Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Testversion)
        {
            return !HasExpired() && _lastApiValidationSuccess;
        }
        
        return Lizenz?.Features != null && Lizenz.Features.Any(f => f.FeatureId == featureId && f.Amount > 0);
    }

    private bool _lastApiValidationSuccess;

    public void SetApiValidationSuccess(bool success) => _lastApiValidationSuccess = success;

    public bool LastApiValidationSuccess => _lastApiValidationSuccess;

    /// <summary>
    /// Name must be set before HardwareId and Load, because both read it.
    /// </summary>
    public Manager(
        string name,
        params string[] registryPath
    )
    {
        Name = name;
        RegistryPath = registryPath;
        HardwareId = SystemInfo.GetSystemInfo(this.Name);
        Load();
    }

    /// <summary>
    /// A file that exists but fails to load falls through to the registry. When neither store has
    /// data, Lizenz stays null and IntegrityVerified stays false.
    /// </summary>
    private void Load()
    {
        // FileBasedLicenseManager laden zuerst versuchen (system directory)
        if (FileBasedLicenseManager.LicenseFileExists())
        {
            if (FileBasedLicenseManager.LoadFromFile(this))
            {
                // Loaded from file, the registry is not read.
                return;
            }
        }

        if (RegKeyExists())
        {
            // The key exists here, so CreateIfNotExists only opens it, writable.
            Lizenz = License.Read(this.CreateIfNotExists());

            // The registry copy is checked with its own registry hash, not the file integrity
            // value.
            IntegrityVerified = Lizenz.HasValidRegistryHash();
        }
    }

    /// <summary>
    /// The path is copied into a new list so that appending Name leaves RegistryPath unchanged. For
    /// example, ["Software","X"] plus "Y" becomes Software\X\Y.
    /// </summary>
    private bool RegKeyExists()
    {
        var registryManager = new RegistryManager(RegistryBase);

        var path = RegistryPath.Select(x => x).ToList();
        path.Add(Name);
        var pathArr = path.ToArray();

        return registryManager.RegistryKeyExists(pathArr);
    }

    /// <summary>
    /// Opens the license key for writing, creating it when absent, and throws when neither
    /// succeeds. The caller receives the open key.
    /// </summary>
    private RegistryKey CreateIfNotExists()
    {
        RegistryManager registryManager = new RegistryManager(RegistryBase);

        var path = RegistryPath.Select(x => x).ToList();
        path.Add(Name);
        var pathArr = path.ToArray();

        RegistryKey? registryKey = null;
        if (!registryManager.RegistryKeyExists(pathArr))
        {
            registryKey = registryManager.CreateRegistryKey(pathArr);
        }
        else
        {
            registryKey = registryManager.GetRegistryKey(pathArr);
        }

        if (registryKey == null)
        {
            throw new Exception("Der Registry Pfad konnte nicht eingelesen werden!");
        }

        return registryKey;
    }

    /// <summary>
    /// Appends the given name rather than Name to RegistryPath. Any exception, or a false from
    /// WriteValue, yields false.
    /// </summary>
    private bool RegistryTryWrite(string name)
    {
        RegistryManager registryManager = new RegistryManager(RegistryBase);

        var path = RegistryPath.Select(x => x).ToList();
        path.Add(name);
        var pathArr = path.ToArray();

        try
        {
            if (!registryManager.RegistryKeyExists(pathArr))
            {
                registryManager.CreateRegistryKey(pathArr);
            }

            var r = registryManager.WriteValue(
            $"{DateTime.UtcNow:MM/dd/yyyy-HHmmss}",
            "Letzteapierneuerung"
        );
            return r;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Exceptions thrown anywhere in the body, including the deliberate ones, reach the outer
    /// catch, which sets _isValid to false and rethrows. Early returns keep whatever _isValid was
    /// set to.
    /// </summary>
    public async Task ValidateAsync(
        bool forcevalidate = false,
        Version? softwareversion = null
    )
    {
        try
        {
            bool failOnValidationError = false;
            // Captured before any state changes, so later branches see the same decision even
            // after Lizenz is replaced.
            bool strictVollversion = RequiresOnlineValidation;
            // A full version whose hash did not verify is asked online only when forced. A
            // rejection from the server is then tolerated.
            bool softVollversion = IsVollversion && !strictVollversion && !IntegrityVerified && forcevalidate;

            if (this.Lizenz != null)
            {
                // A full version that needs no online check is accepted without network access.
                if (IsVollversion && !strictVollversion && !softVollversion)
                {
                    _isValid = true;
                    return;
                }

                // Starts invalid so that any exit before a successful server answer leaves a
                // strict full version rejected.
                if (strictVollversion)
                {
                    _isValid = false;
                }

                bool integrityValid = true;
                try
                {
                    Lizenz.ValidateIntegrity(HardwareId);
                }
                catch
            {
                // Offline integrity failure is handled by the API check below
                integrityValid = false;
            }

                bool skipApiCheck = true;
                // Test and rental licenses fail on a broken hash and pass while RunsUntil is today
                // or later. An expired rental fails outright. An expired test version leaves
                // _isValid as it was but enables the grace renewal below.
                if (this.Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Testversion ||
                    this.Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Mietversion)
                {
                    skipApiCheck = true;

                    if (!integrityValid)
                    {
                        _isValid = false;
                    }
                    else if (this.Lizenz.RunsUntil >= DateTime.Now.Date)
                    {
                        _isValid = true;
                    }
                    else if (this.Lizenz.LicenseType.LicenseTypeId ==
                             (int)LicenseTypes.Mietversion)
                    {
                        _isValid = false;
                    }
                    else
                    {
                        failOnValidationError = true;
                    }
                }

                // Free types are valid offline. Unless forcevalidate is set, they return at the
                // check below without contacting the server.
                if (this.Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.Kostenlos ||
                    this.Lizenz.LicenseType.LicenseTypeId == (int)LicenseTypes.KostenlosDemoBenutzt)
                {
                    _isValid = true;
                    skipApiCheck = false;
                }

                // Only majors are compared. For example, software 3.1 against a license stored
                // with version 2.9 is invalid, while 2.5 against 2.0 passes.
                if (softwareversion != null && softwareversion.Major > Lizenz.Version.Major)
                {
                    _isValid = false;
                }

                if (!skipApiCheck && !forcevalidate)
                {
                    return;
                }
            }

            // A non-full license that is older than the running software's major version aborts
            // before the server call.
            if (this.Lizenz != null && !IsVollversion && softwareversion != null && softwareversion.Major > Lizenz.Version.Major)
            {
                throw new RegistryException("Software-Version ist neuer als die lizenzierte Version");
            }

            using var client = new APIClient();
            LicenseResponse? response = null;
            try
            {
                // Without a license, the fields fall back to zero and empty strings, so the server
                // is still asked.
                response = await client.ValidateAsync<LicenseResponse>(
                    new ValidateRequest()
                    {
                        LicenseTypeId = this.Lizenz?.LicenseType.LicenseTypeId ?? 0,
                        CustomerActivationName = this.Lizenz?.CustomerName ?? string.Empty,
                        License = this.Lizenz?.Key ?? string.Empty,
                        HardwareId = this.HardwareId,
                        SoftwareId = this.Lizenz?.Software.SoftwareId ?? 0,
                        Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0),
                    }
                );
            }
            catch (Exception ex)
            {
                // HTTP error statuses arrive as response objects, so this branch sees connection
                // failures that outlast the retries and unreadable answers. Unless a branch
                // returns or throws, response stays null and the code below throws.
                if (this.IsVollversion && !strictVollversion)
                {
                    _isValid = true;
                    return;
                }

                if (strictVollversion)
                {
                    _isValid = false;
                    throw new ApiHttpException(
                        "Die Lizenz muss für diese Hauptversion einmalig online bestätigt werden. Bitte stellen Sie eine Internetverbindung zu api.lizenzserver.example her.",
                        ex);
                }

                // A license already marked valid with type id 2 or 3 keeps that state while
                // offline.
                if (this.Lizenz != null && this._isValid && this.Lizenz.LicenseType.LicenseTypeId is 2 or 3)
                {
                    return;
                }

                // Grace renewal for an expired test version while offline. Erneuert is incremented
                // before the check, so counts 1, 2 and 3 each extend by two days, and the fourth
                // failure throws. A successful server answer resets the count to 0.
                if (failOnValidationError)
                {
                    if (!RegistryTryWrite("AnhangExporter"))
                    {
                        throw new RegistryException("Fehler beim schreiben in die Registry", ex);
                    }

                    if (this.Lizenz != null)
                    {
                        this.Lizenz.Erneuert += 1;
                    }

                    if (this.Lizenz != null && this.Lizenz.Erneuert <= 3)
                    {
                        // Set from the current time, and HasExpired compares only dates, so the
                        // license is usable through the whole second day ahead.
                        this.Lizenz.RunsUntil = DateTime.Now.AddDays(2);
                        this.Lizenz.Write(this.CreateIfNotExists());
                        // Nach Aktualisierung der Gültigkeit auch in File-Store persistieren
                        FileBasedLicenseManager.SaveToFile(this);
                        return;
                    }

                    throw new ApiHttpException("Fehler in der API Abfrage", ex);
                }
            }

            if (response != null)
            {
                if (softVollversion && !response.IsSuccess)
                {
                    _isValid = true;
                    return;
                }

                // 401 removes the license from the registry, the files and memory. No exception
                // follows, so callers see only IsValid turning false.
                if (response.StatusCode == 401)
                {
                    var registryManager = new RegistryManager(RegistryBase);
                    // Delete license data from the registry
                    var registryKey = registryManager.GetRegistryKey(RegistryPath);
                    registryKey?.DeleteSubKeyTree(Name);

                    FileBasedLicenseManager.DeleteLicenseFiles();

                    this.Lizenz = null;
                    _isValid = false;
                    return;
                }

                // The server's license replaces the local one and is stamped with the running
                // version, then stored in both places. _lastApiValidationSuccess is set before the
                // expiry check, so it stays true even when the check throws.
                if (response.IsSuccess)
                {
                    this.Lizenz = response.License;
                    Lizenz.Active = true;
                    Lizenz.Erneuert = 0;
                    Lizenz.Version = Assembly.GetEntryAssembly()?.GetName().Version ??
                                     new Version(1, 0, 0, 0);
                    this.Lizenz.Write(this.CreateIfNotExists());
                    // Nach erfolgreicher API-Aktivierung auch in File-Store persistieren
                    FileBasedLicenseManager.SaveToFile(this);
                    _lastApiValidationSuccess = true;
                    if (this.HasExpired())
                    {
                        _isValid = false;
                        throw new Exception("Die Lizenz ist abgelaufen!");
                    }

                    _isValid = true;
                }
                else if (IsVollversion && !strictVollversion)
                {
                    _isValid = true;
                }
                else
                {
                    _isValid = false;
                    throw new ApiException(response.StatusCode, response.Message);
                }
            }
            else if (IsVollversion && !strictVollversion)
            {
                _isValid = true;
            }
            else
            {
                throw new Exception("Die Antwort ist NULL. Fehler bei der Verbindung");
            }
        }
        catch (Exception ex)
        {
            _isValid = false;
            throw;
        }
    }

    /// <summary>
    /// Deletes both stores but keeps Lizenz in memory. A missing parent key leaves the registry
    /// untouched.
    /// </summary>
    public async Task ResetLicense()
    {
        await Task.CompletedTask;
        var registryManager = new RegistryManager(RegistryBase);
        // Delete license data from the registry
        var registryKey = registryManager.GetRegistryKey(RegistryPath);
        registryKey?.DeleteSubKeyTree(Name);

        FileBasedLicenseManager.DeleteLicenseFiles();
    }

    /// <summary>
    /// Server errors throw ApiException. Unlike DemoAsync and RegisterAsync, this leaves _isValid
    /// and _lastApiValidationSuccess unchanged, so IsValid for non-full licenses waits for
    /// ValidateAsync.
    /// </summary>
    public async Task ActivateAsync(ActivateRequest request)
    {
        using var client = new APIClient();

        var response = await client.ActivateAsync<LicenseResponse>(
            request
        );

        if (response.IsSuccess)
        {
            this.Lizenz = response.License;
            this.Lizenz.Active = true;
            this.Lizenz.Erneuert = 0;
            this.Lizenz.Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
            this.Lizenz.Write(this.CreateIfNotExists());
            FileBasedLicenseManager.SaveToFile(this);
            return;
        }
        else
        {
            throw new ApiException(response.StatusCode, response.Message);
        }
    }

    public async Task DemoAsync(BaseRequest request)
    {
        using var client = new APIClient();

        var response = await client.DemoAsync<LicenseResponse>(
            request
        );

        if (response.IsSuccess)
        {
            this.Lizenz = response.License;
            this.Lizenz.Active = true;
            this.Lizenz.Erneuert = 0;
            this.Lizenz.Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
            this.Lizenz.Write(this.CreateIfNotExists());
            FileBasedLicenseManager.SaveToFile(this);
            _isValid = true;
            _lastApiValidationSuccess = true;
            return;
        }
        else
        {
            throw new ApiException(response.StatusCode, response.Message);
        }
    }

    /// <summary>
    /// Sends nothing without a license. Failures from the client propagate to the caller.
    /// </summary>
    public async Task ReportUsageAsync()
    {
        if (Lizenz == null) return;

        using var client = new APIClient();
        
        var request = new BaseRequest
        {
            HardwareId = this.HardwareId,
            SoftwareId = this.Lizenz.Software.SoftwareId,
            Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0)
        };

        await client.UsageAsync(request);
    }

    public async Task RegisterAsync(RegisterRequest request)
    {
        using var client = new APIClient();

        var response = await client.RegisterAsync<LicenseResponse>(request);

        if (response.IsSuccess)
        {
            this.Lizenz = response.License;
            this.Lizenz.Active = true;
            this.Lizenz.Erneuert = 0;
            this.Lizenz.Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
            this.Lizenz.Write(this.CreateIfNotExists());
            FileBasedLicenseManager.SaveToFile(this);
            _isValid = true;
            _lastApiValidationSuccess = true;
            return;
        }
        else
        {
            throw new ApiException(response.StatusCode, response.Message);
        }
    }

    /// <summary>
    /// Like ResetLicense, but also clears Lizenz, so later checks see no license.
    /// </summary>
    public async Task DeactivateAsync()
    {
        await Task.CompletedTask;
        var registryManager = new RegistryManager(RegistryBase);
        // Delete license data from the registry
        var registryKey = registryManager.GetRegistryKey(RegistryPath);
        registryKey?.DeleteSubKeyTree(Name);

        FileBasedLicenseManager.DeleteLicenseFiles();

        Lizenz = null;
    }

    /// <summary>
    /// Liefert sum(featurecount)
    /// </summary>
    /// <param name="featureId"></param>
    public int GetFeatureCount(int featureId)
    {
        // A trusted full version counts as unlimited and other full versions as none. Otherwise,
        // for features {5:2, 5:3, 7:1}, GetFeatureCount(5) returns 5, or 2 if the amount-3 entry
        // fails its own integrity check.
        if (!IsValid) return 0;
        if (HasExpired()) return 0;
        if (IsTrustedVollversion) return int.MaxValue;
        if (IsVollversion) return 0;
        if (IstDemo()) return int.MaxValue;
        return Lizenz?.Features?
            .Where(x =>
            {
                try
                {
                    x.ValidateIntegrity();
                }
                catch (Exception ex)
                {
                    return false;
                }

                return x.FeatureId == featureId;
            })
            .Sum(x => x.Amount) ?? 0;
    }

    /// <summary>
    /// Only time-limited types expire, and they compare dates only. A RunsUntil of today at
    /// midnight is therefore not yet expired.
    /// </summary>
    public bool HasExpired()
    {
        if (this.Lizenz != null && this.Lizenz.LicenseType.TimeLimited)
        {
            return this.Lizenz.RunsUntil.Date < DateTime.Now.Date;
        }

        return false;
    }


    /// <summary>
    /// Example: an end date three days ahead gives 3, today gives 0, and a past date is clamped to
    /// 0. Licenses without a time limit report int.MaxValue.
    /// </summary>
    public int GetRemainingDays()
    {
        if (this.Lizenz != null && this.Lizenz.LicenseType.TimeLimited)
        {
            return Math.Max(0, (this.Lizenz.RunsUntil.Date - DateTime.Now.Date).Days);
        }

        return int.MaxValue;
    }

    public bool IstDemo()
    {
        return Lizenz != null && (this.Lizenz.LicenseType.LicenseTypeId == 2 && !this.HasExpired());
    }

    /// <summary>
    /// Full versions answer from their trust state without hashing; other types are checked against
    /// this machine's HardwareId.
    /// </summary>
    public bool HasIntegrity()
    {
        if (this.Lizenz != null)
        {
            if (IsTrustedVollversion) return true;
            if (IsVollversion) return false;

            try
            {
                this.Lizenz.ValidateIntegrity(HardwareId);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Only full versions send a heartbeat, and any failure yields false. The date is not recorded
    /// here; ShouldSendHeartbeat reads LastHeartbeat, which only SaveHeartbeatDate writes.
    /// </summary>
    public async Task<bool> SendHeartbeatAsync()
    {
        if (Lizenz == null || Lizenz.LicenseType.LicenseTypeId != (int)LicenseTypes.Vollversion)
            return false;

        try
        {
            using var client = new APIClient();
            var response = await client.HeartbeatAsync<HeartbeatResponse>(new HeartbeatRequest
            {
                HardwareId = HardwareId,
                SoftwareId = Lizenz.Software.SoftwareId,
                License = Lizenz.Key, // Key verwenden
                CustomerEmail = Lizenz.CustomerEmail, // E-Mail verwenden
                Version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0)
            });
            return response.IsSuccess;
        }
        catch (Exception ex)
        {
            // Heartbeat ist optional, fehlschlaege ignorieren
            return false;
        }
    }

    /// <summary>
    /// Returns true when no key, no value or an unparsable value exists, or when reading fails.
    /// Otherwise it returns true once 30 days have passed, so a heartbeat saved 29.5 days ago gives
    /// false.
    /// </summary>
    public bool ShouldSendHeartbeat()
    {
        if (Lizenz == null || Lizenz.LicenseType.LicenseTypeId != (int)LicenseTypes.Vollversion)
            return false;

        try
        {
            var registryManager = new RegistryManager(RegistryBase);
            var registryKey = registryManager.GetRegistryKey([.. RegistryPath, Name]);
            
            if (registryKey != null)
            {
                var lastHeartbeat = registryKey.GetValue("LastHeartbeat");

                // The value is written as yyyy-MM-dd HH:mm:ss in local time and parsed back with
                // TryParse.
                if (lastHeartbeat != null && DateTime.TryParse(lastHeartbeat.ToString(), out var lastDate))
                {
                    var daysSinceLastHeartbeat = (DateTime.Now - lastDate).TotalDays;
                    return daysSinceLastHeartbeat >= 30;
                }
            }
        }
        catch
        {
            // Fehler beim Lesen
        }

        return true; // Erster Heartbeat
    }

    public void SaveHeartbeatDate()
    {
        try
        {
            // Creates the license key when it is missing. Any failure is ignored, so the next
            // ShouldSendHeartbeat may return true again.
            var registryKey = CreateIfNotExists();
            
            registryKey.SetValue("LastHeartbeat", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch
        {
            // Fehler beim Speichern
        }
    }

    /// <summary>
    /// Shared by all Manager instances. Assign it before construction, because the constructor's
    /// Load already reads it.
    /// </summary>
    public static RegistryKey RegistryBase { get; set; } = Registry.CurrentUser;
}
