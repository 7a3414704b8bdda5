/*
 * Decides whether the first-run tour appears, using one server setting,
 * "Onboarding.TourCompleted", as its only state. ShouldShowTourAsync shows the tour while that
 * value is blank. MarkTourCompleteAsync writes "true" to hide it, and ResetTourAsync clears it so
 * the next check shows the tour again.
 */
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

public record TourStep(string Target, string Title, string Description);

public class OnboardingTourService : IOnboardingTourService
{
    public IReadOnlyList<TourStep> Steps { get; } = new List<TourStep>
    {
        new("SidebarContainer", "Welcome to QuadeLia", "This is your navigation sidebar. Every part of the app — Sales, Products, Reports, and everything else — is one click away from here."),
        new("HamburgerButton", "Collapse anytime", "Tap this whenever you want more room to work. It shrinks the sidebar down to icons only — tap again to bring the labels back."),
        new("NavItemsScroll", "Sections and screens", "Click any section to jump straight to it. Sections with a small arrow open up to reveal more screens inside — click the section again to close it."),
        new("UserInfoPanel", "That's you", "Your name and role are always shown here, so you always know who's signed in on this terminal."),
        new("PageContent", "This is where the work happens", "Right now you're looking at your Dashboard — a daily summary of sales, trends, and anything that needs attention. You're all set — you can bring this tour back anytime from Settings → Appearance, it'll show again the next time the app starts.")
    };

    private readonly ISystemSettingsApiClient _settingsApi;

    public OnboardingTourService(ScopedSettingsClient settingsApi) => _settingsApi = settingsApi;

    public async Task<bool> ShouldShowTourAsync()
    {
        // A failed settings read returns false, so a lookup error hides the tour rather than
        // showing it.
        try
        {
            var value = await _settingsApi.GetValueAsync("Onboarding.TourCompleted");
            // Any non-blank value counts as completed, not just "true", so only a missing or blank
            // value shows the tour.
            return string.IsNullOrWhiteSpace(value);
        }
        catch { return false; }
    }

    public async Task MarkTourCompleteAsync() =>
        await _settingsApi.SetValueAsync("Onboarding.TourCompleted", "true");

    /// <summary>
    /// An empty string is enough to reset, because ShouldShowTourAsync treats a blank value the
    /// same as a missing one.
    /// </summary>
    public async Task ResetTourAsync() =>
        await _settingsApi.SetValueAsync("Onboarding.TourCompleted", "");
}
