/*
 * Code-behind for a shift reading view whose save button commits pending nozzle grid edits before
 * running its command.
 */
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelShiftReadingView : UserControl
{
    public FuelShiftReadingView() { InitializeComponent(); }

    /// <summary>
    /// Runs on PreviewMouseDown so the grid edit is committed before the button would see a click.
    /// </summary>
    private void SaveButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        NozzleGridCommit.Run(sender, e);
}
