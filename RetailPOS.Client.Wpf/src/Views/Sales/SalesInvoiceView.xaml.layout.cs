/*
 * Connects the sales view to its layout view model so layout customization can run: it subscribes
 * to the customize-started event, opens or reuses a single editor window, and supplies a PNG
 * snapshot of the view for previews. While customizing is on, preview handlers swallow keys, text
 * input and clicks outside the layout chrome and customize button. On the simple screen, function
 * keys are turned into hold and payment commands. Subscriptions follow DataContext changes and the
 * Loaded/Unloaded cycle so the layout never holds a stale or duplicate handler.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Views.Sales;
using RetailPOS.Client.Wpf.ViewModels.Sales;

namespace RetailPOS.Client.Wpf.Views.Sales;

/// <summary>
/// Layout-customization wiring for the Sales screen.
/// </summary>
public partial class SalesInvoiceView
{
    /// <summary>
    /// Layout model of the current DataContext, tracked so its event can be unsubscribed when the
    /// context changes or the view unloads.
    /// </summary>
    private SalesLayoutViewModel? _layout;
    /// <summary>
    /// The one open editor window, or null; cleared when that window closes.
    /// </summary>
    private SalesLayoutEditorWindow? _editor;

    private void InitializeLayoutEditing()
    {
        DataContextChanged += (_, _) =>
        {
            // Detaching from the previous layout first keeps an old view model from opening
            // editors for this view.
            if (_layout != null) _layout.CustomizeStarted -= OnCustomizeStarted;
            _layout = (DataContext as SalesInvoiceViewModel)?.Layout;
            if (_layout != null)
            {
                _layout.CustomizeStarted += OnCustomizeStarted;
                _layout.CapturePreview = CapturePreview;
            }
        };

        Unloaded += (_, _) =>
        {
            // If a running customization cannot be finished, the view keeps its editor and
            // subscriptions.
            if (_layout?.IsCustomizing == true && !_layout.Finish()) return;
            _editor?.Close();
            if (_layout != null)
            {
                _layout.CustomizeStarted -= OnCustomizeStarted;
                _layout.CapturePreview = null;
            }
        };

        Loaded += (_, _) =>
        {
            if (_layout == null) return;
            // Removing before adding keeps the handler single after an Unloaded/Loaded cycle, or
            // when DataContextChanged already subscribed.
            _layout.CustomizeStarted -= OnCustomizeStarted;
            _layout.CustomizeStarted += OnCustomizeStarted;
            _layout.CapturePreview = CapturePreview;
        };

        // While the editor is up, block clicks and keys outside the layout
        // chrome and the customize button.
        PreviewMouseDown += BlockWhileCustomizing;
        PreviewMouseUp += BlockWhileCustomizing;
        // Registered before OnSimpleScreenKeys, which skips handled events, so function-key
        // shortcuts are off during customization too.
        PreviewKeyDown += (_, e) =>
        {
            if (_layout?.IsCustomizing == true) e.Handled = true;
        };

        // Simple screen: function keys drive the action row (the tunnel sees
        // them first even in text boxes).
        PreviewKeyDown += OnSimpleScreenKeys;

        PreviewTextInput += (_, e) =>
        {
            if (_layout?.IsCustomizing == true) e.Handled = true;
        };
    }

    private void OnSimpleScreenKeys(object sender, KeyEventArgs e)
    {
        if (e.Handled ||
            DataContext is not SalesInvoiceViewModel vm ||
            !vm.IsSimpleScreen)
            return;

        // F10 arrives as Key.System because Windows treats it as a menu key, so the real key is
        // read from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var command = key switch
        {
            Key.F9 => (System.Windows.Input.ICommand)vm.HoldSaleCommand,
            Key.F10 => vm.SimplePayCommand,
            Key.F12 => vm.SimplePayCommand,
            _ => null,
        };
        if (command == null) return;

        // F12 pays with "Cash", F10 with "Card", and F9 holds the sale with no parameter.
        var param = key switch { Key.F12 => "Cash", Key.F10 => "Card", _ => null };
        if (command.CanExecute(param))
            command.Execute(param);
        // The key is consumed even when the command cannot run, and focus goes back to the scan
        // box.
        e.Handled = true;
        SimplePanel.FocusScanBox();
    }

    private void BlockWhileCustomizing(object sender, MouseButtonEventArgs e)
    {
        // Clicks are blocked unless they come from layout chrome or from the customize button or
        // something inside it; a source that is not a Visual is always blocked while customizing.
        if (_layout?.IsCustomizing == true &&
            !LayoutPanel.IsFromLayoutChrome(e.OriginalSource) &&
            (e.OriginalSource is not Visual v ||
             (v != CustomizeButton && !CustomizeButton.IsAncestorOf(v))))
            e.Handled = true;
    }

    /// <summary>Renders this view to PNG for the layout preview.</summary>
    private byte[]? CapturePreview()
    {
        // Before layout has sized the view there is nothing to render, so no preview is produced.
        if (ActualWidth < 1 || ActualHeight < 1) return null;
        // Scale caps the width at 800 px: a 1600×900 view gives scale 0.5, a 800×450 bitmap at 48
        // DPI; views 800 px wide or narrower stay at 1.0.
        var scale = Math.Min(1.0, 800 / ActualWidth);
        var rtb = new RenderTargetBitmap(
            (int)(ActualWidth * scale), (int)(ActualHeight * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rtb.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private void OnCustomizeStarted(object? sender, EventArgs e)
    {
        if (_layout == null) return;
        // A still-loaded editor is brought to front rather than opening a second one.
        if (_editor is { IsLoaded: true })
        {
            _editor.Activate();
            return;
        }

        var owner = Window.GetWindow(this);
        _editor = new SalesLayoutEditorWindow(_layout) { Owner = owner };
        _editor.PlaceBeside(owner);
        // Clearing the field on close lets the next customize start open a fresh window.
        _editor.Closed += (_, _) => _editor = null;
        _editor.Show();
    }
}
