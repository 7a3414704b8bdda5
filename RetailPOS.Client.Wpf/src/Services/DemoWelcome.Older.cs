using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Branding;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// First-run welcome for the evaluation build: pops the explainer once, then never again.
/// Any failure is swallowed, so its failure mode is "didn't show once" and never "blocked boot".
/// </summary>
public static class DemoWelcome
{
    /// <summary>
    /// Stored in system settings, so "shown" is shared by every user of the same database, not kept
    /// per Windows user.
    /// </summary>
    private const string ShownSetting = "Demo.WelcomeShown"; // value "true" once seen

    public static async Task ShowOnceAsync(IServiceProvider services)
    {
        try
        {
            if (!DemoMode.IsActive) return;
            var trial = services.GetService<TrialService>();
            // Also returns when TrialService is not registered, because a null trial never equals
            // Active.
            if (trial?.Current.Phase != TrialPhase.Active) return; // licensed/grace/expired: quiet

            using (var scope = services.CreateScope())
            {
                var settings = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
                if (await settings.GetValueAsync(ShownSetting) == "true") return;
                // Marked shown before the window opens, so a crash or close during display still
                // counts as seen and it never reappears.
                await settings.SetValueAsync(ShownSetting, "true");
            }

            // ShowDialog blocks the caller until the user closes the welcome.
            new Views.Auth.DemoWelcomeWindow(trial.Current.DaysLeft)
                { Owner = System.Windows.Application.Current?.MainWindow }
                .ShowDialog();
        }
        catch
        {
            // Cosmetic welcome: never let it surface as a boot failure.
        }
    }
}
