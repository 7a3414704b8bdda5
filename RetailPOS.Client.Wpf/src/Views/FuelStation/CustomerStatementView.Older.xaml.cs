using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>Orchestration-only code-behind for the credit customer statement view.</summary>
public partial class CustomerStatementView : UserControl
{
    /// <summary>
    /// Constructor only; statement behavior comes from XAML bindings.
    /// </summary>
    public CustomerStatementView() => InitializeComponent();
}
