/*
 * Shows the demo welcome window at most once per database, and only while a demo trial is running.
 * The shown flag lives in system settings and is written before the window opens, so a failure
 * after that point still counts as shown. Any exception is swallowed.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Domain.Branding;
using RetailPOS.Licensing;
using System.Windows;

namespace RetailPOS.Client.Wpf.Services;

public static class DemoWelcome
{
    private const string ShownSetting = "Demo.WelcomeShown";

    public static async Task ShowOnceAsync(IServiceProvider services)
    {
        try
        {
            if (!DemoMode.IsActive) return;
            var trial = services.GetService<TrialService>();
            // Returns without showing anything when TrialService isn't registered or the trial is
            // in any phase other than Running.
            if (trial is null || trial.Current.Phase != TrialPhase.Running) return;

            using (var scope = services.CreateScope())
            {
                var settings = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
                if (await settings.GetValueAsync(ShownSetting) == "true") return;
                // Set first: one promo session shouldn't greet a second terminal on the same database.
                await settings.SetValueAsync(ShownSetting, "true");
            }

            // The dialog gets the trial's remaining days, blocks until it is closed, and is owned
            // by the main window when one exists.
            new DemoWelcomeWindow(trial.Current.DaysLeft) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
        }
        catch { /* a welcome banner must never break startup */ }
    }
}
