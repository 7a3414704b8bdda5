/*
 * Exercises the licensing rules with freshly generated key pairs and a fixed Now in place of the
 * real clock. It covers signing and validating a licence key against product, device and expiry,
 * and the trial clock. It also covers the enforcement state derived from offline time and server
 * state, and the signed check-in reply from the control plane. Every time-dependent call takes an
 * explicit time argument, so the outcomes do not drift with the date the tests run.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RetailPOS.Licensing;

namespace RetailPOS.Tests.Licensing;

public class LicensingTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a device code from four component strings through their hashes, so a test can change
    /// some components and see how many changes validation tolerates.
    /// </summary>
    private static string Device(string cpu, string board, string disk, string guid) =>
        new DeviceComponents(cpu, board, disk, guid).Hashes().ToCode();

    [Fact]
    public void SignedLicenceValidatesAndFailsOnSignatureProductDeviceAndExpiry()
    {
        var keys = LicenseKeyPairGenerator.GenerateNewKeyPair();
        var device = Device("cpu-1", "board-1", "disk-1", "guid-1");
        var payload = new LicensePayload("L-1", "Shop", LicenseProducts.RetailPos, device, Now.AddDays(-1), Now.AddDays(30));
        var key = LicenseSigner.CreateLicenseKey(payload, keys.PrivateKeyBase64);

        Assert.Equal(LicenseStatus.Valid, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.RetailPos, device, Now).Status);

        var otherKeys = LicenseKeyPairGenerator.GenerateNewKeyPair();
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseValidator.Validate(key, otherKeys.PublicKeyBase64, LicenseProducts.RetailPos, device, Now).Status);

        // The forged key re-encodes the payload with a later expiry but keeps the original
        // signature part, taken from the first dot onward, so the signature no longer matches the
        // payload bytes.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload with { ExpiresAtUtc = Now.AddYears(10) })))
                     + key[key.IndexOf('.')..];
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseValidator.Validate(forged, keys.PublicKeyBase64, LicenseProducts.RetailPos, device, Now).Status);

        Assert.Equal(LicenseStatus.WrongProduct, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.ArabianPos, device, Now).Status);

        // One changed component is tolerated; two are not.
        Assert.Equal(LicenseStatus.Valid, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.RetailPos, Device("cpu-1", "board-2", "disk-1", "guid-1"), Now).Status);
        // Here the cpu, board and disk all differ and only the GUID matches, which gives
        // WrongDevice.
        Assert.Equal(LicenseStatus.WrongDevice, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.RetailPos, Device("cpu-9", "board-9", "disk-9", "guid-1"), Now).Status);

        // Validating at exactly ExpiresAtUtc still passes and one second later gives Expired, so
        // the expiry instant itself counts as valid.
        Assert.Equal(LicenseStatus.Valid, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.RetailPos, device, payload.ExpiresAtUtc).Status);
        Assert.Equal(LicenseStatus.Expired, LicenseValidator.Validate(key, keys.PublicKeyBase64, LicenseProducts.RetailPos, device, payload.ExpiresAtUtc.AddSeconds(1)).Status);

        // A string without the signed key structure is reported as Malformed, not as a signature
        // failure.
        Assert.Equal(LicenseStatus.Malformed, LicenseValidator.Validate("not-a-key", keys.PublicKeyBase64, LicenseProducts.RetailPos, device, Now).Status);
    }

    [Fact]
    public void TrialRunsSevenDaysAndIgnoresClockRollback()
    {
        // Begin starts the trial from a fresh state, while a fresh state alone decides NotStarted.
        // A second Begin three days later returns the very same instance, so calling Begin again
        // cannot restart the seven days.
        var state = TrialPolicy.Begin(TrialState.Fresh(Now), Now);
        Assert.Equal(TrialPhase.NotStarted, TrialPolicy.Decide(TrialState.Fresh(Now), Now).Phase);
        Assert.Equal(new TrialDecision(TrialPhase.Running, 7, Now.AddDays(7)), TrialPolicy.Decide(state, Now));
        Assert.Same(state, TrialPolicy.Begin(state, Now.AddDays(3)));

        // Touch records the time as six and a half days in. Deciding afterwards at day one, an
        // earlier clock, still counts from the touched time: 7 − 6.5 leaves half a day, reported
        // as 1 day left.
        state = TrialPolicy.Touch(state, Now.AddDays(6.5));
        Assert.Equal(1, TrialPolicy.Decide(state, Now.AddDays(1)).DaysLeft);
        Assert.Equal(TrialPhase.Expired, TrialPolicy.Decide(state, Now.AddDays(7)).Phase);
        // Once MarkActivated is applied, the state is no longer eligible for a trial at any time.
        Assert.Equal(TrialPhase.NotEligible, TrialPolicy.Decide(TrialPolicy.MarkActivated(state), Now.AddDays(8)).Phase);
    }

    [Fact]
    public void EnforcementTightensWithOfflineDaysAndNeverLoosensTheServerState()
    {
        // Counting offline time from the third argument to Now: 29 days stays Active, 30 days
        // gives ReadOnly and 60 days gives Locked.
        Assert.Equal(EnforcementState.Active, EnforcementPolicy.Decide(EnforcementState.Active, null, Now.AddDays(-29), Now, false).State);
        Assert.Equal(EnforcementState.ReadOnly, EnforcementPolicy.Decide(EnforcementState.Active, null, Now.AddDays(-30), Now, false).State);
        Assert.Equal(EnforcementState.Locked, EnforcementPolicy.Decide(EnforcementState.Active, null, Now.AddDays(-60), Now, false).State);
        // A Locked server state stays Locked even with current contact, so offline time can only
        // tighten the state, never loosen what the server sent.
        Assert.Equal(EnforcementState.Locked, EnforcementPolicy.Decide(EnforcementState.Locked, "unpaid", Now, Now, false).State);
        // With the last argument true, ReadOnly results even with zero offline time.
        Assert.Equal(EnforcementState.ReadOnly, EnforcementPolicy.Decide(EnforcementState.Active, null, Now, Now, true).State);
        // An Expired licence status maps to ReadOnly through the licence-problem path.
        Assert.Equal(EnforcementState.ReadOnly, EnforcementPolicy.DecideLicenseProblem(LicenseStatus.Expired, Now.AddDays(-30), Now, "the vendor").State);
    }

    [Fact]
    public void ControlPlaneReplyIsCheckedForSignatureLicenceAndNonce()
    {
        var keys = LicenseKeyPairGenerator.GenerateControlPlaneKeyPair();
        var nonce = ControlPlaneValidator.CreateNonce();
        // Signs the reply the way the validator expects to read it: base64 of the JSON bytes, a
        // dot, then base64 of an ECDSA SHA-256 signature over those same bytes, made with the
        // PKCS#8 private key.
        string Sign(CheckInResponsePayload p)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(keys.PrivateKeyBase64), out _);
            return Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(ecdsa.SignData(bytes, HashAlgorithmName.SHA256));
        }
        // The reply states Active with a non-null last field, yet the verified payload comes back
        // as Warning, so Verify adjusts Enforcement rather than passing the server's value
        // straight through.
        var reply = new CheckInResponsePayload("L-1", nonce, Now, EnforcementState.Active, "", null, null, null, null, "mismatch");

        // The reply's id is "L-1" but "l-1" is accepted, so the licence id match ignores case;
        // "L-2" is refused and a different nonce is refused.
        var ok = ControlPlaneValidator.Verify(Sign(reply), keys.PublicKeyBase64, "l-1", nonce);
        Assert.Equal(ControlPlaneResponseStatus.Valid, ok.Status);
        Assert.Equal(EnforcementState.Warning, ok.Payload!.Enforcement);
        Assert.Equal(ControlPlaneResponseStatus.WrongLicense, ControlPlaneValidator.Verify(Sign(reply), keys.PublicKeyBase64, "L-2", nonce).Status);
        Assert.Equal(ControlPlaneResponseStatus.NonceMismatch, ControlPlaneValidator.Verify(Sign(reply), keys.PublicKeyBase64, "L-1", "other").Status);
        // A public key from the licence generator, not the control-plane one, fails the signature
        // check.
        Assert.Equal(ControlPlaneResponseStatus.InvalidSignature,
            ControlPlaneValidator.Verify(Sign(reply), LicenseKeyPairGenerator.GenerateNewKeyPair().PublicKeyBase64, "L-1", nonce).Status);
    }
}
