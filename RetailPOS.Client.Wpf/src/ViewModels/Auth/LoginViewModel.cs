/*
 * Signs a user in through the auth API client with the session's terminal ID. On success, it
 * stores the returned user details in UserSessionService and then raises LoginSucceeded. Saved
 * credentials, when present, prefill the username and password and tick RememberMe in the
 * constructor. After a successful login, credentials are saved or cleared according to RememberMe,
 * except for vendor super admin accounts. Each failure path sets ErrorMessage and increments
 * ShakeSignal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Auth;

public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthApiClient _authApiClient;
    private readonly UserSessionService _session;
    private readonly RememberedLoginStore _remembered;

    public LoginViewModel(IAuthApiClient authApiClient, UserSessionService session,
        RememberedLoginStore? remembered = null)
    {
        _authApiClient = authApiClient;
        _session = session;
        // When no store is injected, one is built with a null argument.
        _remembered = remembered ?? new RememberedLoginStore(null);
        // The deconstruction pattern matches only when Load returns a pair. Assigning the backing
        // fields directly means no property-change notifications fire during construction.
        if (_remembered.Load() is var (u, p))
        {
            username = u;
            password = p;
            rememberMe = true;
        }
    }

    /// <summary>
    /// Fires on a successful login.
    /// </summary>
    public event EventHandler? LoginSucceeded;

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private bool rememberMe;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Incremented each time a login attempt fails.
    /// </summary>
    [ObservableProperty]
    private int shakeSignal;

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as empty, and in that case no API call is made.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Please enter both username and password.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        // Clears any earlier error before the new attempt.
        ErrorMessage = null;
        try
        {
            var response = await _authApiClient.LoginAsync(Username, Password, _session.TerminalId);
            if (!response.Success)
            {
                ErrorMessage = response.ErrorMessage ?? "Login failed.";
                ShakeSignal++;
                return;
            }

            // The null-forgiving operators assume a successful response carries a user ID, name,
            // role and token; a null UserId throws here and is reported through the catch below.
            _session.SetSession(response.UserId!.Value, response.FullName!, response.RoleName!, response.Token!, response.OpenShiftSessionId,
                response.IsVendorSuperAdmin, response.IsTechnician, response.IsPrimaryVendor);
            // Vendor super admin is excluded from saved client credentials.
            if (!response.IsVendorSuperAdmin)
            {
                // Unticking RememberMe erases previously saved credentials rather than merely
                // skipping the save.
                if (RememberMe) _remembered.Save(Username, Password);
                else _remembered.Clear();
            }

            // This warning appears only after the session is set, and LoginSucceeded is still
            // raised after it.
            if (response.UsingDefaultCredentials)
            {
                AppDialog.Show(
                    "You're signed in with the default admin account and its factory password. For security, please change it now: Administration → User Management → select this account → Reset Password.",
                    "Change Your Password", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }

            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Login failed: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            // Runs on every path, including the early return on a rejected login, so the busy
            // state always resets.
            IsBusy = false;
        }
    }
}
