using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Fuel Sales Report view — just <c>InitializeComponent()</c>; everything else is done through XAML bindings.</summary>
public partial class FuelSalesReportView : UserControl
{
    /// <summary>
    /// No code-behind logic beyond loading the XAML.
    /// </summary>
    public FuelSalesReportView() => InitializeComponent();
}
