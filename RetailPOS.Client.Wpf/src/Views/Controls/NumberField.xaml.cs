using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RetailPOS.Client.Wpf.Layout;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Controls;

/// <summary>
/// A number typed in plain - a box, and a gentle message underneath it when the number
/// will not work.
///
/// You type, you are not policed: any digits are allowed while you are mid-way through
/// a number, and the box is only checked against the limit once you pause or leave it.
/// The parsing and stepping rules belong to <see cref="NumberInput"/>; this class is
/// the part that keeps the box responsive, so the number is never swallowed while
/// somebody is still typing it.
/// </summary>
public partial class NumberField : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(NumberField),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((NumberField)d).OnValueChanged()));

    public static readonly DependencyProperty LimitProperty =
        DependencyProperty.Register(
            nameof(Limit), typeof(NumberLimit), typeof(NumberField),
            new PropertyMetadata(new NumberLimit(0, 1000, 1, null, 0, null), (d, _) => ((NumberField)d).OnLimitChanged()));

    public static readonly DependencyProperty ShowSteppersProperty =
        DependencyProperty.Register(
            nameof(ShowSteppers), typeof(bool), typeof(NumberField),
            new PropertyMetadata(true, (d, _) => ((NumberField)d).UpdateChrome()));

    /// <summary>True while the box holds a number that does not work.</summary>
    public static readonly DependencyProperty IsInvalidProperty =
        DependencyProperty.Register(
            nameof(IsInvalid), typeof(bool), typeof(NumberField), new PropertyMetadata(false));

    /// <summary>
    /// How long the box waits after you stop typing before it checks the number.
    ///
    /// Kept at a single place rather than buried in a handler: the pause is a UI choice,
    /// not part of the rule, so a test can set it to zero to avoid waiting.
    /// </summary>
    public static TimeSpan PauseBeforeCommit { get; set; } = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// One timer is shared by every keystroke; restarting it on each one means only the last pause
    /// ever commits.
    /// </summary>
    private readonly DispatcherTimer _pause;
    private bool _typing;
    private bool _committing;  // we are the ones writing Value back - do not reformat then
    private bool _settingText;

    public NumberField()
    {
        InitializeComponent();

        // The pause is a single timer reused for every keystroke, so there is never more
        // than one value waiting to be checked.
        _pause = new DispatcherTimer { Interval = PauseBeforeCommit };
        // A pause commits without reformatting, so the text stays as typed while the box still has
        // focus.
        _pause.Tick += (_, _) => { _pause.Stop(); Commit(reformat: false); };

        Box.TextChanged += (_, _) => OnTyped();
        Box.PreviewKeyDown += Box_PreviewKeyDown;
        // Leaving the box commits only if something was typed since the last shown value, so
        // tabbing through does not rewrite the text.
        Box.LostKeyboardFocus += (_, _) => { if (_typing) Commit(); };
        Box.PreviewMouseWheel += Box_PreviewMouseWheel;
        Box.GotKeyboardFocus += (_, _) => Box.SelectAll();

        IsEnabledChanged += (_, _) => UpdateChrome();

        // Tooltips, steppers and placeholder are set once here because the limit callback fires
        // only on a change, not for the default limit.
        OnLimitChanged();
        ShowValue();
    }

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public NumberLimit Limit
    {
        get => (NumberLimit)GetValue(LimitProperty);
        set => SetValue(LimitProperty, value);
    }

    public bool ShowSteppers
    {
        get => (bool)GetValue(ShowSteppersProperty);
        set => SetValue(ShowSteppersProperty, value);
    }

    public bool IsInvalid
    {
        get => (bool)GetValue(IsInvalidProperty);
        private set => SetValue(IsInvalidProperty, value);
    }

    /// <summary>What is in the box right now, whether or not it has been checked.</summary>
    public string Text
    {
        get => Box.Text;
        set => Box.Text = value;
    }

    // =============================================================== typing ===

    private void OnTyped()
    {
        // Writing the box from code also raises TextChanged; without this guard a shown value
        // would count as typing and restart the pause.
        if (_settingText)
            return;

        _typing = true;
        // The error is only cleared here, never raised: a bad number stays marked until a pause,
        // leaving or Enter checks it again.
        UpdatePlaceholder();

        // A number that does not work is not wiped out while you have more to say - it is
        // just marked, and the mark goes as soon as the box holds something that works.
        if (IsInvalid && NumberInput.Parse(Box.Text, Limit, out _) is NumberState.Empty or NumberState.Valid)
            ShowError(null);

        _pause.Stop();
        // The interval is re-read on every keystroke, so a change to PauseBeforeCommit takes
        // effect at the next key.
        _pause.Interval = PauseBeforeCommit;
        _pause.Start();
    }

    /// <summary>
    /// Checks what is in the box and, if it works, writes it into <see cref="Value"/>.
    /// If it does not, the old number is kept and the message is shown.
    /// </summary>
    public void Commit(bool reformat = true)
    {
        _pause.Stop();

        // An invalid state returns before the value is touched, so Value keeps the last number
        // that worked and the typed text stays for correction.
        var state = NumberInput.Parse(Box.Text, Limit, out var v);
        switch (state)
        {
            case NumberState.Empty:
                SetValueFromBox(null);
                break;

            case NumberState.Valid:
                SetValueFromBox(v);
                break;

            default:
                ShowError(state);
                return;
        }

        ShowError(null);
        // Only reformat the box when the user has left it (click away, Enter), not on a pause.
        if (reformat) ShowValue();
    }

    private void SetValueFromBox(double? value)
    {
        // The flag tells OnValueChanged this write came from the box, so it skips ShowValue and
        // does not overwrite the text mid-typing.
        _committing = true;
        try
        {
            // Writing only on a real change avoids a binding round-trip when the number typed
            // equals the one held.
            if (Value != value)
                Value = value;
        }
        finally
        {
            _committing = false;
        }
    }

    private void OnValueChanged()
    {
        UpdateChrome();
        // UpdateChrome runs before this check so the stepper and reset buttons follow even the
        // values the box wrote itself.
        if (_committing)
            return;           // we wrote it ourselves - the box already says this

        // Changed from outside (a reset, a suggestion, the binding) - show it, and
        // forget any number that was being typed.
        _pause.Stop();
        ShowError(null);
        ShowValue();
    }

    private void ShowValue()
    {
        _settingText = true;
        try { Box.Text = Value.HasValue ? NumberLimit.Format(Value.Value) : ""; }
        finally { _settingText = false; }

        // After the box shows the held value there is nothing pending, so leaving the box will not
        // commit again.
        _typing = false;
        UpdatePlaceholder();
    }

    // ============================================================== keyboard ===

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Commit();
                Box.SelectAll();
                e.Handled = true;       // Enter checks the number, it is not "next field"
                break;

            case Key.Escape:
                // Escape is left unhandled when nothing is pending, so it can still reach the
                // view, for example to close a dialog.
                if (_typing || IsInvalid)
                {
                    // Throw away what was typed and show the number that holds.
                    _pause.Stop();
                    ShowError(null);
                    ShowValue();
                    Box.SelectAll();
                    e.Handled = true;
                }
                break;

            case Key.Up:
                StepBy(+1);
                e.Handled = true;
                break;

            case Key.Down:
                StepBy(-1);
                e.Handled = true;
                break;
        }
    }

    private void Box_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only when you are turning it - not scrolling over the number to see the page.
        if (!Box.IsKeyboardFocused)
            return;

        StepBy(e.Delta > 0 ? +1 : -1);
        e.Handled = true;
    }

    // ============================================================ steppers ===

    private void Up_Click(object sender, RoutedEventArgs e) => StepBy(+1);
    private void Down_Click(object sender, RoutedEventArgs e) => StepBy(-1);

    public void StepBy(int direction)
    {
        // Step from what is showing - the box, if it has a number that works, else the value.
        var from = NumberInput.Parse(Box.Text, Limit, out var v) == NumberState.Valid ? v : Value;

        Value = NumberInput.Step(from, direction, Limit);

        _pause.Stop();
        ShowError(null);
        ShowValue();
    }

    // ====================================================== back to standard ===

    /// <summary>
    /// Goes back to the standard: an empty value means the standard.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Null is the standard; the placeholder then shows the standard number, or the word for it
        // when none is set.
        Value = null;
        _pause.Stop();
        ShowError(null);
        ShowValue();
    }

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        var suggestions = Limit.Suggestions;
        if (suggestions is not { Count: > 0 })
            return;

        SuggestList.ItemsSource = suggestions.Select(NumberLimit.Format).ToList();
        // The current value is matched as formatted text, so it is only preselected when it
        // formats the same as a suggestion.
        SuggestList.SelectedItem = Value is { } v ? NumberLimit.Format(v) : null;
        SuggestPopup.IsOpen = true;
        SuggestList.Focus();

        if (SuggestList.SelectedItem is { } selected)
            SuggestList.ScrollIntoView(selected);
    }

    private void SuggestList_Pick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is string text)
            Pick(text);
    }

    private void SuggestList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SuggestList.SelectedItem is string text)
        {
            Pick(text);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SuggestPopup.IsOpen = false;
            Box.Focus();
            e.Handled = true;
        }
    }

    private void Pick(string text)
    {
        SuggestPopup.IsOpen = false;
        // A suggestion that fails the limit is dropped quietly and the held value is shown again.
        if (NumberInput.Parse(text, Limit, out var v) == NumberState.Valid)
            Value = v;
        ShowError(null);
        ShowValue();
    }

    // =============================================================== limit ===

    private void OnLimitChanged()
    {
        var limit = Limit;

        var empty = limit.Standard is { } standard
            ? string.Format(L("UI.Layout.StandardIs", "Empty = standard ({0})."), NumberLimit.Format(standard))
            : L("UI.Layout.EmptyIsStandardShort", "Empty = standard.");

        Box.ToolTip =
            $"{string.Format(L("UI.Layout.RangeHint", "From {0}."), limit.RangeText)} {empty} {L("UI.Layout.NumberKeysHint", "Enter to apply, ↑↓ to step.")}";

        UpButton.ToolTip = DownButton.ToolTip = string.Format(L("UI.Layout.RangeHint", "From {0}."), limit.RangeText);
        ResetButton.ToolTip = L("UI.Layout.BackToStandard", "Back to standard");
        SuggestButton.ToolTip = L("UI.Layout.CommonSizes", "Common sizes");

        UpdateChrome();
        UpdatePlaceholder();
    }

    /// <summary>
    /// Re-reads ShowSteppers, the limit and the value, and shows or hides what goes with
    /// them. The one place this is decided - set the value from code, move the limit, or
    /// disable the control, and the buttons still know where they stand.
    /// </summary>
    private void UpdateChrome()
    {
        UpButton.Visibility = DownButton.Visibility =
            ShowSteppers ? Visibility.Visible : Visibility.Collapsed;

        SuggestButton.Visibility = Limit.Suggestions is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;

        // "Back to standard" only when a number has been written - an empty box already
        // IS the standard. Hidden rather than collapsed, so the box does not jump.
        ResetButton.Visibility = Value is null
            ? Visibility.Hidden
            : Visibility.Visible;

        if (Value is { } v)
        {
            // With a value at Max the up button disables, at Min the down button; with no value
            // both stay on because a step starts from nothing.
            UpButton.IsEnabled = v < Limit.Max;
            DownButton.IsEnabled = v > Limit.Min;
        }
        else
        {
            UpButton.IsEnabled = DownButton.IsEnabled = true;
        }
    }

    private void UpdatePlaceholder()
    {
        Placeholder.Text = Limit.Standard is { } standard
            ? NumberLimit.Format(standard)
            : L("UI.Layout.Standard", "Standard");
        Placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ============================================================== message ===

    private void ShowError(NumberState? state)
    {
        IsInvalid = state is not null;

        if (state is null)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            Box.ClearValue(Control.BorderBrushProperty);
            Box.ClearValue(Control.BorderThicknessProperty);
            return;
        }

        ErrorText.Text = string.Format(L("UI.Layout.RangeInvalid", "Use a number from {0}, or leave it empty for standard."), Limit.RangeText);
        ErrorText.Visibility = Visibility.Visible;
        Box.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
        Box.BorderThickness = new Thickness(2);
    }

    // The localization service may be missing in the designer and in tests; a whole control
    // should still open when one hint did not translate.
    private static string L(string key, string english)
    {
        // A lookup that returns its own key counts as untranslated, so the English text is shown
        // instead.
        var value = LocalizationService.Current?[key];
        return value is null ||value == key ? english : value;
    }
}
