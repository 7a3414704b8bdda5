/*
 * Works out where a widget may be docked, as rectangles in the dock root's coordinates. Each
 * DockPlace carries a localization key, whether it is the widget's present place, and an action
 * that writes the choice into a SalesLayout. For chooses the rectangles by widget kind from the
 * bounds of the widget's visual parent. Pick maps a pointer position to one place. BoundsIn and
 * RootOf are the coordinate and tree helpers that DockDrag uses as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RetailPOS.Client.Wpf.Layout;

public static class DockPlaces
{
    /// <summary>
    /// The area is the bounds of the moving widget's visual parent, or of the root when it has no
    /// FrameworkElement parent. Under right-to-left flow the start side is on the right, so the
    /// start and end labels swap their Left/Right suffix.
    /// </summary>
    public static IReadOnlyList<DockPlace> For(string kind, FrameworkElement moving,
                                               FrameworkElement root, SalesLayout layout)
    {
        var container = VisualTreeHelper.GetParent(moving) as FrameworkElement ?? root;
        var area = BoundsIn(container, root);
        var rtl = root.FlowDirection == FlowDirection.RightToLeft;
        string StartLabel(string what) => "UI.Layout.Dock." + what + (rtl ? "Right" : "Left");
        string EndLabel(string what) => "UI.Layout.Dock." + what + (rtl ? "Left" : "Right");

        var arrangement = layout.Arrangement;
        var simple = layout.Simple;
        // Both sizes are capped. For an 800×1000 area, the band is min(160, 120) = 120 high and
        // the side strips are min(240, 220) = 220 wide.
        var bandHeight = System.Math.Min(area.Height * 0.2, 120);
        var sideWidth = System.Math.Min(area.Width * 0.24, 220);

        // Most kinds get two targets from Sides or TopBottom, each marked current from the stored
        // flag. For item groups there are three targets: the top band sits between the two side
        // strips, so for a width of 1000 it starts 220 in and is 560 wide. Its current flag is an
        // exact string match, so a stored value other than the three leaves none marked. An
        // unknown kind yields no targets.
        return kind switch
        {
            "SidePanel" => Sides(area, 0.30,
                StartLabel("Side"), EndLabel("Side"),
                arrangement.SidePanelAtStart,
                l => l.Arrangement.SidePanelAtStart = true,
                l => l.Arrangement.SidePanelAtStart = false),

            "Header" => TopBottom(area, 0.25,
                "UI.Layout.Dock.HeaderTop", "UI.Layout.Dock.HeaderBottom",
                !arrangement.HeaderAtBottom,
                l => l.Arrangement.HeaderAtBottom = false,
                l => l.Arrangement.HeaderAtBottom = true),

            "ProductCards" => TopBottom(area, 0.50,
                "UI.Layout.Dock.CardsTop", "UI.Layout.Dock.CardsBottom",
                !arrangement.CartAboveCards,
                l => l.Arrangement.CartAboveCards = false,
                l => l.Arrangement.CartAboveCards = true),

            "SimpleCart" => Sides(area, 0.30,
                StartLabel("Cart"), EndLabel("Cart"),
                !simple.CartAtEnd,
                l => l.Simple.CartAtEnd = false,
                l => l.Simple.CartAtEnd = true),

            "SimpleToolbar" => TopBottom(area, 0.2,
                "UI.Layout.Dock.KeysTop", "UI.Layout.Dock.KeysBottom",
                !simple.ToolbarAtBottom,
                l => l.Simple.ToolbarAtBottom = false,
                l => l.Simple.ToolbarAtBottom = true),

            "SimpleSearch" => TopBottom(area, 0.2,
                "UI.Layout.Dock.ScanTop", "UI.Layout.Dock.ScanBottom",
                !simple.SearchAtBottom,
                l => l.Simple.SearchAtBottom = false,
                l => l.Simple.SearchAtBottom = true),

            "SimpleCategories" => new[]
            {
                new DockPlace(new Rect(area.X + sideWidth, area.Y,
                                       System.Math.Max(0, area.Width - 2 * sideWidth), bandHeight),
                              "UI.Layout.Dock.CategoriesTop",
                              simple.CategoriesPlace == "Top",
                              l => l.Simple.CategoriesPlace = "Top"),
                new DockPlace(new Rect(area.X, area.Y, sideWidth, area.Height),
                              StartLabel("Categories"),
                              simple.CategoriesPlace == "Start",
                              l => l.Simple.CategoriesPlace = "Start"),
                new DockPlace(new Rect(area.Right - sideWidth, area.Y, sideWidth, area.Height),
                              EndLabel("Categories"),
                              simple.CategoriesPlace == "End",
                              l => l.Simple.CategoriesPlace = "End")
            },

            "Section" => Sections(moving, container, root),

            _ => System.Array.Empty<DockPlace>()
        };
    }

    /// <summary>
    /// For the side panel's sections: a lane above the first, between each two and below
    /// the last. The lanes are computed from the panes as they really are, so the target
    /// appears around them.
    /// </summary>
    private static IReadOnlyList<DockPlace> Sections(
        FrameworkElement moving, FrameworkElement container, FrameworkElement root)
    {
        // No targets unless the moving section has a key and its parent is a Panel.
        var key = LayoutPanel.GetKey(moving);
        if (key is null || container is not Panel stack) return System.Array.Empty<DockPlace>();

        // Only visible children with a known section key count. They are sorted by their actual
        // top on screen, not by child order, so the lanes follow what is drawn.
        var order = stack.Children.OfType<FrameworkElement>()
            .Where(c => c.IsVisible && LayoutPanel.GetKey(c) is { } k
                        && SidePanelSections.All.Contains(k))
            .Select(c => (key: LayoutPanel.GetKey(c)!, bounds: BoundsIn(c, root)))
            .OrderBy(c => c.bounds.Top)
            .ToList();

        // With fewer than two sections there is nothing to reorder.
        if (order.Count < 2) return System.Array.Empty<DockPlace>();

        var places = new List<DockPlace>();
        // The moving section's position in that sorted list, or -1 if it is not among them.
        var index = order.FindIndex(c => c.key == key);

        // There is one lane more than there are sections. Lane i lies on the top edge of section
        // i, and the last lane lies on the bottom edge of the last section. Each lane takes its
        // left edge and width from that section, or from the last one.
        for (var lane = 0; lane <= order.Count; lane++)
        {
            var top = lane < order.Count ? order[lane].bounds.Top : order[^1].bounds.Bottom;
            var left = order[System.Math.Min(lane, order.Count - 1)].bounds.X;
            var width = order[System.Math.Min(lane, order.Count - 1)].bounds.Width;
            // The section the lane sits above is passed as the one to move before; null for the
            // final lane.
            var before = lane < order.Count ? order[lane].key : null;
            // The lanes just above and just below the moving section both keep it where it is.
            // With three sections and the moving one at index 1, lanes 1 and 2 are current, and
            // lanes 0 and 3 move it.
            var current = lane == index || lane == index + 1;

            // Each lane is a 28-high strip centred on the boundary it marks.
            places.Add(new DockPlace(
                new Rect(left, top - 14, width, 28),
                "UI.Layout.Dock.SectionHere",
                current,
                l => l.Arrangement.MoveSection(key, before)));
        }

        return places;
    }

    private static IReadOnlyList<DockPlace> Sides(Rect area, double share,
                                                  string startLabel, string endLabel,
                                                  bool atStart,
                                                  Action<SalesLayout> toStart,
                                                  Action<SalesLayout> toEnd)
    {
        // Two full-height strips, each share × width, at the physical left and right edges. The
        // labels carry the right-to-left swap.
        var width = area.Width * share;
        return new[]
        {
            new DockPlace(new Rect(area.X, area.Y, width, area.Height),
                          startLabel, atStart, toStart),
            new DockPlace(new Rect(area.Right - width, area.Y, width, area.Height),
                          endLabel, !atStart, toEnd)
        };
    }

    private static IReadOnlyList<DockPlace> TopBottom(Rect area, double share,
                                                      string topLabel, string bottomLabel,
                                                      bool atTop,
                                                      Action<SalesLayout> toTop,
                                                      Action<SalesLayout> toBottom)
    {
        // Two full-width strips, each share × height. With 0.50 the two halves meet exactly in the
        // middle.
        var height = area.Height * share;
        return new[]
        {
            new DockPlace(new Rect(area.X, area.Y, area.Width, height),
                          topLabel, atTop, toTop),
            new DockPlace(new Rect(area.X, area.Bottom - height, area.Width, height),
                          bottomLabel, !atTop, toBottom)
        };
    }

    /// <summary>
    /// The target under the cursor, or failing that the nearest one within reach.
    /// </summary>
    public static DockPlace? Pick(IReadOnlyList<DockPlace> places, Point mouse, double reach = 60)
    {
        // Among the targets that contain the point, the smallest by area wins, so a small target
        // inside a larger one can still be chosen.
        var under = places.Where(p => p.Bounds.Contains(mouse))
                          .OrderBy(p => p.Bounds.Width * p.Bounds.Height)
                          .FirstOrDefault();
        if (under is not null) return under;

        // Otherwise the nearest target whose edge is within reach (60 by default) is chosen. The
        // cast to nullable makes an empty result null instead of a default tuple.
        return places.Select(p => (place: p, distance: Distance(p.Bounds, mouse)))
                     .Where(p => p.distance <= reach)
                     .OrderBy(p => p.distance)
                     .Select(p => (DockPlace?)p.place)
                     .FirstOrDefault();
    }

    /// <summary>
    /// Distance from the point to the rectangle's edge, or 0 inside it. With left 100, right 200
    /// and x 250, dx = max(max(-150, 0), 50) = 50.
    /// </summary>
    private static double Distance(Rect r, Point p)
    {
        var dx = System.Math.Max(System.Math.Max(r.Left - p.X, 0), p.X - r.Right);
        var dy = System.Math.Max(System.Math.Max(r.Top - p.Y, 0), p.Y - r.Bottom);
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Bounds of an element in the coordinates of an ancestor.</summary>
    public static Rect BoundsIn(FrameworkElement element, FrameworkElement root)
    {
        // TransformToAncestor throws InvalidOperationException when root is not an ancestor of the
        // element. The fallback is the whole root area at its origin.
        try
        {
            return element.TransformToAncestor(root)
                          .TransformBounds(new Rect(element.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return new Rect(root.RenderSize);
        }
    }

    /// <summary>
    /// Walks up the visual tree, starting with the element itself, to the first FrameworkElement
    /// marked as a dock root. Returns null if none is marked.
    /// </summary>
    public static FrameworkElement? RootOf(DependencyObject element)
    {
        for (var parent = element; parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement f && LayoutPanel.GetDockRoot(f)) return f;
        }

        return null;
    }
}
