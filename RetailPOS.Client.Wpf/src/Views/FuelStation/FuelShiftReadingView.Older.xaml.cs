using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

/// <summary>
/// Fuel Shift Reading screen — captures closing meter readings per nozzle.
/// </summary>
public partial class FuelShiftReadingView : UserControl
{
    /// <summary>
    /// Constructor only; the save button's commit handling is shared below.
    /// </summary>
    public FuelShiftReadingView() => InitializeComponent();

    private void SaveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        => NozzleGridCommit.Run(sender, e);
}

/// <summary>
/// Shared preview-down handler for buttons inside the nozzle grid: commits the
/// grid's pending cell and row edits first, so the command reads the values the
/// operator has just typed, then runs the button's command itself.
/// Attached via an <c>EventSetter</c> in each view's XAML style.
/// </summary>
internal static class NozzleGridCommit
{
    public static void Run(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button) return;
        // Command and parameter are read before committing, then run manually because the event is
        // marked handled.
        var command = button.Command;
        var param = button.CommandParameter;
        // Walks up to the nearest enclosing DataGrid only.
        for (DependencyObject? node = button; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is DataGrid grid)
            {
                // Cell first, then row: committing only the row can leave a typed cell value out
                // of the bound item.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                break;
            }
        }
        if (command != null && command.CanExecute(param))
            command.Execute(param);
        // Handling the preview event stops the normal click, so the command never runs twice.
        e.Handled = true;
    }
}
