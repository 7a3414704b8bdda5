using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>
/// Nozzle Setup screen — orchestration only; behavior is bound in XAML.
/// </summary>
public partial class NozzleSetupView : UserControl
{
    /// <summary>
    /// Constructor only; nozzle setup is bound in XAML.
    /// </summary>
    public NozzleSetupView() => InitializeComponent();
}
