/*
 * Makes a checkbox column in an editable DataGrid react to the first click. A preview handler on
 * the grid runs before the grid's own mouse handling. It focuses the clicked checkbox cell and
 * selects its cell or row, so the grid treats the press as a click on the current cell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// Focuses and selects a DataGrid checkbox cell on the press, before the grid handles it,
/// so a single click reaches the checkbox.
/// </summary>
public static class SingleClickCheckBox
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SingleClickCheckBox),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.DataGrid grid)
            return;

        // Removing first means enabling twice never stacks two handlers, and setting false leaves
        // none attached.
        grid.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        if (e.NewValue is bool on && on)
            grid.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.DataGrid grid || grid.IsReadOnly)
            return;

        var cell = FindParent<DataGridCell>(e.OriginalSource as DependencyObject);
        // Cells already editing, read-only cells and other column types keep the grid's default
        // click behavior.
        if (cell is null || cell.IsEditing || cell.IsReadOnly || cell.Column is not DataGridCheckBoxColumn)
            return;

        // The cell must already be current when the grid handles the press.
        if (!cell.IsFocused)
            cell.Focus();

        // Any unit other than FullRow can select single cells, so the cell is selected. In FullRow
        // mode only whole rows are selectable, so the containing row is selected instead.
        if (grid.SelectionUnit != DataGridSelectionUnit.FullRow)
        {
            if (!cell.IsSelected)
                cell.IsSelected = true;
        }
        else
        {
            var row = FindParent<DataGridRow>(cell);
            if (row is not null && !row.IsSelected)
                row.IsSelected = true;
        }
    }

    /// <summary>
    /// Walks upward from the clicked element, including the element itself, and stops at the first
    /// T. Visual and Visual3D nodes follow their visual parent. Anything else, such as a text
    /// element inside a cell, has no visual parent and follows its logical parent. The result is
    /// null if the root is reached without a match.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null && child is not T)
            child = child is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);

        return child as T;
    }
}
