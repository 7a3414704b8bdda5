/*
 * Code-behind for a wizard step whose save and openings buttons each commit the readings grid's
 * in-progress edit before running their bound command.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class FuelShiftWizardNozzleStepView : UserControl
{
    public FuelShiftWizardNozzleStepView() { InitializeComponent(); }

    private void SaveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        NozzleGridCommit.Run(sender, e);

    private void OpeningsButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // Cell first pushes the typed value to its source, then Row ends row editing, so the
        // command reads committed data.
        ReadingsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        ReadingsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        if (button.Command?.CanExecute(null) == true)
        {
            button.Command.Execute(null);
        }

        // Marking the preview event handled stops the button's normal click, so the command runs
        // only once.
        e.Handled = true;
    }
}
