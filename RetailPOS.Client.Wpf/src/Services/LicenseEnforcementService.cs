using System.Reflection;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Watches the self-serve subscription through the SaaS control plane.
/// </summary>
public class LicenseEnforcementService
{
    /// <summary>
    /// Background check-ins run this long after the previous one finishes, not on a fixed clock.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(4);

    private readonly LicenseGateService _licenseGate;
    private readonly LicenseEnforcementStore _store;
    private readonly ControlPlaneClient _controlPlane;
    private readonly LicenseEnforcementContext _context;

    // The Cloudflare part of the decision and the external-revocation part are computed
    // separately and merged in Republish, each into its own field. Keeping them apart is
    // what lets a later check-in from the control plane overwrite the Cloudflare side
    // without also wiping the revocation — which arrives via a different channel entirely.
    private EnforcementDecision _cloudflareDecision = new(EnforcementState.Active, null, 0);
    private EnforcementDecision _externalDecision = new(EnforcementState.Active, null, 0);

    public LicenseEnforcementService(
        LicenseGateService licenseGate,
        LicenseEnforcementStore store,
        ControlPlaneClient controlPlane,
        LicenseEnforcementContext context)
    {
        _licenseGate = licenseGate;
        _store = store;
        _controlPlane = controlPlane;
        _context = context;
    }

    private string? _licenseId;
    private DateTime? _licenseIssuedUtc;
    private LicenseStatus? _licenseProblem;

    /// <summary>Fired after every check-in that gets a signed response back from the control plane.</summary>
    public event Action<CheckInResponsePayload>? ResponseReceived;

    /// <summary>
    /// Placeholder until EvaluateFromStoredState loads the stored state; CheckInAsync does nothing
    /// before that because _licenseId is still null.
    /// </summary>
    private LicenseEnforcementState _state = LicenseEnforcementState.Fresh(DateTime.UtcNow);

    public static string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The source revision the build stamped after "+" in its informational version, or "local".</summary>
    public static string BuildCommit
    {
        get
        {
            var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var plus = info?.IndexOf('+') ?? -1;
            return plus >= 0 && plus < info!.Length - 1 ? info[(plus + 1)..] : "local";
        }
    }

    public EnforcementDecision EvaluateFromStoredState(
        string licenseId,
        DateTime? licenseIssuedUtc = null,
        LicenseStatus? licenseProblem = null,
        DateTime? licenseExpiresUtc = null)
    {
        _licenseId = licenseId;
        _licenseIssuedUtc = licenseIssuedUtc;
        _licenseProblem = licenseProblem;

        var now = DateTime.UtcNow;
        // clockTampered comes from the store comparing now against the saved watermark.
        var (state, clockTampered, _) = _store.Load(now, licenseIssuedUtc);

        // A paid-up subscription with a recent successful check-in overrides a locally
        // detected expiry — otherwise a customer who pays stays locked out until they
        // enter a new key.
        if (_licenseProblem == LicenseStatus.Expired && IsPaidUpAndRecent(state, now))
            _licenseProblem = null;

        // Without a control plane only the local license problem can restrict the till; the
        // check-in side is taken as Active.
        if (!_controlPlane.IsConfigured)
        {
            state = ApplyProblem(state, now);
            _state = state;
            _store.TouchWatermark(state, now);
            var siteMerged = Combine(new EnforcementDecision(EnforcementState.Active, null, 0), state, now);
            _cloudflareDecision = siteMerged;
            Republish();
            return siteMerged;
        }

        // First evaluation with no check-in history yet: anchor the grace period to now.
        // `EnforcementAnchorUtc` is distinct from `HighestSeenUtc`, the tamper-detection
        // watermark, and the two must not be mixed up.
        if (state.EnforcementAnchorUtc is null)
        {
            state = state with { EnforcementAnchorUtc = now };
            _store.Save(state);
        }

        state = ApplyProblem(state, now);
        _state = state;

        // Advance the high watermark on every evaluation.
        _store.TouchWatermark(state, now);
        var decision = Compute(state, clockTampered, now);
        _cloudflareDecision = decision;
        Republish();
        return decision;
    }

    private static bool IsPaidUpAndRecent(LicenseEnforcementState s, DateTime now) =>
        s.LastKnownState == EnforcementState.Active
        && s.PaidUntilUtc is { } paid && paid > now
        && s.LastSuccessfulCheckInUtc is { } last
        && (now - last).TotalDays < 30;

