/*
 * Decides whether a sensitive action may go ahead and returns the approver's name, or null to
 * stop. Users who can approve the module answer a Yes/No prompt; others get up to three chances to
 * enter an approver's username and password in a dialog built in code, each checked by the
 * user-management API together with the module, action text and requesting user's id.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Branding;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Gate for sensitive actions. Returns the approving user's name when allowed, or
/// null when the action should not proceed. Managers/owners carrying the permission
/// only confirm with a Yes/No prompt; everyone else is asked to log in as one
/// (username + password), which is verified on the server.
/// </summary>
public static class ApproverPrompt
{
    public static async Task<string?> ApproveAsync(
        string action, PermissionModule module,
        PermissionContext permissions, UserSessionService session,
        IUserManagementApiClient? userApi, LocalizationService loc)
    {
        // On Yes this returns the session's full name, or an empty string when it is null, so
        // callers must test for null rather than emptiness to tell refusal from approval.
        if (permissions.CanApprove(module))
            return AppDialog.Show(action + Environment.NewLine + Environment.NewLine + loc["Approval.AllowAnyway"],
                                  loc["Approval.Title"], MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes
                ? session.FullName ?? ""
                : null;

        // Without the user-management client the credentials can't be verified, so the action is
        // refused.
        if (userApi is null) return null;

        for (var attempt = 0; attempt < 3; attempt++)
        {
            // After the first failure the dialog shows the wrong-login hint instead of the
            // manager-login one; closing or cancelling it ends the whole approval at once.
            var creds = Ask(action, attempt > 0, loc);
            if (creds is null) return null; // cancelled

            var approver = await userApi.VerifyApproverAsync(
                creds.Value.Username, creds.Value.Password, module, action, session.UserId);
            if (approver is not null) return approver;
        }

        // Reached only when all three verifications returned null.
        System.Windows.MessageBox.Show(loc["Approval.RefusedLogin"],
            loc["Approval.Title"], MessageBoxButton.OK, MessageBoxImage.Error);
        return null;
    }

    /// <summary>
    /// Returns the typed username and password only when Approve closes the dialog; Cancel, Escape
    /// or closing the window yields null.
    /// </summary>
    private static (string Username, string Password)? Ask(string action, bool retry, LocalizationService loc)
    {
        var user = new TextBox { Margin = new System.Windows.Thickness(0, 2, 0, 8), FontSize = 14 };
        var pass = new PasswordBox { Margin = new System.Windows.Thickness(0, 2, 0, 12), FontSize = 14 };
        var ok = new Button { Content = loc["Approval.Approve"], IsDefault = true,
                              MinWidth = 90, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = loc["Common.Cancel"], IsCancel = true, MinWidth = 90 };

        var panel = new StackPanel { Margin = new System.Windows.Thickness(18), MinWidth = 320 };
        panel.Children.Add(new TextBlock { Text = action, TextWrapping = System.Windows.TextWrapping.Wrap, FontWeight = System.Windows.FontWeights.SemiBold, MaxWidth = 360 });
        panel.Children.Add(new TextBlock
        {
            Text = retry ? loc["Approval.WrongLogin"] : loc["Approval.ManagerLogin"],
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 360,
            Margin = new System.Windows.Thickness(0, 8, 0, 8)
        });
        panel.Children.Add(new TextBlock { Text = loc["Login.Username"] });
        panel.Children.Add(user);
        panel.Children.Add(new TextBlock { Text = loc["Login.Password"] });
        panel.Children.Add(pass);
        // Cancel on the far right, Approve to its left.
        panel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Children = { ok, cancel }
        });

        var window = new System.Windows.Window
        {
            Title = loc["Approval.Title"],
            Content = panel,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            FlowDirection = loc.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight
        };
        // Owns the dialog by the active window, else the main window, so it centres over it; the
        // check against the dialog itself keeps it from owning itself.
        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
        if (owner is not null && owner != window) window.Owner = owner;

        // Setting DialogResult closes the modal window; Cancel needs no handler because IsCancel
        // already closes it.
        ok.Click += (_, _) => { window.DialogResult = true; };
        window.Loaded += (_, _) => user.Focus();

        return window.ShowDialog() == true ? (user.Text, pass.Password) : null;
    }
}
