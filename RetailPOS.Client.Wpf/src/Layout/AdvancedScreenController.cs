/*
 * Drives the sales screen's side panel through three states (docked, a narrow rail, and an
 * overlaid flyout) and re-lays out the screen through AdvancedScreenArranger whenever the state,
 * the layout or the window size changes. The constructor wires the toggle buttons, the pin, hover
 * on the rail and leaving the side panel; these handlers all go through SetSideState, which calls
 * Arrange. OnLayoutChanged resets the state only when the stored side-panel mode changes. While
 * the layout is being customized, state requests are ignored, the panel is drawn docked, and
 * HandleKey maps Ctrl shortcuts to undo and redo.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

public sealed class AdvancedScreenController
{
    public sealed record Controls(
        Grid Root, Grid Main, FrameworkElement Side, FrameworkElement Header, Grid ItemArea,
        FrameworkElement Cards, FrameworkElement Cart, FrameworkElement Rail, Button HeaderToggle,
        TextBlock HeaderToggleIcon, Button RailToggle, TextBlock RailToggleIcon, Button RailPin, int CartRow);

    private readonly Controls _c;
    private readonly Func<SalesLayoutViewModel?> _layout;
    private readonly Func<bool> _visualGrid;
    private string? _sideMode;
    public AdvancedScreenArranger.SideState SideState { get; private set; }

    public AdvancedScreenController(Controls controls, Func<SalesLayoutViewModel?> layout, Func<bool> visualGrid)
    {
        _c = controls;
        _layout = layout;
        _visualGrid = visualGrid;
        _c.HeaderToggle.Click += (_, _) => Toggle();
        _c.RailToggle.Click += (_, _) => Toggle();
        _c.RailPin.Click += (_, _) => SetSideState(AdvancedScreenArranger.SideState.Docked);
        _c.Rail.MouseEnter += (_, _) =>
        {
            // Hover opens the flyout only in AutoHide mode and only from the rail, so a rail in
            // Collapsed mode needs a click.
            if (_sideMode == "AutoHide" && SideState == AdvancedScreenArranger.SideState.Rail)
                SetSideState(AdvancedScreenArranger.SideState.Flyout);
        };
        _c.Side.MouseLeave += OnSideMouseLeave;
        // A docked panel is not rearranged on resize; rail and flyout states are.
        _c.Root.SizeChanged += (_, _) => { if (SideState != AdvancedScreenArranger.SideState.Docked) Arrange(); };
    }

    public void OnLayoutChanged()
    {
        var mode = _layout()?.Current.Arrangement.SidePanelMode;
        // Comparing against the last seen mode keeps an open or closed panel as it is across
        // layout changes that leave the mode alone. A new mode resets the state to Rail for
        // "Collapsed" or "AutoHide" and to Docked for any other value, null included.
        if (mode != _sideMode)
        {
            _sideMode = mode;
            SideState = mode is "Collapsed" or "AutoHide"
                ? AdvancedScreenArranger.SideState.Rail : AdvancedScreenArranger.SideState.Docked;
        }
        Arrange();
    }

    /// <summary>
    /// The cycle is Docked to Rail, Rail to Flyout, and Flyout back to Rail, so toggling never
    /// re-docks; only the pin does that.
    /// </summary>
    public void Toggle() => SetSideState(SideState switch
    {
        AdvancedScreenArranger.SideState.Docked => AdvancedScreenArranger.SideState.Rail,
        AdvancedScreenArranger.SideState.Rail => AdvancedScreenArranger.SideState.Flyout,
        _ => AdvancedScreenArranger.SideState.Rail
    });

    /// <summary>Leaving an open flyout retreats after a grace period; moving INTO a menu/window
    /// opened from the flyout keeps it open.</summary>
    private async void OnSideMouseLeave(object? sender, MouseEventArgs e)
    {
        if (_sideMode != "AutoHide" || SideState != AdvancedScreenArranger.SideState.Flyout)
            return;
        // After the grace period it checks again and stays open if the state changed meanwhile,
        // the pointer is back over the panel or rail, focus is inside the panel, or any element
        // holds mouse capture.
        await Task.Delay(600);
        if (SideState != AdvancedScreenArranger.SideState.Flyout
            || _c.Side.IsMouseOver || _c.Rail.IsMouseOver || _c.Side.IsKeyboardFocusWithin || Mouse.Captured != null)
            return;
        SetSideState(AdvancedScreenArranger.SideState.Rail);
    }

    public void SetSideState(AdvancedScreenArranger.SideState state)
    {
        // Requests are dropped while customizing, which matches Arrange always drawing the panel
        // docked then.
        if (_layout()?.IsCustomizing == true) return;
        var wasFlyout = SideState == AdvancedScreenArranger.SideState.Flyout;
        SideState = state;
        Arrange();
        // The slide-in plays only on entering the flyout, not when the flyout is set again while
        // already open.
        if (state == AdvancedScreenArranger.SideState.Flyout && !wasFlyout) SlideIn();
    }

    private void SlideIn()
    {
        // A missing settings service counts as animations enabled.
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true)) return;
        // The panel starts 60 px off toward its own edge (negative when it sits at the start
        // side), then eases to 0 over 160 ms while fading in from 0.2 opacity.
        var transform = new TranslateTransform(_layout()?.Current.Arrangement.SidePanelAtStart == true ? -60 : 60, 0);
        _c.Side.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase() });
        _c.Side.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(160)));
    }

    public void Arrange()
    {
        var p = _layout();
        if (p == null) return;
        try
        {
            // While customizing the side panel is docked regardless of the stored mode.
            var state = p.IsCustomizing
                ? AdvancedScreenArranger.SideState.Docked : SideState;
            AdvancedScreenArranger.Apply(new AdvancedScreenArranger.Parts(
                _c.Root, _c.Main, _c.Side, _c.Header, _c.ItemArea, _c.ItemArea, _c.Cards, _c.Cart, _c.Rail, _c.CartRow),
                p.Current, _visualGrid(), state);
            // Each toggle shows one glyph in its "open" state and the other glyph otherwise; the
            // rail's tooltip and pin follow the flyout state.
            _c.HeaderToggleIcon.Text = state == AdvancedScreenArranger.SideState.Docked ? "\uE89F" : "\uE8A0";
            _c.RailToggleIcon.Text = state == AdvancedScreenArranger.SideState.Flyout ? "\uE89F" : "\uE8A0";
            _c.RailToggle.ToolTip = Text(state == AdvancedScreenArranger.SideState.Flyout ? "UI.Layout.SideHideTooltip" : "UI.Layout.SideShowTooltip");
            _c.RailPin.Visibility = state == AdvancedScreenArranger.SideState.Flyout ? Visibility.Visible : Visibility.Collapsed;
            _c.HeaderToggle.Visibility = p.IsCustomizing ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex) { System.Diagnostics.Trace.TraceWarning($"Screen arrangement failed: {ex.Message}"); }
    }

    /// <summary>Returns true when the key was consumed by the editor shortcuts.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        var p = _layout();
        // Escape closes an open flyout unless customizing is active.
        if (e.Key == Key.Escape && SideState == AdvancedScreenArranger.SideState.Flyout)
        {
            if (p == null || !p.IsCustomizing) { SetSideState(AdvancedScreenArranger.SideState.Rail); return e.Handled = true; }
        }
        if (p == null || !p.IsCustomizing) return false;
        // During customizing every key is marked handled, even without Ctrl, so no other handler
        // sees it.
        e.Handled = true;
        var m = Keyboard.Modifiers;
        if ((m & ModifierKeys.Control) == 0) return true;
        var shift = (m & ModifierKeys.Shift) != 0;
        // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes.
        if (e.Key == Key.Z && !shift) p.UndoCommand.Execute(null);
        else if (e.Key == Key.Y || (e.Key == Key.Z && shift)) p.RedoCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Falls back to the key itself when there is no localization service or the lookup yields
    /// null.
    /// </summary>
    private static string Text(string key) => LocalizationService.Current?[key] ?? key;
}
