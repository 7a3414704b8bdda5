/*
 * Puts editing controls over one element of the Sales screen. A keyed adorner gets a gear button
 * that sends its key to the host's edit-panel command, plus an outline that is solid when that
 * panel is selected. An adorner with an edge gets a drag thumb. The thumb's drag events go to the
 * host in the order begin, one or more deltas, then end, and each delta turns the pointer position
 * into a share. Both controls live in one visual collection, and they are sized and placed from
 * the adorned element's rendered size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Decorates one part of the Sales screen with a gear in its corner and, for the panel split lines,
/// a drag handle.
/// </summary>
public sealed class LayoutAdorner : System.Windows.Documents.Adorner
{
    private const double HandleThickness = 8.0;

    /// <summary>
    /// The gear and handle render and receive input only because the overrides of
    /// VisualChildrenCount and GetVisualChild expose this collection.
    /// </summary>
    private readonly System.Windows.Media.VisualCollection _children;
    private readonly SalesLayoutViewModel _host;
    private readonly string? _key;
    private readonly Button? _gear;
    private readonly Thumb? _handle;
    private readonly string? _edge;

    public LayoutAdorner(FrameworkElement adorned, SalesLayoutViewModel host, string? key, string? edge) : base(adorned)
    {
        _host = host;
        _key = key;
        _edge = edge;
        _children = new System.Windows.Media.VisualCollection(this);

        if (key is not null)
        {
            var gear = new Button
            {
                Content = "⚙", FontSize = 13, Width = 24, Height = 22, Padding = new Thickness(0), Cursor = Cursors.Hand,
                ToolTip = RetailPOS.Client.Wpf.Services.LocalizationService.Current?["UI.Layout.GearTooltip"] ?? "Change how this panel looks",
                Opacity = 0.9, Command = host.EditPanelCommand, CommandParameter = key,
            };
            // Accent-filled button: DynamicResource, so the button follows the active skin.
            gear.SetResourceReference(StyleProperty, "PrimaryButton");
            _gear = gear;
            _children.Add(_gear);
        }

        if (edge is not null)
        {
            // Any edge other than "RightPanel" gets the vertical cursor and bottom placement, but
            // OnDrag acts only on "RightPanel" or "ProductArea".
            _handle = new Thumb
            {
                Cursor = edge == "RightPanel" ? Cursors.SizeWE : Cursors.SizeNS,
                ToolTip = RetailPOS.Client.Wpf.Services.LocalizationService.Current?["UI.Layout.DragTooltip"] ?? "Drag to resize",
                Template = HandleTemplate(),
            };
            // The host is told when a drag begins and ends, so it can treat the deltas between
            // them as one drag.
            _handle.DragStarted += (_, _) => _host.BeginDrag();
            _handle.DragDelta += (_, _) => OnDrag();
            _handle.DragCompleted += (_, _) => _host.EndDrag();
            _children.Add(_handle);
        }

        IsHitTestVisible = true;
    }

    private static ControlTemplate HandleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        // Dynamic, so picking another skin recolours the handle.
        border.SetResourceReference(Border.BackgroundProperty, "PrimaryAccentBrush");
        border.SetValue(OpacityProperty, 0.75);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }

    /// <summary>
    /// Turns the pointer position in the grid that holds the adorned part into the right panel's share
    /// of the width or the product area's share of the height.
    /// </summary>
    private void OnDrag()
    {
        // The drag does nothing unless the adorned element sits directly in a Grid.
        if (VisualTreeHelper.GetParent(AdornedElement) is not Grid grid)
        {
            return;
        }
        var pointer = Mouse.GetPosition(grid);
        if (_edge == "RightPanel")
        {
            var width = grid.ActualWidth - 12;
            if (width <= 0)
            {
                return;
            }
            var right = grid.ActualWidth - pointer.X - 6;
            // The cap leaves 480 units for the rest of the row, but never falls below
            // MinRightShare. Example: width 1000 and pointer X 700 in a grid 1012 wide give right
            // = 306, so the share is 0.306 and the cap is 0.52. Below a width of about 585, the
            // cap is MinRightShare. No lower bound is applied here.
            var max = Math.Max(SalesLayout.MinRightShare, 1 - 480.0 / width);
            _host.SetRightPanelShare(Math.Min(right / width, max));
        }
        else if (_edge == "ProductArea")
        {
            // The fifth row keeps its height, so what is dragged is the split of the rest of the column.
            var strip = grid.RowDefinitions.Count > 4 ? grid.RowDefinitions[4].ActualHeight : 0;
            var height = grid.ActualHeight - strip;
            if (height <= 0)
            {
                return;
            }
            // Example: a grid 800 tall with a 100-tall fifth row and pointer Y 350 gives 350 / 700
            // = 0.5. The value is passed on unclamped.
            _host.SetProductAreaShare(pointer.Y / height);
        }
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    protected override Size MeasureOverride(Size constraint)
    {
        foreach (var child in _children)
        {
            ((UIElement)child).Measure(constraint);
        }
        // The adorner always claims the adorned element's size, whatever the constraint is.
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = AdornedElement.RenderSize;
        // The gear is 24 by 22 and sits 2 in from the top-right corner. Math.Max keeps it from
        // moving past the left edge on elements narrower than 26.
        _gear?.Arrange(new Rect(Math.Max(0, size.Width - 26), 2, 24, 22));
        if (_handle is not null)
        {
            if (_edge == "RightPanel")
            {
                // The handle is 80 long and centred on the edge it resizes: outside the left side
                // for the right panel, and straddling the bottom for the product area.
                _handle.Arrange(new Rect(-HandleThickness - 2, size.Height / 2 - 40, HandleThickness, 80));
            }
            else
            {
                _handle.Arrange(new Rect(size.Width / 2 - 40, size.Height - HandleThickness / 2 + 2, 80, HandleThickness));
            }
        }
        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_key is null)
        {
            return;
        }
        // If the skin brush cannot be found, DodgerBlue is used.
        var accent = (TryFindResource("PrimaryAccentBrush") as Brush) ?? Brushes.DodgerBlue;
        var selected = _host.SelectedPanel?.Key == _key;
        var pen = new Pen(accent, selected ? 3 : 1.5)
        {
            DashStyle = selected ? DashStyles.Solid : DashStyles.Dash,
        };
        var size = AdornedElement.RenderSize;
        // The outline is inset by 1, and Math.Max stops a zero-sized element from producing a
        // negative rectangle.
        dc.DrawRectangle(null, pen, new Rect(1, 1, Math.Max(0, size.Width - 2), Math.Max(0, size.Height - 2)));
    }
}
