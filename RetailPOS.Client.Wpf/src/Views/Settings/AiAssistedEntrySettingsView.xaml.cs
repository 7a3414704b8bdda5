/*
 * Keeps the AI settings password box and the view model's ApiKey in step by hand, since
 * PasswordBox.Password cannot be data-bound. The key is copied into the box when a view model is
 * attached and whenever it raises ApiKeyLoaded. It is copied back just before saving.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class AiAssistedEntrySettingsView : UserControl
{
    public AiAssistedEntrySettingsView()
    {
        this.InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this.DataContext is AiAssistedEntrySettingsViewModel vm)
        {
            ApiKeyBox.Password = vm.ApiKey;
            // Dispatcher.Invoke writes the box on the UI thread, whichever thread raises
            // ApiKeyLoaded.
            vm.ApiKeyLoaded += (_, _) =>
                this.Dispatcher.Invoke(() => ApiKeyBox.Password = vm.ApiKey);
        }
    }

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is not AiAssistedEntrySettingsViewModel vm)
        {
            return;
        }

        // Copied first so the save command sees exactly what was typed.
        vm.ApiKey = ApiKeyBox.Password;
        await vm.SaveCommand.ExecuteAsync(null);
    }
}
