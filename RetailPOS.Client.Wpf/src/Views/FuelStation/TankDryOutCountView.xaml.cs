using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Views.FuelStation;

public partial class TankDryOutCountView : UserControl
{
    public TankDryOutCountView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enter moves straight to the next enabled count box (the next tank, or across rows
    /// end-of-row → next row) instead of stepping through Tab's whole focus tour.
    /// </summary>
    private void CountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box)
            return;
        // Marked handled so Enter does not travel further up the tree.
        e.Handled = true;

        // commit the current value first
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // The list is rebuilt on every press, so boxes that were added or disabled since are
        // honoured. Depth-first visual-tree order sets the row-to-row path.
        var boxes = FindBoxes(CountGrid).Where(b => b.IsEnabled).ToList();
        var at = boxes.IndexOf(box);
        // A box missing from the list gives -1, and the last enabled box keeps focus.
        if (at >= 0 && at + 1 < boxes.Count)
            boxes[at + 1].Focus();
    }

    /// <summary>
    /// Select the box's text on keyboard focus so the next typed digit replaces the
    /// previous number instead of appending to it.
    /// </summary>
    private void CountBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box)
            box.SelectAll();
    }

    private static IEnumerable<TextBox> FindBoxes(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Only TextBoxes tagged exactly "count" are collected, and their own children are
            // never searched.
            if (child is TextBox tb && tb.Tag is string tag && tag == "count")
            {
                yield return tb;
                continue;
            }
            foreach (var nested in FindBoxes(child))
                yield return nested;
        }
    }
}
