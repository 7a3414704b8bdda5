using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>One selectable business type and what it stands for - the view binds straight to this for its list.</summary>
public class BusinessTypeOption
{
    public BusinessType Type { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string UnlocksSummary { get; init; } = string.Empty;
}

/// <summary>
/// Admin-only screen for changing `Business.Type` afterwards. Which type you're set to only
/// changes which menus and screens are shown; existing data is kept but hidden, never deleted.
/// <see cref="BusinessModeContext.CurrentType"/> is updated immediately on a successful save,
/// so the sidebar reflects it without restarting.
/// </summary>
public partial class BusinessTypeSettingsViewModel : ObservableObject
{
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly BusinessModeContext _businessMode;
    private readonly PermissionContext _permissions;
    private readonly IFuelStationApiClient _fuelApi;

    /// <summary>
    /// Every business type, in a stable display order. The constructor filters it down to the
    /// types this edition offers.
    /// </summary>
    private static readonly List<BusinessTypeOption> AllOptions =
    [
        new() { Type = BusinessType.Retail,           DisplayName = "Retail Store",               Description = "A general store, supermarket, or shop selling products off the shelf.", UnlocksSummary = "Standard POS checkout, inventory, purchasing, and customer accounts. The default for most businesses." },
        new() { Type = BusinessType.Restaurant,       DisplayName = "Restaurant / Café",          Description = "Table service, takeaway, or delivery with a kitchen preparing orders.", UnlocksSummary = "Table floor plan, kitchen order tickets, and menu-based ordering instead of a one-shot checkout." },
        new() { Type = BusinessType.PetrolPump,       DisplayName = "Petrol Pump / Fuel Station", Description = "Fuel dispensing with tanks, nozzles, and shift-based attendants.", UnlocksSummary = "Fuel & Forecourt: tank dips, nozzle readings, shift reconciliation, and fleet/credit vehicle billing." },
        new() { Type = BusinessType.Pharmacy,         DisplayName = "Pharmacy",                   Description = "Dispensing medicine, including prescription and controlled substances.", UnlocksSummary = "Prescriptions, controlled-substance dispensing register, and batch/expiry-aware stock (FEFO)." },
        new() { Type = BusinessType.Distribution,     DisplayName = "Distribution / Wholesale",   Description = "A field sales force of order bookers visiting outlets on assigned routes.", UnlocksSummary = "Routes, order booker assignment, field order booking with office approval, and route/outlet sales reporting." },
        new() { Type = BusinessType.FuelDistribution, DisplayName = "Petroleum & Fuel Distribution", Description = "Buying fuel at depots, carrying it in your own tankers and delivering it to petrol stations.", UnlocksSummary = "Tankers and compartments, depot loadings, trips, fuel deliveries with litre control, shortage reconciliation, and a fuel dashboard." },
    ];

    public List<BusinessTypeOption> Options { get; }

    [ObservablePropertyAttribute]
    private BusinessTypeOption? selectedOption;

    [ObservablePropertyAttribute]
    private string? statusMessage;

    [ObservablePropertyAttribute]
    private bool isBusy;

    [ObservablePropertyAttribute]
    private bool isError;

    public BusinessTypeSettingsViewModel(
        ISystemSettingsApiClient settingsApi,
        BusinessModeContext businessMode,
        PermissionContext permissions,
        IFuelStationApiClient fuelApi)
    {
        _settingsApi = settingsApi;
        _businessMode = businessMode;
        _permissions = permissions;
        _fuelApi = fuelApi;

        // The type the app is currently running as is passed along so it can always be
        // offered - otherwise this list could be left without the type in use.
        var offered = BusinessTypeRules.Offered(
            AppBrand.IsArabian,
            BusinessEdition.Locked,
            _businessMode.CurrentType);
        // The result keeps AllOptions' order, whatever order Offered returns.
        Options = AllOptions.Where(o => offered.Contains(o.Type)).ToList();

        // The load is fire-and-forget. Until it finishes, SelectedOption is null and SaveAsync
        // returns without doing anything.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            string? saved = await _settingsApi.GetValueAsync("Business.Type");
            var parsed = BusinessTypeRules.Effective(BusinessEdition.Locked, saved);
            // If the saved type is not among the offered options, the first offered option is
            // selected instead.
            SelectedOption = Options.FirstOrDefault(o => o.Type == parsed) ?? Options[0];
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the current business type: " + ex.Message;
            IsError = true;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedOption is null) return;

        // Checked up-front so the user gets a clear message instead of a failed save after
        // the confirmation dialog.
        if (!_permissions.IsVendorSuperAdmin)
        {
            StatusMessage = "You don't have permission to change the business type.";
            IsError = true;
            return;
        }

        // Re-saving the type already in use skips the fuel check and the confirmation, but it is
        // still written.
        if (SelectedOption.Type != _businessMode.CurrentType)
        {
            // Switching away from Petrol Pump is blocked while a fuel shift is still unsettled.
            // Checking before the confirmation dialog means the message can say what to do
            // first, instead of asking for confirmation and only then refusing.
            if (_businessMode.CurrentType == BusinessType.PetrolPump
                && SelectedOption.Type != BusinessType.PetrolPump)
            {
                bool hasUnsettled;
                try
                {
                    // If the check itself fails, the switch is refused. An unknown shift state is
                    // treated as not safe to leave.
                    hasUnsettled = await _fuelApi.HasUnsettledFuelActivityAsync();
                }
                catch (Exception ex)
                {
                    StatusMessage = "Could not verify open fuel shifts before switching: " + ex.Message + " Try again.";
                    IsError = true;
                    return;
                }

                if (hasUnsettled)
                {
                    StatusMessage = "Can't switch away from Petrol Pump right now - a fuel shift has unsettled nozzle readings or credit slips. Settle the shift on the Fuel Shift Workflow screen first.";
                    IsError = true;
                    return;
                }
            }

            var confirm = AppDialog.Show(
                "Switch to " + SelectedOption.DisplayName + "? This changes which menus and screens are shown everywhere in the app - existing data for the current business type is kept but hidden, not deleted.",
                "Switch Business Type",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Closing the dialog or answering No both cancel without saving.
            if (confirm != MessageBoxResult.Yes) return;
        }

        IsBusy = true;
        try
        {
            // The enum name is stored as text, which BusinessTypeRules.Effective reads back in
            // LoadAsync.
            await _settingsApi.SetValueAsync("Business.Type", SelectedOption.Type.ToString());
            // This is updated only after the server accepts the value, so a failed save leaves the
            // sidebar on the old type.
            _businessMode.CurrentType = SelectedOption.Type;
            StatusMessage = "Now set up as " + SelectedOption.DisplayName + ". The sidebar has already updated — no restart needed.";
            IsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the business type: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
