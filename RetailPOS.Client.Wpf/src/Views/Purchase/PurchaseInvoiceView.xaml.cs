using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Purchase;
using RetailPOS.Client.Wpf.Views.Sales;

namespace RetailPOS.Client.Wpf.Views.Purchase;

public partial class PurchaseInvoiceView : UserControl
{
    /// <summary>
    /// Layout view model of the current data context; null when the context is not a
    /// PurchaseInvoiceViewModel.
    /// </summary>
    private SalesLayoutViewModel? _layout;
    /// <summary>
    /// Open editor window, if any; reset to null when it closes so the next start opens a fresh
    /// one.
    /// </summary>
    private SalesLayoutEditorWindow? _editor;

    public PurchaseInvoiceView()
    {
        InitializeComponent();
        InitializeLayoutEditing();
        Loaded += (_, _) => ScanBox.Focus();

        FormItemCombo.DropDownOpened += (_, _) =>
        {
            // Moves the caret to the end of the typed text so the text is not left selected and
            // overwritten when the list opens.
            if (FormItemCombo.Template.FindName("PART_EditableTextBox", FormItemCombo) is not TextBox edit) return;
            edit.SelectionStart  = edit.Text.Length;
            edit.SelectionLength = 0;
        };
    }

    private void InitializeLayoutEditing()
    {
        // Follow the view model's layout so customizing can be started from
        // this page.
        DataContextChanged += (_, _) =>
        {
            // Unhook the old layout before switching, otherwise a replaced data context would
            // still open editors from this page.
            if (_layout != null) _layout.CustomizeStarted -= OnCustomizeStarted;
            _layout = (DataContext as PurchaseInvoiceViewModel)?.Layout;
            if (_layout != null)
            {
                _layout.CustomizeStarted += OnCustomizeStarted;
                _layout.CapturePreview = CapturePreview;
            }
        };

        // Leaving the page finishes customizing; if that is refused, the
        // page stays subscribed and the editor stays open.
        Unloaded += (_, _) =>
        {
            // Finish may refuse; returning early keeps the editor and subscriptions alive so
            // customizing is not abandoned half-way.
            if (_layout is { IsCustomizing: true } && !_layout.Finish()) return;
            _editor?.Close();
            if (_layout != null)
            {
                _layout.CustomizeStarted -= OnCustomizeStarted;
                _layout.CapturePreview = null;
            }
        };

        // Re-subscribe on Loaded, since Unloaded dropped the handlers.
        Loaded += (_, _) =>
        {
            if (_layout == null) return;
            // Remove before adding so a Loaded without a prior Unloaded does not register the
            // handler twice.
            _layout.CustomizeStarted -= OnCustomizeStarted;
            _layout.CustomizeStarted += OnCustomizeStarted;
            _layout.CapturePreview = CapturePreview;
        };

        // Both press and release are blocked so no click reaches page controls while customizing.
        PreviewMouseDown += BlockWhileCustomizing;
        PreviewMouseUp += BlockWhileCustomizing;
        PreviewKeyDown += (_, e) =>
        {
            if (_layout?.IsCustomizing == true) e.Handled = true;
        };
        // Text input is blocked separately because handling PreviewKeyDown does not stop every
        // character from arriving as text.
        PreviewTextInput += (_, e) =>
        {
            if (_layout?.IsCustomizing == true) e.Handled = true;
        };
    }

    private void BlockWhileCustomizing(object sender, MouseButtonEventArgs e)
    {
        if (_layout?.IsCustomizing != true) return;
        // Clicks on the layout chrome pass through.
        if (LayoutPanel.IsFromLayoutChrome(e.OriginalSource)) return;
        // The rest of the page is inert; the Customize-layout button stays
        // clickable - it is the way out.
        if (e.OriginalSource is not Visual v || (v != CustomizeButton && !CustomizeButton.IsAncestorOf(v)))
            e.Handled = true;
    }

