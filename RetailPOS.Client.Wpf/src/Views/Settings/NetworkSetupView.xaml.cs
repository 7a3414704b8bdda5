/*
 * Copies the admin and test password boxes into NetworkSetupViewModel on each change, each to its
 * own property, because PasswordBox.Password cannot be data-bound. A change made while the
 * DataContext is another type is not copied anywhere.
 */
namespace RetailPOS.Client.Wpf.Views.Settings;

using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Settings;

public partial class NetworkSetupView : UserControl
{
    public NetworkSetupView()
    {
        this.InitializeComponent();
    }

    private void AdminPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is NetworkSetupViewModel vm)
        {
            vm.AdminPassword = this.AdminPasswordBox.Password;
        }
    }

    private void TestPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is NetworkSetupViewModel vm)
        {
            vm.TestPassword = this.TestPasswordBox.Password;
        }
    }
}
