/*
 * Shows drop targets over the screen while a widget is dragged, then writes the chosen place into
 * the layout. Start finds the marked dock root above the widget and asks DockPlaces for the
 * targets. It draws one tinted box per target on a canvas laid over the root panel. Move is called
 * as the pointer moves and highlights the target DockPlaces.Pick chooses. Drop is called once at
 * the end: it removes the overlay and, unless the drop is cancelled or lands on the widget's
 * present place, applies that target's change through the host's Edit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Drag-and-drop of a widget onto the places where it may be docked. The targets are
/// computed from where things really are, so the choice appears around the widget itself.
/// </summary>
public sealed class DockDrag
{
    /// <summary>
    /// Box i is drawn for place i, because Show adds them in the same order; Move relies on that
    /// pairing by index.
    /// </summary>
    private readonly SalesLayoutViewModel _host;
    private readonly FrameworkElement _root;
    private readonly IReadOnlyList<DockPlace> _places;
    private readonly Canvas _canvas = new() { IsHitTestVisible = false };
    private readonly List<Border> _boxes = new();
    /// <summary>
    /// The place last picked under the pointer, or null while the pointer is near none.
    /// </summary>
    private DockPlace? _target;

    private DockDrag(SalesLayoutViewModel host, FrameworkElement root, IReadOnlyList<DockPlace> places)
    {
        _host = host;
        _root = root;
        _places = places;
    }

    /// <summary>
    /// Returns null, and no drag begins, when no dock root is found, when that root is not a Panel
    /// the overlay can be added to, or when the widget kind has no targets.
    /// </summary>
    public static DockDrag? Start(SalesLayoutViewModel host, FrameworkElement moving, string kind)
    {
        var root = DockPlaces.RootOf(moving);
        if (root is not Panel rootPanel) return null;

        var places = DockPlaces.For(kind, moving, root, host.Current);
        if (places.Count == 0) return null;

        var drag = new DockDrag(host, root, places);
        drag.Show(rootPanel);
        return drag;
    }

    private void Show(Panel root)
    {
        // A high Z-index keeps the overlay above the other children of the root panel.
        _canvas.SetValue(Panel.ZIndexProperty, 10000);

        // In a Grid the overlay spans every row and column, so the targets cover the whole area.
        if (root is Grid grid)
        {
            // Max(1, …) because a Grid with no definitions still has one implicit row and one
            // implicit column.
            _canvas.SetValue(Grid.RowSpanProperty, System.Math.Max(1, grid.RowDefinitions.Count));
            _canvas.SetValue(Grid.ColumnSpanProperty, System.Math.Max(1, grid.ColumnDefinitions.Count));
        }

        var accent = _root.TryFindResource("PrimaryAccentBrush") as SolidColorBrush;
        var colour = accent?.Color ?? Colors.DodgerBlue;

        foreach (var place in _places)
        {
            // Falls back to the key itself when there is no localization service or the lookup
            // returns the key unchanged.
            var text = LocalizationService.Current?[place.LocKey];
            var label = text is null || text == place.LocKey ? place.LocKey : text;

            var box = new Border
            {
                Width = System.Math.Max(0, place.Bounds.Width),
                Height = System.Math.Max(0, place.Bounds.Height),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                BorderBrush = new SolidColorBrush(colour),
                Background = new SolidColorBrush(Color.FromArgb(place.IsCurrent ? (byte)28 : (byte)48,
                                                                colour.R, colour.G, colour.B)),
                Child = new TextBlock
                {
                    Text = place.IsCurrent ? "✓ " + label : label,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 2, 6, 2),
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(200, colour.R, colour.G, colour.B)),
                    Padding = new Thickness(8, 3, 8, 3)
                }
            };

            // Place bounds come from DockPlaces in the root's coordinates, so they position the
            // box directly on the overlay.
            Canvas.SetLeft(box, place.Bounds.X);
            Canvas.SetTop(box, place.Bounds.Y);

            _boxes.Add(box);
            _canvas.Children.Add(box);
        }

        root.Children.Add(_canvas);
    }

    /// <summary>A pointer moved: highlight the target it is over.</summary>
    public void Move()
    {
        // Read relative to the root, the same space the target bounds are in.
        var mouse = Mouse.GetPosition(_root);
        var target = DockPlaces.Pick(_places, mouse);

        // Nothing is restyled while the pick is unchanged, including when it stays null.
        if (ReferenceEquals(target, _target)) return;

        _target = target;

        // The picked box gets a border of 4 and full opacity. Other boxes fade to 0.55 only while
        // some target is picked; with none picked, every box is fully opaque.
        for (var i = 0; i < _places.Count; i++)
        {
            var chosen = ReferenceEquals(_places[i], _target);
            _boxes[i].BorderThickness = new Thickness(chosen ? 4 : 2);
            _boxes[i].Opacity = _target is null || chosen ? 1 : 0.55;
        }
    }

    /// <summary>Drop (or cancel): place the widget and remove the targets.</summary>
    public void Drop(bool cancel = false)
    {
        // The overlay is removed before any other check, so a cancelled or empty drop still clears
        // the targets.
        if (_canvas.Parent is Panel panel) panel.Children.Remove(_canvas);

        // Dropping on the place marked current leaves the layout as it is.
        if (cancel || _target is null || _target.IsCurrent) return;

        var target = _target;
        _host.Edit(null, () => target.Apply(_host.Current));
    }
}
