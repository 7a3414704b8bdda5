using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>
/// Fuel Shift Wizard's nozzle reading step — same commit-before-command handling as
/// <see cref="FuelShiftReadingView"/> for the buttons in its nozzle grid.
/// </summary>
public partial class FuelShiftWizardNozzleStepView : UserControl
{
    /// <summary>
    /// Constructor only; nozzle button handling is shared with the shift reading screen.
    /// </summary>
    public FuelShiftWizardNozzleStepView() => InitializeComponent();

    /// <summary>
    /// Routes through the shared commit so readings typed but not committed are saved.
    /// </summary>
    private void SaveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        => NozzleGridCommit.Run(sender, e);
}
