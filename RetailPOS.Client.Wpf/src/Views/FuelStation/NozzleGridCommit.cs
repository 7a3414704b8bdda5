/*
 * Shared preview mouse-down handler that commits any in-progress edit in the DataGrid containing
 * the clicked button, then runs the button's command and swallows the click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

internal static class NozzleGridCommit
{
    public static void Run(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        var command = button.Command;
        // Command and parameter are read once, before the commit can change anything bound to
        // them.
        var commandParameter = button.CommandParameter;

        // Only the nearest DataGrid ancestor is committed; a button outside any grid commits
        // nothing but still runs its command.
        for (DependencyObject? current = button; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is DataGrid grid)
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                break;
            }
        }

        if (command is not null && command.CanExecute(commandParameter))
        {
            command.Execute(commandParameter);
        }

        // Handling the event stops the regular click from executing the command a second time.
        e.Handled = true;
    }
}
