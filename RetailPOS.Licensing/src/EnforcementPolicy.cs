/*
 * Combines the last state reported by the control plane, the days since the last successful
 * check-in and a clock-tamper flag into what the station may do, plus a user message. Offline time
 * escalates to ReadOnly at 30 days and Locked at 60. Worse keeps the numerically larger state, so
 * the result never drops below the last known state. License problems get their own 30-day Warning
 * window before ReadOnly.
 */
namespace RetailPOS.Licensing;

public record EnforcementDecision(EnforcementState State, string? Message, int DaysSinceLastCheckIn)
{
    public bool AllowsNewTransactions => State is EnforcementState.Active or EnforcementState.Warning;
    public bool AllowsAnyUse => State != EnforcementState.Locked;
}

public static class EnforcementPolicy
{
    public const int OfflineGraceDays = 30;
    public const int OfflineHardLockDays = 60;
    public const int RecoveryRunwayDays = 7;

    public static EnforcementDecision Decide(
        EnforcementState lastKnownState,
        string? lastKnownMessage,
        DateTime? lastSuccessfulCheckInUtc,
        DateTime nowUtc,
        bool clockTamperDetected)
    {
        // With no recorded check-in the offline count is 0. A clock set earlier than the last
        // check-in also clamps to 0 instead of going negative.
        var last = lastSuccessfulCheckInUtc ?? nowUtc;
        var days = Math.Max(0, (int)(nowUtc - last).TotalDays);

        if (clockTamperDetected)
        {
            return new(
                Worse(lastKnownState, EnforcementState.ReadOnly),
                "System clock has been changed. Connect to the internet to re-verify this licence.",
                days);
        }

        var offlineState = days >= OfflineHardLockDays ? EnforcementState.Locked
                         : days >= OfflineGraceDays ? EnforcementState.ReadOnly
                         : EnforcementState.Active;

        var state = Worse(lastKnownState, offlineState);
        // The stored message is kept only when the last known state is at least as severe as the
        // offline stage. For example, after 45 days offline the stage is ReadOnly, so unless the
        // last state is numerically ReadOnly or higher, the offline message is shown.
        var message = lastKnownState >= offlineState
            ? lastKnownMessage
            : $"This station has not connected for {days} days. Connect to the internet to restore full access.";

        return new(state, state == EnforcementState.Active ? null : message, days);
    }

    public static EnforcementDecision DecideLicenseProblem(
        LicenseStatus problem, DateTime problemSinceUtc, DateTime nowUtc, string vendor)
    {
        var days = Math.Max(0, (int)(nowUtc - problemSinceUtc).TotalDays);

        var stage = days >= OfflineGraceDays ? EnforcementState.ReadOnly : EnforcementState.Warning;
        // For example, a problem 12 days old gives Warning with 18 days left. From day 30 onward
        // the state is ReadOnly and daysLeft stays at 0.
        var daysLeft = Math.Max(0, OfflineGraceDays - days);
        var reason = problem == LicenseStatus.Expired
            ? "This licence key has expired."
            : "This licence no longer matches this computer's hardware.";
        var windowText = stage == EnforcementState.ReadOnly
            ? "New sales are now disabled; reports and exports still work. "
            : $"Everything keeps working for {daysLeft} more day(s). ";
        return new(
            stage, $"{reason} {windowText}Please contact {vendor} support to have your licence re-issued.", days);
    }

    public static DateTime RecoveredLastCheckInUtc(DateTime? licenseIssuedUtc, DateTime nowUtc)
    {
        // The ceiling is now minus 23 days, leaving 7 days before the 30-day ReadOnly stage. For
        // example, with now at day 100 the ceiling is day 77, and a later issue date wins over it.
        var ceiling = nowUtc.AddDays(-OfflineGraceDays + RecoveryRunwayDays);
        var issued = licenseIssuedUtc ?? nowUtc;
        return issued > ceiling ? issued : ceiling;
    }

    private static EnforcementState Worse(EnforcementState a, EnforcementState b) => a >= b ? a : b;
}
