using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Client.Wpf.Views.Auth;

/// <summary>
/// Tells the user how many demo days are left and what the limits of the free copy are.
///
/// The limits are read from <see cref="DemoModules"/> and the module list from
/// <see cref="BusinessTypeRules.Offered"/>, so modules for business types that aren't
/// offered are left out.
/// </summary>
public partial class DemoWelcomeWindow : Window
{
    public DemoWelcomeWindow(int daysLeft)
    {
        InitializeComponent();

        var loc = LocalizationService.Current;
        // Falls back to the built-in English text when there is no localization service or the key
        // is missing; {0} gets the days left.
        IntroText.Text = string.Format(
            loc?["UI.DemoWelcome.Intro"] ?? "You have {0} days to try everything.", daysLeft);

        var offered = BusinessTypeRules.Offered(isArabian: AppBrand.IsArabian, edition: BusinessEdition.Locked);
        // Fuel and prescription limits are dropped unless petrol pump or pharmacy is among the
        // offered business types; every other module is always listed.
        var limited = DemoModules.All.Where(m =>
            (m.Module != "FuelReadings" || offered.Contains(BusinessType.PetrolPump)) &&
            (m.Module != "Prescriptions" || offered.Contains(BusinessType.Pharmacy)));

        LimitsText.Text = string.Join("   ·   ", limited.Select(m => $"{loc?[m.WordKey] ?? m.Noun} {m.Cap}"));
    }

    private void OnStartClicked(object sender, RoutedEventArgs e) => Close();
}
