/*
 * Code-behind that builds the submission queue control from XAML. As each filter radio button
 * loads, it checks that button if its data context is the very same object as the view model's
 * SelectedFilter.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Administration;

namespace RetailPOS.Client.Wpf.Views.Administration;

public partial class ZatcaSubmissionQueueView : UserControl
{
    public ZatcaSubmissionQueueView()
    {
        InitializeComponent();
    }

    private void FilterRadio_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && DataContext is ZatcaSubmissionQueueViewModel vm
            && ReferenceEquals(rb.DataContext, vm.SelectedFilter))
        {
            rb.IsChecked = true;
        }
    }
}
