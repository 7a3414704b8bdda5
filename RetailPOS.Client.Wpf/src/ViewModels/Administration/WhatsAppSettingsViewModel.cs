/*
 * Loads the WhatsApp Cloud API settings from the API client into bindable properties when the view
 * model is built, and saves them back through a generated command after a permission check and
 * field checks. The constructor starts the load without awaiting it, so the fields fill in later.
 * The AccessTokenLoaded event is raised from the finally block, so listeners learn that loading
 * ended whether it failed or not. Load and save failures are reported through StatusMessage rather
 * than thrown.
 */
using System.Threading.Tasks;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// WhatsApp Cloud API configuration editor.
/// </summary>
public partial class WhatsAppSettingsViewModel : ObservableObject
{
    private readonly IWhatsAppApiClient _api;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private string phoneNumberId = string.Empty;
    [ObservableProperty] private string accessToken = string.Empty;
    [ObservableProperty] private string businessDisplayPhone = string.Empty;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Fires after <see cref="LoadAsync"/> finishes — successful OR not.
    /// </summary>
    public event System.EventHandler AccessTokenLoaded;

    public WhatsAppSettingsViewModel(IWhatsAppApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
        // The returned task is discarded. LoadAsync catches its own exceptions and reports them
        // through StatusMessage.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var s = await _api.GetSettingsAsync();
            if (s == null)
            {
                // No row yet — leave fields blank. Not an error.
                return;
            }
            IsEnabled = s.IsEnabled;
            PhoneNumberId = s.PhoneNumberId;
            AccessToken = s.AccessToken;
            // A null display phone becomes empty, so SaveAsync can later call Trim on it.
            BusinessDisplayPhone = s.BusinessDisplayPhone ?? string.Empty;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load the saved WhatsApp settings: " + ex.Message;
        }
        finally
        {
            AccessTokenLoaded?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// The toolkit generates a SaveCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Integration))
        {
            StatusMessage = "You don't have permission to change WhatsApp settings.";
            return;
        }
        // Blank values are only rejected when enabled, so a disabled configuration can be saved
        // incomplete.
        if (IsEnabled && (string.IsNullOrWhiteSpace(PhoneNumberId) || string.IsNullOrWhiteSpace(AccessToken)))
        {
            StatusMessage = "Enter the Phone Number Id and Access Token from Meta Business Manager before enabling.";
            return;
        }

        // IsBusy is cleared in finally, so the busy flag resets even when the save throws.
        IsBusy = true;
        try
        {
            await _api.SaveSettingsAsync(new WhatsAppSettingsDto(IsEnabled, PhoneNumberId.Trim(), AccessToken.Trim(), BusinessDisplayPhone.Trim()));
            StatusMessage = "Saved.";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not save WhatsApp settings: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
