/*
 * Code-behind that loads the XAML and, as each filter radio button loads, checks the one whose
 * bound item is the view model's current filter.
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

    // Checks the filter radio whose DataContext is the view model's selected filter.
    private void FilterRadio_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton radio)
        {
            return;
        }

        // The match is by reference, so the radio must hold the same instance as SelectedFilter;
        // radios that don't match are left unchanged rather than unchecked.
        if (DataContext is ZatcaSubmissionQueueViewModel vm && ReferenceEquals(radio.DataContext, vm.SelectedFilter))
        {
            radio.IsChecked = true;
        }
    }
}
