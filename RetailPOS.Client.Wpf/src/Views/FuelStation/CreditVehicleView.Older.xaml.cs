using System.Windows;
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Orchestration-only code-behind — UI is driven by XAML bindings.</summary>
public partial class CreditVehicleView : UserControl
{
    /// <summary>
    /// Constructor only; the credit vehicle screen works entirely through XAML bindings.
    /// </summary>
    public CreditVehicleView() => InitializeComponent();
}
