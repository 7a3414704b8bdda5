using RetailPOS.Licensing;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Client-side wrapper around RetailPOS.Licensing.
/// Generates device fingerprints, validates signed license files,
/// and optionally activates from a license key string.
/// </summary>
public class LicenseGateService
{
    // Base-64 public key (DER body, "-----BEGIN PUBLIC KEY-----" stripped).
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwuy5tIj6jDOMg5NgzqOAamevVSLt+dfOkOBpPchKndR3QUFSJ/JjdAGE5H0vGaNDVhkcBMEphRKnW3WKoRciRQ==";

    /// <summary>
    /// Part of what the validator checks the licence against, so it has to match the product name
    /// signed into issued licences.
    /// </summary>
    private const string ProductName = "QuadeLia.Desktop";

    private static readonly string LicenseFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuadeLia", "license.dat");

    private readonly LicenseEnforcementStore _store;

    // Everything below is kept so a check-in can tell the server what this
    // computer holds.
    private readonly TrialStore? _trialStore;
    private LicensePayload? _lastPayload;
    private bool _lastDeviceMatched;

    public LicenseGateService(LicenseEnforcementStore store, TrialStore? trialStore = null)
    {
        _store = store;
        _trialStore = trialStore;
    }

    /// <summary>
    /// True when this installation holds specific evidence that it was licensed.
    /// Used by the uninstaller to refuse deleting a working shop's data.
    /// </summary>
    public static bool HoldsLicence()
    {
        try
        {
            var service = new LicenseGateService(new LicenseEnforcementStore(), new TrialStore());
            // "Valid" is too narrow: a licence that has merely expired against
            // the clock would otherwise let the uninstaller wipe a working shop.
            var check = service.CheckCurrentLicense();
            // A payload with a status other than Valid still proves a signed licence was read, for
            // example one that has expired or was issued to another device.
            return check.IsValid || check.Payload is not null;
        }
        catch
        {
            // Any failure counts as not licensed, so this check never throws inside the
            // uninstaller.
            return false;
        }
    }

    public bool LicenseFileExists() => System.IO.File.Exists(LicenseFilePath);

    /// <summary>
    /// Record that this computer was activated, once.
    /// </summary>
    public void MarkEverActivated()
    {
        if (_trialStore is null) return;
        try
        {
            var state = _trialStore.Load(DateTime.UtcNow);
            if (!state.EverActivated)
                _trialStore.Save(TrialPolicy.MarkActivated(state));
        }
        catch { }
    }

    /// <summary>
    /// Current device fingerprint of this computer.
    /// </summary>
    public string GetDeviceFingerprint()
    {
        return RetailPOS.Licensing.HardwareFingerprint.GetCurrentDeviceFingerprint();
    }

    /// <summary>
    /// Fingerprint to send with a check-in.
    ///
    /// This has to be THIS computer's own fingerprint whenever it holds another
    /// computer's licence file. Erring the other way silently breaks transfers:
    /// a licence moved from computer A to computer B keeps A's fingerprint signed
    /// into it, and if the check-in reports the fingerprint inside that file, the
    /// server sees computer A reporting and transfers the licence straight back.
    /// </summary>
    public string GetCheckInFingerprint()
    {
        if (_lastPayload is null)
            return this.GetDeviceFingerprint();

        if (!_lastDeviceMatched)
            return RetailPOS.Licensing.HardwareFingerprint.CurrentCodeFor(_lastPayload.DeviceFingerprint);

        return _lastPayload.DeviceFingerprint;
    }

    /// <summary>
    /// Reads the locally stored license and validates it against the current
    /// device.
    ///
    /// Unlike the activation path (ActivateWithKey), this applies the clock
    /// enforcement watermark, so a PC that rolled its clock back below the
    /// expiry cannot keep showing the licence as Valid.
    /// </summary>
    public LicenseCheckResult CheckCurrentLicense()
    {
        // A missing, unreadable or undecryptable file all come back as null and are reported the
        // same way, as NoLicense.
        var key = ReadStoredLicenseKey();
        if (key is null)
            return new LicenseCheckResult(LicenseStatus.NoLicense, null);

        var result = Validate(key, useWatermark: true);
        _lastPayload = result.Payload;
        // Only these two statuses count as a device match. Any other status with a payload is
        // treated as another computer's licence, so the check-in converts its fingerprint instead
        // of echoing it back.
        _lastDeviceMatched = result.Status is LicenseStatus.Valid or LicenseStatus.ExpiredClockTampered;
        return result;
    }

    /// <summary>
    /// Validates and saves a new license key (from UI).
    /// </summary>
    public LicenseCheckResult ActivateWithKey(string licenseKey)
    {
        // No watermark here, because a freshly entered key is judged against the real clock; the
        // stored-licence check raises the clock instead.
        var result = Validate(licenseKey, useWatermark: false);
        if (result.IsValid)
        {
            // Save and seed only after validation succeeds, so a rejected key never overwrites a
            // working licence file.
            SaveLicenseKey(licenseKey);
            _lastPayload = result.Payload;
            _lastDeviceMatched = true;
            // Seeding runs after the file is saved. It does nothing if a disk or HKCU record
            // already exists, so re-activating never lowers an existing watermark.
            _store.SeedOnActivation(DateTime.UtcNow);
            MarkEverActivated();
        }
        return result;
    }

    /// <summary>
    /// Runs the signature/device/expiry gate, optionally raising "now" to
    /// the highest clock value seen on this machine so a PC clock wound back
    /// cannot keep a stored license from expiring.
    /// </summary>
    private LicenseCheckResult Validate(string key, bool useWatermark)
    {
        // Clamp to the watermark so the validator sees how far time has really reached.
        var now = DateTime.UtcNow;
        var watermark = useWatermark ? _store.PeekHighestSeenUtc() : null;
        // The clock only moves forward. A watermark behind the real clock is ignored, and a
        // missing one leaves the real clock in use.
        if (watermark.HasValue && watermark.Value > now)
            now = watermark.Value;

        return LicenseValidator.Validate(key, PublicKeyBase64, ProductName, nowUtc: now);
    }

    private void SaveLicenseKey(string licenseKey)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
        // LocalMachine scope, so any Windows user on this computer can decrypt the file, but a
        // copy taken to another computer cannot be decrypted there.
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(licenseKey),
            null,
            DataProtectionScope.LocalMachine);
        File.WriteAllBytes(LicenseFilePath, bytes);
    }

    private string? ReadStoredLicenseKey()
    {
        try
        {
            if (!File.Exists(LicenseFilePath))
                return null;

            var encrypted = File.ReadAllBytes(LicenseFilePath);
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return null;
        }
    }
}
