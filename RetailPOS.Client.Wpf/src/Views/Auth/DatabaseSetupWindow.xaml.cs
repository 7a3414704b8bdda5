/*
 * Hosts DatabaseSetupViewModel as the window's DataContext and closes with DialogResult true once
 * the view-model raises SetupSucceeded, while the password box's text is pushed into the
 * view-model by hand.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Auth;

namespace RetailPOS.Client.Wpf.Views.Auth;

public partial class DatabaseSetupWindow : Window
{
    private readonly DatabaseSetupViewModel _viewModel;

    public DatabaseSetupWindow(DatabaseSetupViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.SetupSucceeded += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
    }

    // Data binding to PasswordBox.Password isn't supported by WPF, so the VM is fed directly.
    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.SqlPassword = SqlPasswordBox.Password;
    }
}
