using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Settings;

public partial class SyncApiKeysView : UserControl
{
    public SyncApiKeysView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old VM stops a replaced VM from still pushing its secret into this box.
        if (e.OldValue is SyncApiKeysViewModel old)
            old.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is SyncApiKeysViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Seed the box from the new VM; later VM-side changes arrive through
            // OnViewModelPropertyChanged.
            AdminSecretBox.Password = vm.AdminSecret;
        }
    }

    // Keeps the masked box in step when the VM's AdminSecret changes for any reason other
    // than keystrokes. The != guard is what prevents the keystroke feedback loop: typing
    // already put that value in the box, so this is a no-op there.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SyncApiKeysViewModel.AdminSecret)
            && DataContext is SyncApiKeysViewModel vm
            && AdminSecretBox.Password != vm.AdminSecret)
        {
            AdminSecretBox.Password = vm.AdminSecret;
        }
    }

    // Feeds keystrokes back into the VM — the box stays the mask, the VM holds the value.
    private void OnAdminSecretChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password can't be bound, so each change is copied into the VM by hand.
        if (DataContext is SyncApiKeysViewModel vm)
            vm.AdminSecret = AdminSecretBox.Password;
    }
}
