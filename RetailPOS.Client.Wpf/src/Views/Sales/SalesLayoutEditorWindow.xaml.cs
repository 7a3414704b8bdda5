/*
 * Tool window that edits a SalesLayoutViewModel. It binds to the layout, follows the current
 * culture's flow direction, and closes itself when the layout leaves customization mode. Both
 * close paths share the _closingFromLayout flag. A close that the layout triggers skips Finish. A
 * close started by the user first calls Finish and is cancelled if Finish returns false. The
 * window removes its event subscriptions once it has closed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Sales;

public partial class SalesLayoutEditorWindow : Window
{
    private readonly SalesLayoutViewModel _layout;
    /// <summary>
    /// Set before any close begins, so OnClosing and the IsCustomizing handler never start a second
    /// Close. It is cleared again only when Finish refuses the close.
    /// </summary>
    private bool _closingFromLayout;

    public SalesLayoutEditorWindow(SalesLayoutViewModel layout)
    {
        InitializeComponent();
        _layout = layout;
        DataContext = layout;
        ApplyFlowDirection();
        layout.PropertyChanged += OnLayoutPropertyChanged;
        // If there is no current LocalizationService, the window keeps its default flow direction
        // and does not subscribe.
        LocalizationService.Current?.LanguageChanged += OnLanguageChanged;
        // The handlers are removed on close, so the layout and the localization service keep no
        // reference to a closed window.
        Closed += (_, _) =>
        {
            layout.PropertyChanged -= OnLayoutPropertyChanged;
            LocalizationService.Current?.LanguageChanged -= OnLanguageChanged;
        };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => ApplyFlowDirection();

    private void ApplyFlowDirection()
    {
        if (LocalizationService.Current is { } culture)
            FlowDirection = culture.FlowDirection;
    }

    /// <summary>Places the editor at the work-area edge that matches the flow direction,
    /// aligned with the owner window when the owner is not maximized.</summary>
    public void PlaceBeside(Window? owner)
    {
        var area = SystemParameters.WorkArea;
        // Height is capped at the work-area height minus 20 but never goes below MinHeight. For
        // example, with a 700-high area and a Height of 900, Height becomes 680.
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height - 20));
        // The top offset is the space left below the window minus 10, clamped to 10 through 60.
        // With an area of 700 and a Height of 680, that is 700-680-10 = 10, so Top is area.Top +
        // 10.
        Top = area.Top + Math.Max(10, Math.Min(60, area.Height - Height - 10));

        var rtl = FlowDirection == FlowDirection.RightToLeft;
        Left = rtl ? area.Right - Width - 20 : area.Left + 20;
        // A non-maximized owner anchors the editor to its own edge. In right-to-left, the editor's
        // right side sits 20 inside the owner's right edge without passing the work area. In
        // left-to-right, its left side sits 20 inside the owner's left edge, never left of the
        // work area.
        if (owner is not null && owner.WindowState != WindowState.Maximized)
            Left = rtl
                ? Math.Min(area.Right - Width, owner.Left + owner.ActualWidth - Width - 20)
                : Math.Max(area.Left, owner.Left + 20);
    }

    // Escape goes back to the start page while a panel is selected, except while
    // typing in a text field.
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _layout.SelectedPanel is not null
            && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            _layout.ShowStartCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnLayoutPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Leaving customization closes the editor.
        if (e.PropertyName == nameof(SalesLayoutViewModel.IsCustomizing)
            && !_layout.IsCustomizing && !_closingFromLayout)
        {
            // The flag is set before Close, so OnClosing does not call Finish for a close the
            // layout itself asked for.
            _closingFromLayout = true;
            Close();
        }
        else if (e.PropertyName == nameof(SalesLayoutViewModel.SelectedPanel))
        {
            // Each newly selected panel starts scrolled to the top.
            Scroller.ScrollToTop();
            // Once loaded, the editor is brought forward when a panel is picked while another
            // window has focus.
            if (_layout.SelectedPanel is not null && !IsActive && IsLoaded)
                Activate();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closingFromLayout)
            return;
        // The flag is set before Finish. If Finish turns IsCustomizing off, the property handler
        // sees the flag and does not call Close again.
        _closingFromLayout = true;
        if (!_layout.Finish())
        {
            // When Finish returns false, the window stays open and the flag is cleared, so a later
            // close attempt calls Finish again.
            e.Cancel = true;
            _closingFromLayout = false;
        }
    }
}
