/*
 * Loads and saves the API key stored under one system-setting key. The constructor starts the load
 * without awaiting it, and ApiKeyLoaded is raised when that load ends, whether or not it
 * succeeded. Saving needs edit permission on the Settings module and reports its result through
 * StatusMessage and IsError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class AiAssistedEntrySettingsViewModel : ObservableObject
{
    private const string ApiKeySettingKey = "DocumentExtraction.AnthropicApiKey";

    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty]
    private string apiKey = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isError;

    public AiAssistedEntrySettingsViewModel(ISystemSettingsApiClient settingsApi, PermissionContext permissions)
    {
        _settingsApi = settingsApi;
        _permissions = permissions;
        // Construction finishes at once; LoadAsync catches its own errors, so none escape from
        // this discarded task.
        _ = LoadAsync();
    }

    public event EventHandler? ApiKeyLoaded;

    private async Task LoadAsync()
    {
        try
        {
            var value = await _settingsApi.GetValueAsync(ApiKeySettingKey);
            // A setting that is not there shows as an empty box rather than null.
            ApiKey = value ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the saved API key: " + ex.Message;
            IsError = true;
        }
        finally
        {
            // This is raised in finally so listeners learn the load finished even after an error.
            ApiKeyLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Settings))
        {
            StatusMessage = "You don't have permission to change AI-assisted entry settings.";
            IsError = true;
            // This returns before IsBusy is set, so a refused save never leaves the view busy.
            return;
        }

        IsBusy = true;
        try
        {
            // Trimming drops stray spaces from a pasted key before it is stored.
            await _settingsApi.SetValueAsync(ApiKeySettingKey, ApiKey.Trim());
            StatusMessage = "Saved.";
            IsError = false;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the API key: " + ex.Message;
            IsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
