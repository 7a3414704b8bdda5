/*
 * Shows a TextBox's Tag string as a faint italic hint while the box is empty and visible. The hint
 * is drawn in an adorner, so the box's template and Text are never touched. Each relevant event of
 * the box reruns Refresh, which compares the current state with the adorner present in the box's
 * adorner layer. It adds a HintAdorner when one is needed, removes it when not, and otherwise just
 * redraws it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// Draws the Tag text inside an empty, visible TextBox, leaving Tag untouched for every
/// control that does not enable this behavior.
/// </summary>
public static class TagPlaceholder
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TagPlaceholder),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box || e.NewValue is not true)
            return;

        // Loaded matters because the adorner layer is usually found only once the box is in a tree
        // with an AdornerDecorator.
        box.Loaded += (_, _) => Refresh(box);
        box.TextChanged += (_, _) => Refresh(box);
        box.GotKeyboardFocus += (_, _) => Refresh(box);
        box.LostKeyboardFocus += (_, _) => Refresh(box);
        box.IsVisibleChanged += (_, _) => Refresh(box);
    }

    private static void Refresh(TextBox box)
    {
        // Without an adorner layer above the box there is nowhere to draw, so nothing happens
        // until a later event.
        var layer = AdornerLayer.GetAdornerLayer(box);
        if (layer is null)
            return;

        var existing = layer.GetAdorners(box)?.OfType<HintAdorner>().FirstOrDefault();
        // A whitespace-only Tag counts as no hint, and any text at all, even spaces, hides it.
        var wanted = box.Tag is string tag && !string.IsNullOrWhiteSpace(tag) && string.IsNullOrEmpty(box.Text)
            && box.IsVisible;

        if (wanted && existing is null)
        {
            layer.Add(new HintAdorner(box));
        }
        else if (!wanted && existing is not null)
        {
            layer.Remove(existing);
        }
        else
        {
            // When the wanted state already matches, an existing hint is just repainted. When none
            // exists and none is wanted, nothing happens.
            existing?.InvalidateVisual();
        }
    }

    private sealed class HintAdorner : Adorner
    {
        private readonly TextBlock _text;

        public HintAdorner(TextBox box) : base(box)
        {
            // Clicks pass through the hint to the TextBox underneath.
            IsHitTestVisible = false;

            // Tag, font and margins are copied once here, so later changes only appear after the
            // adorner is removed and re-added. For example, Padding 4 with border 1 gives a left
            // margin of 4 + 1 + 2 = 7.
            _text = new TextBlock
            {
                Text = box.Tag as string ?? string.Empty,
                FontStyle = FontStyles.Italic,
                FontFamily = box.FontFamily,
                FontSize = box.FontSize,
                Opacity = 0.75,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(
                    box.Padding.Left + box.BorderThickness.Left + 2,
                    0,
                    box.Padding.Right + box.BorderThickness.Right + 2,
                    0),
                IsHitTestVisible = false
            };

            // A resource reference rather than a fixed brush, so the hint follows theme changes to
            // TextSecondaryBrush.
            _text.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            AddVisualChild(_text);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _text;

        /// <summary>
        /// The adorner takes exactly the box's rendered size, so the centered hint lines up with
        /// the box's content area.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            _text.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _text.Arrange(new Rect(AdornedElement.RenderSize));
            return finalSize;
        }
    }
}
