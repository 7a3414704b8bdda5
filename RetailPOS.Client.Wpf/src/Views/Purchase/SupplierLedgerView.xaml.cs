/*
 * Code-behind for the supplier ledger screen; it only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using RetailPOS.Client.Wpf.ViewModels.Purchase;

namespace RetailPOS.Client.Wpf.Views.Purchase;

public partial class SupplierLedgerView : UserControl
{
    public SupplierLedgerView()
    {
        InitializeComponent();
    }
}