    private LicenseEnforcementState ApplyProblem(LicenseEnforcementState state, DateTime now)
    {
        if (_licenseProblem is not null)
        {
            // The problem start time is set once and kept, so repeated evaluations do not keep
            // restarting its grace period.
            if (state.LicenseProblemSinceUtc is null)
            {
                state = state with { LicenseProblemSinceUtc = now };
                _store.Save(state);
            }
        }
        else if (state.LicenseProblemSinceUtc is not null)
        {
            // Clearing the problem clears its start time, so a problem that comes back later
            // starts a fresh grace period.
            state = state with { LicenseProblemSinceUtc = null };
            _store.Save(state);
        }

        return state;
    }

    private EnforcementDecision Compute(LicenseEnforcementState state, bool clockTampered, DateTime now)
    {
        var decision = EnforcementPolicy.Decide(
            state.LastKnownState,
            state.LastKnownMessage,
            state.LastSuccessfulCheckInUtc ?? state.EnforcementAnchorUtc,
            now,
            clockTampered);

        return Combine(decision, state, now);
    }

    private EnforcementDecision Combine(EnforcementDecision decision, LicenseEnforcementState state, DateTime now)
    {
        if (_licenseProblem is null || state.LicenseProblemSinceUtc is null)
            return decision;

        var licenseDecision = EnforcementPolicy.DecideLicenseProblem(
            _licenseProblem.Value, state.LicenseProblemSinceUtc.Value, now, "QuadeLia");

        // The stricter state wins; this relies on EnforcementState values being ordered by
        // severity.
        return licenseDecision.State > decision.State ? licenseDecision : decision;
    }

    public async Task<EnforcementDecision> CheckInAsync(CancellationToken ct = default)
    {
        // No license has been evaluated yet, so the last published decision is returned unchanged.
        if (string.IsNullOrEmpty(_licenseId)) return _context.Current;

        if (!_controlPlane.IsConfigured)
        {
            var now0 = DateTime.UtcNow;
            var (state0, _, _) = _store.Load(now0, _licenseIssuedUtc);
            _state = ApplyProblem(state0, now0);
            var siteOnly = Combine(
                new EnforcementDecision(EnforcementState.Active, null, 0), _state, now0);
            _cloudflareDecision = siteOnly;
            return Republish();
        }

        var response = await _controlPlane.CheckInAsync(
            _licenseId!, _licenseGate.GetCheckInFingerprint(), CurrentVersion, ct);

        var now = DateTime.UtcNow;

        // A null response leaves the stored state alone, so offline time keeps counting against
        // the last good check-in.
        if (response is not null)
        {
            _state = _state with
            {
                LastSuccessfulCheckInUtc = now,
                LastKnownState = response.Enforcement,
                LastKnownMessage = response.Message,
                PaidUntilUtc = response.PaidUntilUtc,
                // The signed clock never pushes the watermark past local now.
                HighestSeenUtc = response.SignedAtUtc < now ? response.SignedAtUtc : now,
            };
            _store.Save(_state);
            ResponseReceived?.Invoke(response);
        }

        // Reloaded after saving so the tamper check sees the watermark just written.
        var (state, clockTampered, _) = _store.Load(now, _licenseIssuedUtc);

        if (_licenseProblem == LicenseStatus.Expired && IsPaidUpAndRecent(state, now))
            _licenseProblem = null;

        state = ApplyProblem(state, now);
        _state = state;
        var decision = Compute(state, clockTampered, now);
        _cloudflareDecision = decision;
        return Republish();
    }

    public void StartBackgroundChecks(Action<EnforcementDecision>? onDecision = null)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    var decision = await CheckInAsync();
                    if (onDecision is not null)
                    {
                        // Invoke blocks this loop until the UI thread has run the callback.
                        System.Windows.Application.Current?.Dispatcher.Invoke(() => onDecision(decision));
                    }
                }
                catch
                {
                }

                await Task.Delay(RecheckInterval);
            }
        });
    }

    private void Publish(EnforcementDecision decision)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running application, or when already on the UI thread, the update is applied
        // directly.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            _context.Update(decision);
            return;
        }

        dispatcher.Invoke(() => _context.Update(decision));
    }

    /// <summary>
    /// Forces enforcement to a (possibly) restricted state from an external trigger — the
    /// cloud-link revocation path — independent of the Cloudflare check-in logic above.
    /// </summary>
    public EnforcementDecision ApplyExternalDecision(EnforcementDecision decision)
    {
        _externalDecision = decision;
        return Republish();
    }

    private EnforcementDecision Republish()
    {
        // The cloud-link revocation and the check-in result are combined, and the more restrictive
        // of the two is published.
        var effective = Worse(_cloudflareDecision, _externalDecision);
        Publish(effective);
        return effective;
    }

    /// <summary>
    /// On equal severity the check-in decision is kept, along with its message.
    /// </summary>
    private static EnforcementDecision Worse(EnforcementDecision a, EnforcementDecision b) =>
        a.State >= b.State ? a : b;
}
