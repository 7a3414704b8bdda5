/*
 * Edits the SMS gateway connection and the receipt SMS template, with a live preview of the
 * message. The constructor starts a load without awaiting it: gateway fields come from the SMS API
 * and the template from the system setting "Sms.ReceiptTemplate", and PasswordLoaded fires at the
 * end whether or not loading failed. Save and test both first check edit rights on the Sms module.
 * Save writes the gateway settings and then the template in two separate calls, while test saves
 * the gateway fields before calling the test endpoint. IsBusy and StatusMessage report progress
 * and errors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class SmsSettingsViewModel : ObservableObject
{
    private readonly ISmsApiClient _api;
    private readonly RetailPOS.Client.Core.ApiClient.ISystemSettingsApiClient _settingsApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private string gatewayIpAddress = string.Empty;

    [ObservableProperty]
    private int gatewayPort = 8080;

    [ObservableProperty]
    private string username = string.Empty;

    /// <summary>
    /// The password for the gateway's login.
    /// </summary>
    [ObservableProperty]
    private string password = string.Empty;

    /// <summary>
    /// Company profile label shown with SMS sender/customer identity.
    /// </summary>
    [ObservableProperty]
    private string senderLabel = string.Empty;

    /// <summary>
    /// Admin-defined receipt SMS body. Tokens
    /// ({BusinessName} {InvoiceNo} {Date} {Amount} {Customer})
    /// are replaced when a sale completes.
    /// </summary>
    [ObservableProperty]
    private string receiptTemplate =
        "{BusinessName}\nInvoice: {InvoiceNo}\nDate: {Date}\nAmount: {Amount}\nThank you for your purchase!";

    /// <summary>
    /// Rebuilt on every read. A blank template falls back to the default text, then the tokens are
    /// filled with fixed sample values. SenderLabel is the only live field, so only it and
    /// ReceiptTemplate need to raise change notifications for this property.
    /// </summary>
    public string PreviewText
    {
        get
        {
            var template = string.IsNullOrWhiteSpace(ReceiptTemplate)
                ? "{BusinessName}\nInvoice: {InvoiceNo}\nDate: {Date}\nAmount: {Amount}\nThank you for your purchase!"
                : ReceiptTemplate;
            return ReceiptMessageTemplate.Apply(template, new ReceiptMessageValues(
                "Your Store Name",
                SenderLabel,
                "INV-2026-00123",
                DateTime.Today.ToString("dd MMM yyyy"),
                $"{CurrencyDisplay.Symbol} {2450m:N2}",
                "Ali Traders"));
        }
    }

    /// <summary>
    /// PreviewText is computed rather than stored, so without these two handlers the bound preview
    /// would not refresh as the user edits.
    /// </summary>
    partial void OnSenderLabelChanged(string value) => OnPropertyChanged(nameof(PreviewText));

    partial void OnReceiptTemplateChanged(string value) => OnPropertyChanged(nameof(PreviewText));

    [RelayCommand]
    private void ResetTemplateToDefault()
    {
        ReceiptTemplate = "{BusinessName}\nInvoice: {InvoiceNo}\nDate: {Date}\nAmount: {Amount}\nThank you for your purchase!";
    }

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    public SmsSettingsViewModel(
        ISmsApiClient api,
        RetailPOS.Client.Core.ApiClient.ISystemSettingsApiClient settingsApi,
        PermissionContext permissions)
    {
        _api = api;
        _settingsApi = settingsApi;
        _permissions = permissions;
        _ = LoadAsync(); // see CustomerCreditViewModel — must not block the constructor
    }

    /// <summary>
    /// Raised from LoadAsync's finally block, so subscribers hear it once loading ends, even after
    /// a failure. In that case Password still holds its empty default.
    /// </summary>
    public event EventHandler? PasswordLoaded;

    private async Task LoadAsync()
    {
        try
        {
            var s = await _api.GetSettingsAsync();
            // With no stored settings the fields keep their defaults (port 8080, empty strings). A
            // null SenderLabel is mapped to an empty string so the later Trim calls cannot throw.
            if (s is not null)
            {
                IsEnabled = s.IsEnabled;
                GatewayIpAddress = s.GatewayIpAddress;
                GatewayPort = s.GatewayPort;
                Username = s.Username;
                Password = s.Password;
                SenderLabel = s.SenderLabel ?? string.Empty;
            }

            var template = await _settingsApi.GetValueAsync("Sms.ReceiptTemplate");
            // A blank stored template keeps the default text already in the field instead of
            // clearing it.
            if (!string.IsNullOrWhiteSpace(template))
                ReceiptTemplate = template;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not load the saved SMS settings: {ex.Message}";
        }
        finally
        {
            PasswordLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Sms))
        {
            StatusMessage = "You don't have permission to change SMS settings.";
            return;
        }

        // These fields are only required when SMS is enabled, so a disabled setup can be saved
        // with them empty. The IsNullOrWhiteSpace checks also mean the trimmed values sent below
        // cannot end up empty.
        if (IsEnabled && (string.IsNullOrWhiteSpace(GatewayIpAddress) || string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password)))
        {
            StatusMessage = "Enter the gateway phone's IP address, username, and password before enabling.";
            return;
        }

        IsBusy = true;
        try
        {
            // The two writes are not atomic. If the template write fails after this one succeeds,
            // the gateway settings stay saved while the message reports a failure.
            await _api.SaveSettingsAsync(new SmsSettingsDto(
                IsEnabled, GatewayIpAddress.Trim(), GatewayPort, Username.Trim(), Password.Trim(),
                SenderLabel.Trim()));
            await _settingsApi.SetValueAsync("Sms.ReceiptTemplate", ReceiptTemplate);
            StatusMessage = "Saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save SMS settings: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Sms))
        {
            StatusMessage = "You don't have permission to change SMS settings.";
            return;
        }

        IsBusy = true;
        StatusMessage = null;
        try
        {
            // The gateway fields are persisted before testing, with no enabled-field validation.
            // The test endpoint takes no arguments.
            await _api.SaveSettingsAsync(new SmsSettingsDto(
                IsEnabled, GatewayIpAddress.Trim(), GatewayPort, Username.Trim(), Password.Trim(),
                SenderLabel.Trim()));
            var reply = await _api.TestConnectionAsync();
            // A null reply counts as success. Any other reply text is shown to the user unchanged.
            StatusMessage = reply is null
                ? "Connected — the gateway phone responded."
                : reply;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not reach the gateway phone: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
