/*
 * Edits the FBR submission settings held behind IFbrApiClient. The constructor starts a load that
 * it does not await, which copies the stored settings into the bound properties.
 * SecurityTokenLoaded fires after that load ends, whether it filled the fields, found nothing or
 * failed. SaveAsync checks the edit permission and the required fields, then sends trimmed values.
 * TestConnectionAsync asks the API to test without sending any of the on-screen values, and both
 * commands report through StatusMessage while toggling IsBusy around the call.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class FbrSettingsViewModel : ObservableObject
{
    private readonly IFbrApiClient _fbrApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private bool isEnabled;
    /// <summary>
    /// Starts true, so a screen with no stored settings shows the sandbox endpoint by default.
    /// </summary>
    [ObservableProperty] private bool isSandbox = true;
    [ObservableProperty] private string bPosId = string.Empty;
    [ObservableProperty] private string securityToken = string.Empty;
    [ObservableProperty] private string sellerNtnOrCnic = string.Empty;
    [ObservableProperty] private string sellerBusinessName = string.Empty;
    [ObservableProperty] private string sellerAddress = string.Empty;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;

    public FbrSettingsViewModel(IFbrApiClient fbrApi, PermissionContext permissions)
    {
        _fbrApi = fbrApi;
        _permissions = permissions;
        // Not awaited, so the constructor returns before the fields are filled; anything that
        // needs the loaded values should wait for SecurityTokenLoaded rather than read the
        // properties at once.
        _ = LoadAsync();
    }

    // Raised once the first, automatic settings load has finished (success or failure).
    public event System.EventHandler SecurityTokenLoaded;

    private async Task LoadAsync()
    {
        try
        {
            var settings = await _fbrApi.GetSettingsAsync();
            // A null result leaves every field at its default and goes straight to the finally, so
            // the event still fires.
            if (settings is null) return;
            IsEnabled = settings.IsEnabled;
            IsSandbox = settings.IsSandbox;
            BPosId = settings.BPosId;
            SecurityToken = settings.SecurityToken;
            SellerNtnOrCnic = settings.SellerNtnOrCnic;
            SellerBusinessName = settings.SellerBusinessName;
            SellerAddress = settings.SellerAddress;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load the saved FBR settings: " + ex.Message;
        }
        finally
        {
            SecurityTokenLoaded?.Invoke(this, System.EventArgs.Empty);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.SystemSettings))
        {
            StatusMessage = "You don't have permission to change FBR settings.";
            return;
        }

        // Credentials are required only when submission is being turned on; a disabled
        // configuration can be saved with a blank bPOSID and token.
        if (IsEnabled && (string.IsNullOrWhiteSpace(BPosId) || string.IsNullOrWhiteSpace(SecurityToken)))
        {
            StatusMessage = "Enter your bPOSID and Security Token (from FBR's registration portal) before enabling submission.";
            return;
        }

        IsBusy = true;
        try
        {
            // Every string is trimmed first, so spaces typed before or after a value are not
            // stored.
            await _fbrApi.SaveSettingsAsync(new RetailPOS.Application.DTOs.FbrSettingsDto(IsEnabled, IsSandbox,
                BPosId.Trim(), SecurityToken.Trim(), SellerNtnOrCnic.Trim(), SellerBusinessName.Trim(), SellerAddress.Trim()));
            StatusMessage = "Saved.";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not save FBR settings: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        IsBusy = true;
        try
        {
            var ok = await _fbrApi.TestConnectionAsync();
            // The endpoint named here comes from the on-screen IsSandbox, which can differ from
            // the saved value if the user changed it without saving.
            StatusMessage = ok
                ? "Connected successfully to FBR's " + (IsSandbox ? "sandbox" : "production") + " endpoint."
                : "Could not connect - check your bPOSID and Security Token are correct and saved.";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not reach FBR: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
