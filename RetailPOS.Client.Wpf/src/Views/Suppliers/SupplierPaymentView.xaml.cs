/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.Suppliers;

public partial class SupplierPaymentView : UserControl
{
    public SupplierPaymentView()
    {
        InitializeComponent();
    }
}
