using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

namespace RetailPOS.Client.Wpf.Views.Settings;

/// <summary>
/// Technician Tools panel with a masked password gate. A PasswordBox is not bindable,
/// so the code behind pushes each keystroke into the VM.
/// </summary>
public partial class TechnicianToolsView : UserControl
{
    public TechnicianToolsView()
    {
        InitializeComponent();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each keystroke overwrites the VM's Password; with any other DataContext the typing is
        // not recorded.
        if (DataContext is TechnicianToolsViewModel vm)
            vm.Password = PasswordInput.Password;
    }
}
