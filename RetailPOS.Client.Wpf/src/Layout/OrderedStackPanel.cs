/*
 * Stacks its children top to bottom in the key order given by Order. Sequence groups the children:
 * each keyed child closes a group that also holds the unkeyed children just before it, and any
 * unkeyed children left at the end form a keyless group. The groups are sorted by their key's
 * position in Order. Measure and arrange both walk that same sequence, so sizes and positions
 * agree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// A vertical stack whose keyed children appear in the order of <see cref="Order"/>;
/// a child without a key travels with the keyed child after it.
/// </summary>
public sealed class OrderedStackPanel : Panel
{
    /// <summary>
    /// Changing Order triggers a new measure and arrange.
    /// </summary>
    public static readonly DependencyProperty OrderProperty = DependencyProperty.Register(
        nameof(Order), typeof(IReadOnlyList<string>), typeof(OrderedStackPanel),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public IReadOnlyList<string>? Order
    {
        get => (IReadOnlyList<string>?)GetValue(OrderProperty);
        set => SetValue(OrderProperty, value);
    }

    /// <summary>
    /// The children in the chosen order. Keys missing from the order follow in their own
    /// order; a child without a key that comes before any visible keyed child is left out.
    /// </summary>
    internal List<(UIElement child, bool void_)> Sequence()
    {
        // The index is each group's original position; it keeps unlisted groups and ties in
        // document order.
        var groups = new List<(string? key, List<UIElement> items, int index)>();
        var current = new List<UIElement>();

        foreach (UIElement child in InternalChildren)
        {
            current.Add(child);

            if (LayoutPanel.GetKey(child) is { } key)
            {
                groups.Add((key, current, groups.Count));
                current = new List<UIElement>();
            }
        }

        if (current.Count > 0) groups.Add((null, current, groups.Count));

        var order = Order ?? System.Array.Empty<string>();
        var ordered = groups.OrderBy(g =>
                            {
                                // A listed key ranks by its position. An unlisted key, or the
                                // keyless group, ranks as order.Count + index, so it follows every
                                // listed group. With Order ["B","A"] and children a(A), sep, b(B),
                                // the groups [a] and [sep, b] come out as sep, b, a.
                                var at = g.key is null ? -1 : order.ToList().IndexOf(g.key);
                                return at < 0 ? order.Count + g.index : at;
                            })
                            .ThenBy(g => g.index);

        var result = new List<(UIElement, bool)>();
        // Becomes true once a keyed child that is not collapsed has been emitted. An unkeyed child
        // before that point is marked void, like sep in the example. Keyed children are never
        // void.
        var more = false;

        foreach (var (key, items, _) in ordered)
        {
            foreach (var item in items)
            {
                var part = LayoutPanel.GetKey(item) is not null;
                var void_ = !part && !more;

                if (part && item.Visibility != Visibility.Collapsed) more = true;

                result.Add((item, void_));
            }
        }

        return result;
    }

    /// <summary>
    /// Void children are measured at zero size and add nothing. The others get the full width and
    /// unlimited height; the panel asks for the widest child's width and the sum of their heights.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        double width = 0, height = 0;

        foreach (var (child, void_) in Sequence())
        {
            if (void_)
            {
                child.Measure(new Size(0, 0));
                continue;
            }

            child.Measure(new Size(available.Width, double.PositiveInfinity));
            width = System.Math.Max(width, child.DesiredSize.Width);
            height += child.DesiredSize.Height;
        }

        return new Size(width, height);
    }

    /// <summary>
    /// Each child takes the full final width and its desired height at the running y. Void children
    /// get an empty rectangle at the current y.
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;

        foreach (var (child, void_) in Sequence())
        {
            if (void_)
            {
                child.Arrange(new Rect(0, y, 0, 0));
                continue;
            }

            child.Arrange(new Rect(0, y, final.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
        }

        return final;
    }
}
