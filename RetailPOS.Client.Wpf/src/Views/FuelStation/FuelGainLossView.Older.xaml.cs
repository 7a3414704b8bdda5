using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Fuel Gain / Loss report view — just <c>InitializeComponent()</c>; everything else is done through XAML bindings.</summary>
public partial class FuelGainLossView : UserControl
{
    /// <summary>
    /// No code-behind logic beyond loading the XAML.
    /// </summary>
    public FuelGainLossView() => InitializeComponent();
}
