/*
 * Code-behind for the billing view that turns mouse gestures into commands on the BillingViewModel
 * found in DataContext. Each handler does nothing when DataContext holds some other type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailPOS.Client.Wpf.ViewModels.Reports;

namespace RetailPOS.Client.Wpf.Views.Reports;

public partial class BillingView : UserControl
{
    public BillingView()
    {
        InitializeComponent();
    }

    private BillingViewModel? Vm => DataContext as BillingViewModel;

    private void AvailableList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no available column selected adds nothing.
        if (Vm is { SelectedAvailable: { } col } vm)
            vm.AddColumnCommand.Execute(col);
    }

    private void Bills_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is not { } vm) return;
        vm.OpenBillCommand.Execute(null);
    }

    private void PreviewInCreateTab_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The tab switch comes first, so the preview command runs with the first tab already
        // selected.
        vm.SelectedTab = 0;
        vm.PreviewCommand.Execute(null);
    }
}
