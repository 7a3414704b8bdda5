/*
 * Copies the SQL password box into the view model on every change, since PasswordBox.Password
 * cannot be data-bound. Nothing is copied while the DataContext is another type.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class DatabaseUpgradeView : UserControl
{
    public DatabaseUpgradeView()
    {
        this.InitializeComponent();
    }

    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is DatabaseUpgradeViewModel vm)
        {
            vm.SqlPassword = this.SqlPasswordBox.Password;
        }
    }
}
