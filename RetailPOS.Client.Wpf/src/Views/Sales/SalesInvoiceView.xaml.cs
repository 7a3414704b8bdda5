/*
 * Wires the sales invoice screen's input handling: keeping focus in the scan box, fading in and
 * press-scaling product cards, keyboard shortcuts for the customer picker, and the Enter-key chain
 * through the inline add form. Most handlers look up the DataContext as a SalesInvoiceViewModel
 * and do nothing when it is anything else, then hand the actual work to its commands or methods.
 * Quantity and gross edits in cart lines are pushed into the line view model by one shared commit
 * routine. Layout editing is set up from the constructor through the partial class's
 * InitializeLayoutEditing.
 */
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Sales;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Units;

namespace RetailPOS.Client.Wpf.Views.Sales;

public partial class SalesInvoiceView : UserControl
{
    public SalesInvoiceView()
    {
        InitializeComponent();
        InitializeLayoutEditing();

        // The scan box takes focus on first load and again each time the view becomes visible, so
        // a cashier can scan straight away after switching screens.
        Loaded += (_, _) => ScanBox.Focus();
        IsVisibleChanged += (_, e) =>
        {
            // IsVisibleChanged fires on hide as well as show, so focus is only taken when the view
            // has just become visible.
            if (IsVisible) ScanBox.Focus();
        };

        FormItemCombo.DropDownOpened += (_, _) =>
        {
            // PART_EditableTextBox is the standard text part of an editable ComboBox; moving the
            // caret to the end with no selection means the next keystroke appends to the typed
            // text instead of replacing a selection.
            if (FormItemCombo.Template.FindName("PART_EditableTextBox",
                    FormItemCombo) is TextBox editor)
            {
                editor.SelectionStart = editor.Text.Length;
                editor.SelectionLength = 0;
            }
        };
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not SalesInvoiceViewModel vm) return;
        await vm.ScanOrSearchCommand.ExecuteAsync(null);
        // Focus is restored after the awaited command so the next scan lands in the box even if
        // the command moved focus elsewhere.
        ScanBox.Focus();
    }

    private void GridProductCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border card) return;
        // A missing settings service counts as animations enabled; when they are off, opacity is
        // set to 1 directly so the card still ends fully visible.
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true))
        {
            card.Opacity = 1;
            return;
        }

        // With only a target value, the animation runs from the card's current opacity to 1 over
        // 200 ms.
        var anim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
        card.BeginAnimation(OpacityProperty, anim);
    }

    private static ScaleTransform? GetAnimatableScaleTransform(Border card)
    {
        // Returns null when the render transform is not a plain ScaleTransform (for example a
        // TransformGroup), and the callers then skip the scale animation.
        if (card.RenderTransform is not ScaleTransform st) return null;
        // A frozen transform cannot be animated, so an unfrozen clone replaces it on the card and
        // is returned for this and every later press.
        if (st.IsFrozen)
        {
            var clone = st.Clone();
            card.RenderTransform = clone;
            return clone;
        }
        return st;
    }

    private void GridProductCard_PressStart(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true)) return;
        var st = GetAnimatableScaleTransform(card);
        if (st == null) return;
        // Press shrinks the card to 96% in 80 ms; GridProductCard_Click animates it back to 100%
        // in 120 ms.
        var anim = new DoubleAnimation(0.96, TimeSpan.FromMilliseconds(80));
        st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private async void GridProductCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (AnimationSettingsService.Instance?.AnimationsEnabled ?? true)
        {
            if (sender is Border card)
            {
                var st = GetAnimatableScaleTransform(card);
                if (st != null)
                {
                    var anim = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(120));
                    st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                    st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
                }
            }
        }

        // The restore animation above runs even when the card's Tag is not a product row, so a
        // card never stays shrunk.
        if (sender is not Border b || b.Tag is not ProductListItemDto row) return;
        if (DataContext is not SalesInvoiceViewModel vm) return;
        await vm.SelectGridProductCommand.ExecuteAsync(row);
    }

    private void CustomerCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not SalesInvoiceViewModel vm) return;

        // Enter and Escape are marked handled so the ComboBox does not also act on them.
        if (e.Key == Key.Enter)
        {
            vm.PickTopCustomerMatch();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.ResetCustomerSearch();
            e.Handled = true;
        }
    }

    private void CustomerCombo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not ComboBox cb) return;
        // The event also fires when focus moves between parts inside the combo; the search is
        // reset only once focus has left the combo entirely.
        if (cb.IsKeyboardFocusWithin) return;

        if (DataContext is SalesInvoiceViewModel vm)
            vm.ResetCustomerSearch();
    }

    private void CustomerCombo_DropDownOpened(object sender, EventArgs e)
    {
        if (sender is not ComboBox cb) return;
        if (cb.Template.FindName("PART_EditableTextBox", cb) is not TextBox editor) return;
        editor.SelectionStart = editor.Text.Length;
        editor.SelectionLength = 0;
    }

    // ── Inline add form ─────────────────────────────

    private void FormItemCombo_KeyDown(object sender, KeyEventArgs e)
    {
        // The first Enter while the list is open only closes it; a second Enter moves on to the
        // quantity box.
        if (e.Key != Key.Enter) return;
        if (FormItemCombo.IsDropDownOpen)
        {
            FormItemCombo.IsDropDownOpen = false;
            e.Handled = true;
            return;
        }

        // Enter moves item → quantity → price → discount, selecting each box's text so typing
        // overwrites it.
        FormQtyBox.Focus();
        FormQtyBox.SelectAll();
        e.Handled = true;
    }

    private void FormQtyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FormPriceBox.Focus();
        FormPriceBox.SelectAll();
        e.Handled = true;
    }

    private void FormPriceBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FormDiscountBox.Focus();
        FormDiscountBox.SelectAll();
        e.Handled = true;
    }

    private async void FormDiscountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handled is set before any await because an async void handler returns to event routing
        // at its first await.
        e.Handled = true;
        if (DataContext is not SalesInvoiceViewModel vm) return;
        await vm.AddFormEntryCommand.ExecuteAsync(null);
        // After the entry is added, focus returns to the item picker, ready for the next line.
        FormItemCombo.Focus();
    }

    private void UnitsBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitUnitsBox(sender);
    }

    private void UnitsBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        (sender as TextBox)?.SelectAll();
    }

    private void UnitsBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focusing the box and swallowing the click keeps the caret from being placed by the
        // click, so the select-all from UnitsBox_GotKeyboardFocus survives.
        if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
        {
            tb.Focus();
            e.Handled = true;
        }
    }

    private void UnitsBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CommitUnitsBox(sender);
        e.Handled = true;
    }

    /// <summary>
    /// One routine serves every cart-line text box; it decides what to write by the path of the
    /// Text binding, and boxes bound to other paths are only refreshed.
    /// </summary>
    private static void CommitUnitsBox(object sender)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not CartLineViewModel line) return;

        var path = BindingOperations.GetBinding(tb, TextBox.TextProperty)?.Path?.Path;
        // Quantity text is passed through unparsed; gross is written only when the
        // digit-normalized text parses, so unparsable input leaves Gross unchanged.
        if (path == "QtyText") line.QtyText = tb.Text;
        else if (path == "Gross" &&
                 NumberParser.TryParse(PackMath.NormalizeDigits(tb.Text), out var gross))
            line.Gross = gross;

        // Re-reading the bound value rewrites the box from the view model, so rejected or
        // reformatted input shows the line's current value.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }
}
