/*
 * Runs the demo period. TrialStore supplies the persisted TrialState, and TrialPolicy begins,
 * touches, merges and decides on it. Publish then pushes each decision to DemoMode and the
 * enforcement context. EvaluateAndBegin does the first load, and StartMonitoring repeats Refresh
 * on a timer thread. Check and Record enforce and count per-module caps only while the phase is
 * Running or Expired.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Domain.Branding;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Tracks the demo period and per-module usage caps, and publishes the resulting
/// phase to the demo mode flag and the license enforcement context.
/// </summary>
public sealed class TrialService : ObservableObject, IDemoLimiter, IDisposable
{
    private readonly TrialStore _store;
    private readonly LicenseEnforcementContext _context;
    private readonly LicenseGateService _gate;
    private readonly LicenseEnforcementStore _enforcementStore;
    private System.Threading.Timer? _timer;
    private readonly object _lock = new();
    private TrialState _state = TrialState.Fresh(DateTime.UtcNow);

    /// <summary>
    /// Starts as NotStarted, so IsDemo is false and Check and Record do nothing until the first
    /// Publish.
    /// </summary>
    public TrialDecision Current { get; private set; } = new(TrialPhase.NotStarted, 7, null);

    public TrialService(TrialStore store, LicenseEnforcementContext context, LicenseGateService gate, LicenseEnforcementStore enforcementStore)
    {
        _store = store;
        _context = context;
        _gate = gate;
        _enforcementStore = enforcementStore;
        DemoMode.Limiter = this;
    }

    public bool IsDemo => Current.Phase is TrialPhase.Running or TrialPhase.Expired;

    public bool ShowUsage => Current.Phase == TrialPhase.Running;

    public string UsageSummary
    {
        get
        {
            var usage = _state.Usage;
            // These four modules are always listed, even at zero; any other module appears only
            // once it has been used, as for example "Customers 0/cap", with the localized label
            // when one exists.
            string[] main = ["Products", "SalesInvoices", "Customers", "PurchaseInvoices"];
            var parts = DemoModules.All
                .Where(m => main.Contains(m.Item1) || usage.GetValueOrDefault(m.Item1) > 0)
                .Select(m => $"{LocalizationService.Current?[m.Item4] ?? m.Item3} {usage.GetValueOrDefault(m.Item1)}/{m.Item2}");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Check only tests the cap and never changes usage; Record does the counting.
    /// </summary>
    public void Check(string module, int amount = 1)
    {
        lock (_lock)
        {
            if (!IsDemo) return;
            var cap = DemoModules.CapOf(module);
            if (cap <= 0) return;
            // Rejects an amount that would pass the cap: with 9 used, cap 10 and amount 2, 11 > 10
            // throws. A cap of zero or less means unlimited.
            if (_state.Usage.GetValueOrDefault(module) + amount > cap)
                throw new DemoLimitException(module, cap);
        }
    }

    public void Record(string module, int amount = 1)
    {
        lock (_lock)
        {
            if (!IsDemo) return;
            _state = TrialPolicy.AddUsage(_state, module, amount);
            // Usage is written to the store on every recorded call.
            _store.Save(_state);
        }
        OnPropertyChanged(nameof(UsageSummary));
    }

    public bool CanStartTrial()
    {
        try
        {
            // No trial is offered once the PC was ever activated, or when a license file or stored
            // enforcement copy exists; a failed read also returns false.
            if (_store.Load(DateTime.UtcNow).EverActivated) return false;
            return !_gate.LicenseFileExists() && !_enforcementStore.HasAnyStoredCopy();
        }
        catch
        {
            return false;
        }
    }

    public TrialDecision EvaluateAndBegin()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var state = _store.Load(now);
            if (CanStartTrial()) state = TrialPolicy.Begin(state, now);
            state = TrialPolicy.Touch(state, now);
            _store.Save(state);
            _state = state;
            return Publish(TrialPolicy.Decide(state, now));
        }
    }

    public TrialDecision Refresh()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            // Merges the held state with the stored one, and writes back only when the result
            // differs from the held state.
            var state = TrialPolicy.Touch(TrialPolicy.Merge(_state, _store.Load(now)), now);
            if (state != _state) _store.Save(state);
            _state = state;
            return Publish(TrialPolicy.Decide(state, now));
        }
    }

    public void MarkActivated()
    {
        lock (_lock)
        {
            _gate.MarkEverActivated();
            _state = TrialPolicy.MarkActivated(_state);
            // Sets Current directly instead of through Publish, then clears demo mode and stops
            // the refresh timer.
            Current = new TrialDecision(TrialPhase.NotEligible, 0, null);
            DemoMode.Set(false);
            StopTimer();
        }
    }

    public void StartMonitoring()
    {
        StopTimer();
        // The first tick comes after one minute, then every minute on a thread-pool thread; the
        // previous timer is disposed first, so only one runs.
        _timer = new System.Threading.Timer(_ => Refresh(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    private TrialDecision Publish(TrialDecision decision)
    {
        Current = decision;
        // NotEligible (activated) and NotStarted both clear demo mode and leave the enforcement context
        // untouched.
        DemoMode.Set(decision.Phase is TrialPhase.Running or TrialPhase.Expired);
        OnPropertyChanged(nameof(IsDemo));
        OnPropertyChanged(nameof(ShowUsage));
        OnPropertyChanged(nameof(UsageSummary));

        // Only Running and Expired update the enforcement context: Running as a warning with the
        // days left, Expired as a lock.
        switch (decision.Phase)
        {
            case TrialPhase.Running:
                _context.Update(new EnforcementDecision(EnforcementState.Warning, RunningMessage(decision.DaysLeft), 0));
                break;
            case TrialPhase.Expired:
                _context.Update(new EnforcementDecision(EnforcementState.Locked, ExpiredMessage(), 0));
                break;
        }
        return decision;
    }

    public static string RunningMessage(int daysLeft) =>
        $"DEMO version - {daysLeft} day(s) left. Volume limits apply and everything printed is marked DEMO. To activate, send this PC's device code to QuadeLia (0500000000).";

    public static string ExpiredMessage() =>
        "Your demo has ended. Send this PC's device code to QuadeLia (0500000000) to activate, then paste the key you receive.";

    private void StopTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        StopTimer();
    }
}