    // PNG of the page's visible pixels, downscaled to at most 800 px wide.
    private byte[]? CapturePreview()
    {
        // A page not yet laid out has zero size and cannot be rendered.
        if (ActualWidth < 1 || ActualHeight < 1) return null;
        // Scale never exceeds 1, so narrow pages keep full size; a 1600 px wide page gives 0.5,
        // rendered at 48 DPI into an 800 px bitmap.
        double scale = Math.Min(1.0, 800.0 / ActualWidth);
        var bmp = new RenderTargetBitmap((int)(ActualWidth * scale),
            (int)(ActualHeight * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private void OnCustomizeStarted(object? sender, EventArgs e)
    {
        if (_layout == null) return;
        // Only one editor per page; a second start brings the existing one to the front.
        if (_editor is { IsLoaded: true })
        {
            _editor.Activate();
            return;
        }
        // Open the editor beside the owning window rather than on top of it.
        Window? anchor = Window.GetWindow(this);
        _editor = new SalesLayoutEditorWindow(_layout) { Owner = anchor };
        _editor.PlaceBeside(anchor);
        // Clearing the field lets a later start open a new window instead of activating a closed
        // one.
        _editor.Closed += (_, _) => _editor = null;
        _editor.Show();
    }

    private async void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not PurchaseInvoiceViewModel vm) return;
        // Focus returns after the command finishes, so the next scan lands in the box even if the
        // command moved focus.
        await vm.ScanOrSearchCommand.ExecuteAsync(null);
        ScanBox.Focus();
    }

    // Grid fade-in. Reduce-animation wins at the source: skip the storyboard,
    // jump straight to the resting value.
    private void GridProductCard_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Border card) return;
        // Without the service, animations count as enabled.
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true))
        {
            // The card is set to full opacity here, so the no-animation path ends in the same
            // state as the fade.
            card.Opacity = 1;
            return;
        }
        var anim = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(200) };
        card.BeginAnimation(OpacityProperty, anim);
    }

    // Returns a transform safe to animate: a frozen one is replaced by a
    // clone first.
    private static ScaleTransform? GetAnimatableScaleTransform(Border card)
    {
        if (card.RenderTransform is not ScaleTransform t) return null;
        // A frozen transform from a shared style cannot be animated; cloning it per card also
        // keeps other cards unaffected.
        if (!t.IsFrozen) return t;
        var clone = t.Clone();
        card.RenderTransform = clone;
        return clone;
    }

    // Press scales the tile to 0.96. The mouse handlers are wired through the
    // card style's event setters. No-op when animations are off.
    private void GridProductCard_PressStart(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true)) return;

        var transform = GetAnimatableScaleTransform(card);
        if (transform == null) return;

        var anim = new DoubleAnimation { To = 0.96, Duration = TimeSpan.FromMilliseconds(80) };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    private async void GridProductCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Release back to 1. Same style-level path as PressStart.
        if (AnimationSettingsService.Instance?.AnimationsEnabled ?? true)
            if (sender is Border releasedCard)
                if (GetAnimatableScaleTransform(releasedCard) is { } transform)
                {
                    var restore = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(120) };
                    transform.BeginAnimation(ScaleTransform.ScaleXProperty, restore);
                    transform.BeginAnimation(ScaleTransform.ScaleYProperty, restore);
                }

        if (sender is not Border card) return;
        if (card.Tag is not ProductListItemDto product) return;
        if (DataContext is not PurchaseInvoiceViewModel vm) return;
        // The product comes from the card's Tag, so each tile must carry its ProductListItemDto
        // there.
        await vm.SelectGridProductCommand.ExecuteAsync(product);
    }

    private void FormItemCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The first Enter only confirms the drop-down choice; a second Enter moves on to quantity.
        if (FormItemCombo.IsDropDownOpen)
        {
            FormItemCombo.IsDropDownOpen = false;
            e.Handled = true;
            return;
        }
        // Enter walks the line entry in order: item, quantity, cost, discount, then adds the line.
        FormQtyBox.Focus();
        FormQtyBox.SelectAll();
        e.Handled = true;
    }

    private void FormQtyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FormCostBox.Focus();
        FormCostBox.SelectAll();
        e.Handled = true;
    }

    private void FormCostBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        FormDiscountBox.Focus();
        FormDiscountBox.SelectAll();
        e.Handled = true;
    }

    private async void FormDiscountBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled before awaiting, because the event is finished routing once the method
        // yields.
        e.Handled = true;
        if (DataContext is not PurchaseInvoiceViewModel vm) return;
        await vm.AddFormEntryCommand.ExecuteAsync(null);
        // Focus goes back to the item so the next line can be entered straight away.
        FormItemCombo.Focus();
    }

    private void SupplierCombo_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not PurchaseInvoiceViewModel vm) return;
        if (e.Key == Key.Enter)
        {
            vm.PickTopSupplierMatch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.ResetSupplierSearch();
            e.Handled = true;
        }
    }

    // Focus left the editable combo — drop any unfinished typing so the
    // header shows the selected supplier again.
    private void SupplierCombo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not ComboBox cb) return;
        // Focus moving to the combo's own text box or drop-down must not reset the search.
        if (cb.IsKeyboardFocusWithin) return;
        if (DataContext is PurchaseInvoiceViewModel vm) vm.ResetSupplierSearch();
    }

    private void SupplierCombo_DropDownOpened(object sender, EventArgs e)
    {
        if (sender is not ComboBox cb) return;
        // Put the caret at the end so typed filtering continues naturally.
        if (cb.Template.FindName("PART_EditableTextBox", cb) is TextBox tb)
        {
            tb.SelectionStart = tb.Text.Length;
            tb.SelectionLength = 0;
        }
    }
}
