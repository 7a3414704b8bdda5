using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// Typeahead for a dropdown ComboBox. Typing removes the rows that do not match the
/// text and keeps the list open. Escape or focus loss puts back the last committed
/// selection, so no search can pick a record by itself.
/// </summary>
public static class SearchableCombo
{
    /// <summary>
    /// Setting this to true makes the combo editable and turns off the built-in text search.
    /// Setting it back to false detaches the handlers and clears the filter, but leaves those combo
    /// settings as they are.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SearchableCombo),
            new PropertyMetadata(false, OnEnabledChanged));

    // Matched as well as the label, so a row can be found by its code or phone.
    static readonly string[] ExtraSearchProperties = { "Name", "Code", "Phone", "Display", "Title" };

    // Internal markers, not exposed to bindings.
    static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(SearchableCombo));
    /// <summary>
    /// Holds the last selection made outside filtering. Revert puts it back when typing has left
    /// the combo with no selection.
    /// </summary>
    static readonly DependencyProperty CommittedProperty =
        DependencyProperty.RegisterAttached("Committed", typeof(object), typeof(SearchableCombo));
    /// <summary>
    /// Set while OnTyped changes the filter and the text. The TextChanged and SelectionChanged
    /// events this causes are then ignored, so they neither re-enter OnTyped nor commit a row.
    /// </summary>
    static readonly DependencyProperty FilteringProperty =
        DependencyProperty.RegisterAttached("Filtering", typeof(bool), typeof(SearchableCombo));
    /// <summary>
    /// True only from DropDownOpened until the next Input-priority dispatch. During that window
    /// GuardSelection undoes the select-all.
    /// </summary>
    static readonly DependencyProperty OpeningProperty =
        DependencyProperty.RegisterAttached("Opening", typeof(bool), typeof(SearchableCombo));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox combo)
            return;

        if ((bool)e.NewValue)
        {
            combo.IsEditable = true;
            combo.IsTextSearchEnabled = false;
            combo.StaysOpenOnEdit = true;

            // DisplayMemberPath is used as the text path so TextOf reads the same text the combo
            // shows.
            if (string.IsNullOrEmpty(TextSearch.GetTextPath(combo)) && !string.IsNullOrEmpty(combo.DisplayMemberPath))
                TextSearch.SetTextPath(combo, combo.DisplayMemberPath);

            combo.Loaded += OnLoaded;
            combo.SelectionChanged += OnSelectionChanged;
            combo.LostKeyboardFocus += OnLostKeyboardFocus;
            combo.DropDownOpened += OnDropDownOpened;

            // Loaded may already have fired. A later Loaded does nothing because Hook checks
            // HookedProperty.
            if (combo.IsLoaded)
                Hook(combo);
        }
        else
        {
            combo.Loaded -= OnLoaded;
            combo.SelectionChanged -= OnSelectionChanged;
            combo.LostKeyboardFocus -= OnLostKeyboardFocus;
            combo.DropDownOpened -= OnDropDownOpened;
            ClearFilter(combo);
        }
    }

    static void OnLoaded(object sender, RoutedEventArgs e) => Hook((ComboBox)sender);

    static TextBox? EditBox(ComboBox combo) =>
        combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox;

    static void Hook(ComboBox combo)
    {
        // Loaded fires again when the combo is re-added to the tree; this check keeps the handlers
        // from attaching twice.
        if ((bool)combo.GetValue(HookedProperty))
            return;

        // The edit box comes from the template, which may not be applied yet.
        combo.ApplyTemplate();

        if (EditBox(combo) is not { } box)
            return;

        // Marked as hooked only once the edit box exists, so a combo without one is tried again on
        // the next Loaded.
        combo.SetValue(HookedProperty, true);
        if (combo.SelectedItem is not null)
            combo.SetValue(CommittedProperty, combo.SelectedItem);

        box.TextChanged += (_, _) => { if (GetEnabled(combo)) OnTyped(combo, box); };
        box.SelectionChanged += (_, _) => GuardSelection(combo, box);
        box.GotKeyboardFocus += (_, _) => { if (GetEnabled(combo)) box.SelectAll(); };
        box.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // While a search is being typed the click only moves the caret; otherwise the
            // whole text is selected so the next typing replaces it.
            var chosenTextIsShowing = combo.SelectedItem is not null
                && box.Text == TextOf(combo, combo.SelectedItem);

            if (!GetEnabled(combo) || (box.IsKeyboardFocusWithin && !chosenTextIsShowing))
                return;

            box.Focus();
            box.SelectAll();
            e.Handled = true;
        };

        // Keys are seen on the parent before the edit box handles them.
        if (VisualTreeHelper.GetParent(combo) is UIElement p)
            p.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler((s, e) =>
            {
                // The handler sits on the parent, so it also sees keys typed in sibling controls.
                // This check limits it to keys typed inside this combo.
                if (GetEnabled(combo) && combo.IsKeyboardFocusWithin)
                    OnKey(combo, e);
            }));
    }

    /// <summary>
    /// Filters the list on the typed text and keeps the dropdown open while the box has focus.
    /// </summary>
    static void OnTyped(ComboBox combo, TextBox box)
    {
        // Ignores text set by code while the box has no focus, such as RestoreText, and the text
        // this method writes back itself.
        if (!box.IsKeyboardFocusWithin || (bool)combo.GetValue(FilteringProperty))
            return;

        var query = box.Text;
        var chosenText = combo.SelectedItem is { } chosen ? TextOf(combo, chosen) : null;

        combo.SetValue(FilteringProperty, true);
        try
        {
            // The text of the chosen record shows the whole list rather than filtering on it.
            ApplyFilter(combo, query == chosenText ? null : query);

            // Filtering can change the text in the box; put the typed text back with the caret at the end.
            if (box.Text != query)
            {
                // Writing the text raises TextChanged again, and FilteringProperty makes that call
                // return at once.
                box.Text = query;
                box.Select(query.Length, 0);
            }

            if (!combo.IsDropDownOpen)
                combo.IsDropDownOpen = true;
        }
        finally
        {
            combo.SetValue(FilteringProperty, false);
        }
    }

    /// <summary>
    /// If the chosen record's text is showing, or the box has no focus yet, the box is focused
    /// and the chosen text is selected so the next typing replaces it. Otherwise the caret goes
    /// to the end of the typed search.
    /// </summary>
    static void OnDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is not ComboBox combo || EditBox(combo) is not { } box)
            return;

        var chosen = combo.SelectedItem is not null && box.Text == TextOf(combo, combo.SelectedItem);

        if (chosen || !box.IsKeyboardFocusWithin)
        {
            // Deferred to Input priority so the focus and select-all run after the combo has
            // finished its own opening work.
            combo.Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                if (chosen)
                    box.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            combo.SetValue(OpeningProperty, true);
            box.Select(box.Text.Length, 0);
            combo.Dispatcher.BeginInvoke(new Action(() => combo.SetValue(OpeningProperty, false)),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// While the dropdown is opening, a selection over the whole text is what the combo puts
    /// back by itself, so the caret is moved to the end instead.
    /// </summary>
    static void GuardSelection(ComboBox combo, TextBox box)
    {
        if (!(bool)combo.GetValue(OpeningProperty))
            return;

        if (box.SelectionLength > 0 && box.SelectionLength == box.Text.Length && box.SelectionStart == 0)
            box.Select(box.Text.Length, 0);
    }

    /// <summary>
    /// Selection changes of the combo itself, outside filtering, become the committed selection
    /// and show the whole list again.
    /// </summary>
    static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from inner selectors; only the combo's own changes count.
        if (e.Source != sender)
            return;

        var combo = (ComboBox)sender;
        if ((bool)combo.GetValue(FilteringProperty))
            return;

        // A change to no selection leaves the committed record in place, so Revert can bring it
        // back.
        if (e.AddedItems.Count > 0)
            combo.SetValue(CommittedProperty, e.AddedItems[0]);

        ClearFilter(combo);
    }

    /// <summary>
    /// Shows the whole list, puts back the committed selection when none is selected, then the
    /// text belonging to the selection.
    /// </summary>
    static void Revert(ComboBox combo)
    {
        // Restore the unfiltered list first so the selected row can be shown again.
        ClearFilter(combo);

        // A present selection is kept; the committed record only fills a gap.
        if (combo.SelectedItem is null)
        {
            if (combo.GetValue(CommittedProperty) is { } committed)
                combo.SelectedItem = committed;
        }

        RestoreText(combo);
    }

    /// <summary>
    /// Puts back the selection after focus has left, so nothing from a half typed search can
    /// surface as the wrong record afterwards.
    /// </summary>
    static void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var combo = (ComboBox)sender;

        // Focus can move within the combo (the dropdown); wait to see where it lands.
        combo.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Focus moved into the dropdown or back to the box, so the search stays.
            if (combo.IsKeyboardFocusWithin)
                return;

            Revert(combo);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Escape discards the search and closes. Enter picks the first row that matches the typed
    /// text and closes.
    /// </summary>
    static void OnKey(ComboBox combo, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Revert(combo);
            combo.IsDropDownOpen = false;
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
            return;

        var box = EditBox(combo);
        // This is null when nothing is selected, so any text in the box counts as newly typed,
        // even empty text.
        var chosenText = combo.SelectedItem is { } chosen ? TextOf(combo, chosen) : null;

        // Nothing new typed: Enter keeps its usual meaning.
        if (box is null || box.Text == chosenText)
            return;

        // The view is filtered to the typed text, so its first row is the best match.
        var view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
        object? first = null;
        if (view is not null)
        {
            foreach (var record in view)
            {
                first = record;
                break;
            }
        }

        // Enter is consumed even when no row matches.
        e.Handled = true;
        if (first is null)
            return;

        // No filtering is under way here, so the SelectionChanged this raises makes the row the
        // committed selection.
        combo.SelectedItem = first;
        combo.IsDropDownOpen = false;
        ClearFilter(combo);
        RestoreText(combo);
    }

    /// <summary>
    /// Filters the rows on their own text plus the extra search properties. An empty query
    /// shows every row.
    /// </summary>
    static void ApplyFilter(ComboBox combo, string? query)
    {
        // The default view is shared by every control bound to the same collection, so this filter
        // shows in all of them.
        var view = combo.ItemsSource is null ? null : CollectionViewSource.GetDefaultView(combo.ItemsSource);
        if (view is not { CanFilter: true })
            return;

        // A query of only spaces counts as empty. For example, "  " shows every row.
        view.Filter = string.IsNullOrWhiteSpace(query) ? null : item =>
            SearchMatch.Matches(SearchText(combo, item), query);
    }

    static void ClearFilter(ComboBox combo)
    {
        var view = combo.ItemsSource is null ? null : CollectionViewSource.GetDefaultView(combo.ItemsSource);
        // Assigning Filter refreshes the view, so it is cleared only when one is set.
        if (view is { CanFilter: true, Filter: not null })
            view.Filter = null;
    }

    /// <summary>
    /// Puts back the text of the selected record, or empties the box when there is none, so the
    /// edit box and the list can not disagree about which record is current.
    /// </summary>
    static void RestoreText(ComboBox combo)
    {
        if (EditBox(combo) is not { } box)
            return;

        var text = combo.SelectedItem is null ? string.Empty : TextOf(combo, combo.SelectedItem);
        if (box.Text != text)
            box.Text = text;
    }

    static string TextOf(ComboBox combo, object item)
    {
        var path = TextSearch.GetTextPath(combo);
        if (string.IsNullOrEmpty(path))
            path = combo.DisplayMemberPath;

        // If the path names a property the item lacks, or the property is null, ToString is used
        // instead.
        return string.IsNullOrEmpty(path)
            ? item.ToString() ?? string.Empty
            : Read(item, path) ?? item.ToString() ?? string.Empty;
    }

    static string SearchText(ComboBox combo, object item)
    {
        // Example: text "Milk 1L" plus Code "MLK01" gives "Milk 1L MLK01". A property that is also
        // the text path appears twice, which still matches.
        var parts = new List<string> { TextOf(combo, item) };

        foreach (var property in ExtraSearchProperties)
        {
            var value = Read(item, property);
            if (value is { Length: > 0 })
                parts.Add(value);
        }

        return string.Join(' ', parts);
    }

    static string? Read(object item, string property)
    {
        // Dictionary rows give no property text here, so TextOf falls back to ToString.
        if (item is IDictionary)
            return null;

        // Only public instance properties are read; a missing property or a null value gives null.
        return item.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            ?.GetValue(item)?.ToString();
    }
}
