using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Controls;

/// <summary>
/// A colour picker for the layout designer: a small preview box showing the chosen colour, a text box
/// where a colour like #1B2A8A is typed, quick swatches and a full palette in a popup.
///
/// While you type the box keeps whatever you have written. After a short pause, on Enter or when the
/// box loses focus, the text is checked: a complete colour becomes <see cref="Value"/>, anything else
/// is marked as an error and <see cref="Value"/> is left unchanged. An empty box means "use the theme
/// colour". Escape drops what was typed and shows the current value again. A swatch applies at once.
/// </summary>
public partial class ColorField : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(ColorField),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((ColorField)d).OnValueChanged()));

    /// <summary>The quick palette under the box. Can be turned off where the box and the full palette
    /// are enough.</summary>
    public static readonly DependencyProperty ShowSwatchesProperty = DependencyProperty.Register(
        nameof(ShowSwatches), typeof(bool), typeof(ColorField), new PropertyMetadata(true,
            (d, e) => ((ColorField)d).QuickSwatches.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    /// <summary>
    /// Type the colour and stop for a moment and it lands.
    /// </summary>
    private readonly DispatcherTimer _pause;
    private bool _typing;
    private bool _committing;
    private bool _settingText;

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool ShowSwatches
    {
        get => (bool)GetValue(ShowSwatchesProperty);
        set => SetValue(ShowSwatchesProperty, value);
    }

    /// <summary>The commonest colours - one tap instead of a picker.</summary>
    public static IReadOnlyList<string> Swatches { get; } =
    [
        "#FFFFFF", "#F5F5F5", "#E5E7EB", "#9CA3AF", "#374151", "#111827", "#000000",
        "#FFF3B0", "#FFD400", "#F59E0B", "#B91C1C", "#DB2777", "#7C3AED",
        "#1B2A8A", "#1F3A5F", "#2563EB", "#E3F2FD", "#0F6E6E", "#15803D", "#DCFCE7"
    ];

    /// <summary>The full palette the picker offers - rows from pale to deep, a neutral first in each row,
    /// then red through pink.</summary>
    public static IReadOnlyList<string> Palette { get; } =
    [
        "#FFFFFF", "#FEE2E2", "#FFEDD5", "#FEF3C7", "#DCFCE7", "#CCFBF1", "#DBEAFE", "#E0E7FF", "#F3E8FF", "#FCE7F3",
        "#E5E7EB", "#FCA5A5", "#FDBA74", "#FCD34D", "#86EFAC", "#5EEAD4", "#93C5FD", "#A5B4FC", "#D8B4FE", "#F9A8D4",
        "#9CA3AF", "#EF4444", "#F97316", "#F59E0B", "#22C55E", "#14B8A6", "#3B82F6", "#6366F1", "#A855F7", "#EC4899",
        "#4B5563", "#B91C1C", "#C2410C", "#B45309", "#15803D", "#0F766E", "#1D4ED8", "#4338CA", "#7E22CE", "#BE185D",
        "#000000", "#7F1D1D", "#7C2D12", "#78350F", "#14532D", "#134E4A", "#1E3A8A", "#312E81", "#581C87", "#831843"
    ];

    public ColorField()
    {
        InitializeComponent();
        QuickSwatches.ItemsSource = Swatches;
        FullPalette.ItemsSource = Palette;

        _pause = new DispatcherTimer { Interval = NumberField.PauseBeforeCommit };
        // Stopped first so the timer fires once per pause; commits without reformat so the cursor
        // is not moved mid-typing.
        _pause.Tick += (_, _) => { _pause.Stop(); Commit(false); };

        Box.TextChanged += (_, _) => OnTyped();
        Box.PreviewKeyDown += Box_PreviewKeyDown;
        // Only commits when something was typed, so tabbing through an untouched field never flags
        // or rewrites it.
        Box.LostKeyboardFocus += (_, _) => { if (_typing) Commit(); };

        Box.ToolTip = L("UI.Layout.ColourBoxHint", "A colour like #1B2A8A - or pick one. Empty = the theme colour.");
        ClearButton.ToolTip = L("UI.Layout.UseThemeColour", "Use the theme colour");
        PaletteButton.ToolTip = L("UI.Layout.MoreColours", "More colours");
        Placeholder.Text = L("UI.Layout.ThemeDefault", "Theme default");

        ShowValue();
    }

    /// <summary>The text currently in the box.</summary>
    public string Text
    {
        get => Box.Text;
        set => Box.Text = value;
    }

    // --------------------------------------------------------------- input

    private void OnTyped()
    {
        // Text set by ShowValue is not user typing and must not start a commit.
        if (_settingText) return;
        _typing = true;
        UpdateLooks();

        // A COMPLETE colour clears the error at once; anything else waits for the pause.
        if (ErrorText.Visibility == Visibility.Visible &&
            LayoutColors.TryNormalize(Box.Text, out _))
            ShowError(false);

        // Stop then Start restarts the interval, so the commit fires only after typing has paused
        // for the full NumberField.PauseBeforeCommit.
        _pause.Stop();
        _pause.Start();
    }

    /// <summary>
    /// Change <see cref="Value"/> to what is typed - only once it is a <em>complete</em> colour (like
    /// #1B2A8A, never #1B). When it is not, nothing is changed and the box is marked as an error.
    /// An empty box means "use the theme colour".
    /// </summary>
    public void Commit(bool reformat = true)
    {
        _pause.Stop();
        if (!LayoutColors.TryNormalize(Box.Text, out var hex))
        {
            ShowError(true);
            return;
        }

        ShowError(false);

        // Set around the write so OnValueChanged treats it as this control's own change and does
        // not rewrite the box under the cursor; cleared in finally so a throwing binding cannot
        // leave it stuck.
        _committing = true;
        try
        {
            // Compared without case, so #1b2a8a over #1B2A8A is no write and no round trip through
            // a two-way binding. A null hex from TryNormalize counts as empty, the theme colour.
            if (!string.Equals(Value ?? "", hex ?? "", StringComparison.OrdinalIgnoreCase))
                Value = hex ?? "";
        }
        finally
        {
            _committing = false;
        }

        // With reformat false the box keeps the typed text, so _typing stays set and a later
        // Enter, Escape or focus loss still acts on it.
        if (reformat) ShowValue();     // Enter or leaving the box - show the canonical colour
        else UpdateLooks();            // the pause while typing - keep the cursor where it is
    }

    private void OnValueChanged()
    {
        // A write from Commit only refreshes preview and buttons; any other source (binding,
        // swatch, clear) drops the pending pause and the error and replaces the box text.
        if (_committing) { UpdateLooks(); return; }   // our own write, already shown

        _pause.Stop();
        ShowError(false);
        ShowValue();
    }

    private void ShowValue()
    {
        // Guards the programmatic write so TextChanged does not call OnTyped, which would mark the
        // box as typed and restart the pause.
        _settingText = true;
        try { Box.Text = Value ?? ""; }
        finally { _settingText = false; }

        // After showing the value nothing is pending, so losing focus no longer commits and Escape
        // has nothing to drop.
        _typing = false;
        UpdateLooks();
    }

    private void UpdateLooks()
    {
        Placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the button's space, so the box does not shift width
        // as a colour is set or cleared.
        ClearButton.Visibility = string.IsNullOrWhiteSpace(Value) ? Visibility.Hidden : Visibility.Visible;

        // Parses Value, not the box text, so the preview shows the committed colour while typing
        // is still pending.
        if (LayoutColors.TryParse(Value, out var color))
            Preview.Background = LayoutColors.Brush(color);
        else
            Preview.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");   // theme default
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit(true);
            // Selecting everything after Enter lets the next typed colour replace the whole text.
            Box.SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape drops what was typed and shows the current value again.
            if (_typing || ErrorText.Visibility == Visibility.Visible)
            {
                _pause.Stop();
                ShowError(false);
                ShowValue();
                e.Handled = true;
            }
        }
    }

    // ---------------------------------------------------------------- errors and pickers

    private void ShowError(bool show)
    {
        if (!show)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // ClearValue rather than setting values returns the border to whatever style or theme
            // supplies.
            Box.ClearValue(BorderBrushProperty);
            Box.ClearValue(BorderThicknessProperty);
            return;
        }

        ErrorText.Text = L("UI.Layout.ColourInvalid",
            "Not a colour - type it like #1B2A8A, pick one, or leave it empty for the theme colour.");
        ErrorText.Visibility = Visibility.Visible;

        Box.SetResourceReference(BorderBrushProperty, "DangerBrush");
        Box.BorderThickness = new Thickness(2);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => Value = "";

    private void Palette_Click(object sender, RoutedEventArgs e)
        => PalettePopup.IsOpen = !PalettePopup.IsOpen;

    private void Swatch_Click(object sender, RoutedEventArgs e)
    {
        // The swatch templates bind Tag to the colour string; a sender without a string Tag
        // changes nothing but still closes the popup.
        if (sender is FrameworkElement { Tag: string colour })
            Value = colour;
        PalettePopup.IsOpen = false;
    }

    private static string L(string key, string english)
    {
        var text = LocalizationService.Current?[key];
        // A missing service, missing entry or an entry echoing its key falls back to the English
        // text.
        return text == null || text == key ? english : text;
    }
}
