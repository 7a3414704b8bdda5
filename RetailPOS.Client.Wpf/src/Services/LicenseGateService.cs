using RetailPOS.Licensing;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Gate over the stored licence. It remembers the last checked payload and whether it matched this
/// device, so that check-ins can report a device code.
/// </summary>
public class LicenseGateService
{
    /// <summary>
    /// Machine-wide (CommonApplicationData) and protected with LocalMachine DPAPI scope, so any
    /// account on this machine can read it but a copy taken to another machine cannot be
    /// unprotected.
    /// </summary>
    private static readonly string LicenseFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS", "license.dat");

    /// <summary>
    /// Used by both the stored-key check and activation; changing it affects both paths at once.
    /// </summary>
    private const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwuy5tIj6jDOMg5NgzqOAamevVSLt+dfOkOBpPchKndR3QUFSJ/JjdAGE5H0vGaNDVhkcBMEphRKnW3WKoRciRQ==";

    private const string ProductName = "ArabianPOS.Desktop";

    // The rollback-protection high-water mark lives in its own store,
    // never in license.dat.
    private readonly LicenseEnforcementStore _store;

    // The trial state ("this install has activated before"). Optional so the
    // gate is constructible without it; when absent, MarkEverActivated is a no-op.
    private readonly TrialStore? _trialStore;

    private LicensePayload? _lastPayload;
    private bool _lastDeviceMatched;

    public LicenseGateService(LicenseEnforcementStore store, TrialStore? trialStore = null)
    {
        _store = store;
        _trialStore = trialStore;
    }

    /// <summary>
    /// True when this machine holds (or once held) a licence — a valid one, or one
    /// whose payload could still be read (for example expired or bound to other hardware). A machine
    /// with no licence file at all (or an unreadable one) returns false.
    /// </summary>
    public static bool HoldsLicence()
    {
        // Any failure, including one while constructing the stores, reads as "no licence".
        try
        {
            var gate = new LicenseGateService(new LicenseEnforcementStore(), new TrialStore());
            var result = gate.CheckCurrentLicense();
            // A non-null payload counts licences that fail validation but still parsed, such as
            // expired or wrong-device ones.
            return result.IsValid || result.Payload != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when a licence file exists on disk (regardless of its state).
    /// </summary>
    public bool LicenseFileExists() => File.Exists(LicenseFilePath);

    /// <summary>
    /// Marks the trial state as activated when it is not already. No-op when no
    /// trial store was supplied or the install is already marked.
    /// </summary>
    public void MarkEverActivated()
    {
        if (_trialStore == null)
        {
            return;
        }

        try
        {
            var trial = _trialStore.Load(DateTime.UtcNow);
            if (!trial.EverActivated)
            {
                _trialStore.Save(TrialPolicy.MarkActivated(trial));
            }
        }
        catch
        {
            // Best-effort; the next check retries.
        }
    }

    public string GetDeviceFingerprint()
    {
        return HardwareFingerprint.GetCurrentDeviceFingerprint();
    }

    /// <summary>
    /// The device code that identifies this machine for check-ins: when the last
    /// checked licence matched this device, its own device fingerprint is returned;
    /// otherwise the live fingerprint is re-derived in the licence's own scheme.
    /// Without a checked licence the live fingerprint is returned.
    /// </summary>
    public string GetCheckInFingerprint()
    {
        if (_lastPayload == null)
        {
            return GetDeviceFingerprint();
        }

        return _lastDeviceMatched
            ? _lastPayload.DeviceFingerprint
            : HardwareFingerprint.CurrentCodeFor(_lastPayload.DeviceFingerprint);
    }

    /// <summary>Checks the stored licence against current time + machine + HWM.</summary>
    public LicenseCheckResult CheckCurrentLicense()
    {
        var key = ReadStoredLicenseKey();
        if (key == null)
        {
            // A missing or unreadable file reports Malformed with no payload, the same as a
            // key that fails to parse.
            return new LicenseCheckResult(LicenseStatus.Malformed, null);
        }

        var result = Validate(key, useWatermark: true);
        _lastPayload = result.Payload;
        // Only Valid counts as a device match; any other status makes
        // GetCheckInFingerprint re-derive the live code.
        _lastDeviceMatched = result.Status == LicenseStatus.Valid;
        return result;
    }

    /// <summary>
    /// Validates a newly-entered key and, only if valid, persists it AND seeds the
    /// rollback high-water mark to <c>UtcNow</c>.
    /// </summary>
    public LicenseCheckResult ActivateWithKey(string licenseKey)
    {
        // Activation: validate against time-now only (no watermark yet); the
        // watermark is initialised here, not before it exists.
        var result = Validate(licenseKey, useWatermark: false);
        if (result.IsValid)
        {
            SaveLicenseKey(licenseKey);
            _lastPayload = result.Payload;
            _lastDeviceMatched = true;
            // Seed AFTER the write succeeds, so a failed write can never seed a
            // watermark for a key that was not actually persisted.
            _store.SeedOnActivation(DateTime.UtcNow);
            // Runs last and swallows its own failures, so a trial-store problem never undoes an
            // activation already written.
            MarkEverActivated();
        }
        return result;
    }

    /// <summary>
    /// Validates a licence key, evaluating expiry against the later of <c>UtcNow</c>
    /// and the rollback high-water mark (when <paramref name="useWatermark"/> is set),
    /// so a clock rolled back cannot revive an expired licence.
    /// </summary>
    private LicenseCheckResult Validate(string key, bool useWatermark)
    {
        var evalNowUtc = DateTime.UtcNow;

        // No watermark yet (not seeded) means the live clock is used alone. Example: clock reads 1
        // March, watermark 10 March, so expiry is judged as of 10 March.
        var watermark = useWatermark ? _store.PeekHighestSeenUtc() : null;
        if (watermark is { } hwm && hwm > evalNowUtc)
        {
            evalNowUtc = hwm;
        }

        return LicenseValidator.Validate(
            key,
            PublicKeyBase64,
            expectedProduct: ProductName,
            currentDeviceFingerprint: null,
            nowUtc: evalNowUtc);
    }

    private void SaveLicenseKey(string licenseKey)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
        // Optional entropy is null, so only the scope protects the key.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(licenseKey), null, DataProtectionScope.LocalMachine);
        // Overwrites any previously stored key.
        File.WriteAllBytes(LicenseFilePath, data);
    }

    private string? ReadStoredLicenseKey()
    {
        try
        {
            if (!File.Exists(LicenseFilePath))
            {
                return null;
            }
            var data = File.ReadAllBytes(LicenseFilePath);
            var unprotected = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(unprotected);
        }
        catch
        {
            // A tampered, truncated, or corrupt licence file must read as
            // "no licence", never crash the app at startup.
            return null;
        }
    }

}
