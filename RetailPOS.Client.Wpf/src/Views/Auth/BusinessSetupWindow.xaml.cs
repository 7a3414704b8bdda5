using System.Windows;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Auth;

/// <summary>
/// Setup prompt for the business type. Reuses the same card-picker view and
/// view-model as the Settings page, embedded here, so there's one source of truth.
/// </summary>
public partial class BusinessSetupWindow : Window
{
    private readonly BusinessTypeSettingsViewModel _viewModel;

    public BusinessSetupWindow(BusinessTypeSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        EmbeddedView.DataContext = _viewModel;
    }

    /// <summary>
    /// Continue needs a picked card first; the save result is then judged only from the
    /// view-model's StatusMessage and IsError.
    /// </summary>
    private async void OnContinueClicked(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedOption is null)
        {
            AppDialog.Show("Pick a business type above before continuing.", "QuadeLia - Business Setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Cleared before saving so a message from an earlier attempt can't be mistaken for this
        // save's result.
        _viewModel.StatusMessage = null;
        _viewModel.IsError = false;
        await _viewModel.SaveCommand.ExecuteAsync(null);

        // With no status message there is nothing to report, so the window stays open rather than
        // treating this as success.
        if (string.IsNullOrWhiteSpace(_viewModel.StatusMessage))
        {
            return;
        }

        if (_viewModel.IsError)
        {
            AppDialog.Show(_viewModel.StatusMessage, "QuadeLia - Business Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }
}
