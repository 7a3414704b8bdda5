using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using RetailPOS.Client.Wpf.Layout;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// Applies the ADVANCED screen's layout options (<see cref="ArrangementOptions"/>).
/// Pure UI / view work that lives only on the ADVANCED screen.
///
/// The panel can be docked, reduced to a thin rail, or shown as an overlay over the
/// main side. All geometry for those states lives in <see cref="Apply"/>.
/// </summary>
public static class AdvancedScreenArranger
{
    /// <summary>The width the side panel keeps relative to the main area.</summary>
    public const double StandardSideWidth = 420;

    /// <summary>The side panel never shrinks below the width its own cards need.</summary>
    public const double MinSideWidth = 260;

    /// <summary>The main screen always keeps at least this much room.</summary>
    public const double MinMainWidth = 480;

    /// <summary>The width of the thin bar the panel collapses to in Rail mode.</summary>
    public const double RailWidth = 64;

    /// <summary>Everything the screen arrangement touches, passed in so this stays geometry-only.</summary>
    public sealed record Parts(
        Grid Root, Grid Main, FrameworkElement Side, FrameworkElement Header,
        FrameworkElement Content, Grid ItemArea, FrameworkElement Cards, FrameworkElement Cart,
        FrameworkElement? Rail = null, int CartRow = 3);

    public enum SideState { Docked, Rail, Flyout }

    public static void Apply(Parts p, SalesLayout layout, bool visualGrid, SideState side = SideState.Docked)
    {
        var options = layout.Arrangement;
        // The side and main areas take the outer columns 0 and 2 and always swap together. Column
        // 1 is never assigned here.
        var sideCol = options.SidePanelAtStart ? 0 : 2;
        var mainCol = 2 - sideCol;
        Grid.SetColumn(p.Main, mainCol);

        // What the side looks like in each state:
        //   Docked — the panel column.
        //   Rail   — a thin bar column; the panel itself is hidden.
        //   Flyout — a thin bar column; the panel floats over the whole main side.
        var sideColumn = p.Root.ColumnDefinitions[sideCol];
        var mainColumn = p.Root.ColumnDefinitions[mainCol];
        // The main column takes everything left over and never shrinks below its floor.
        mainColumn.Width = new GridLength(1, GridUnitType.Star);
        mainColumn.MinWidth = MinMainWidth;
        // The share becomes a star weight against main's 1 star. For example, a share of 0.3 gives
        // 0.3/0.7 ≈ 0.43*, so the side ends up with 30% of the star space.
        var dockedWidth = layout.RightPanelShare is { } share
            ? new GridLength(share / (1 - share), GridUnitType.Star)
            : new GridLength(StandardSideWidth);

        if (side == SideState.Docked)
        {
            Grid.SetColumn(p.Side, sideCol);
            Grid.SetColumnSpan(p.Side, 1);
            Panel.SetZIndex(p.Side, 0);
            // Clearing Width, Margin and Effect undoes what the compact states set, so going back
            // to Docked restores the default geometry.
            p.Side.ClearValue(FrameworkElement.WidthProperty);
            p.Side.ClearValue(FrameworkElement.MarginProperty);
            p.Side.ClearValue(UIElement.EffectProperty);
            p.Side.HorizontalAlignment = HorizontalAlignment.Stretch;
            p.Side.Visibility = Visibility.Visible;
            sideColumn.Width = dockedWidth;
            sideColumn.MinWidth = MinSideWidth;
            if (p.Rail is not null)
                p.Rail.Visibility = Visibility.Collapsed;
        }
        else
        {
            // In both compact states only the thin Rail remains, docked at the chosen
            // edge; the panel itself is an overlay stretched over the whole main side.
            sideColumn.Width = new GridLength(RailWidth);
            sideColumn.MinWidth = RailWidth;
            if (p.Rail is not null)
            {
                // The rail takes the side column so it sits at the same edge the docked panel
                // would.
                Grid.SetColumn(p.Rail, sideCol);
                p.Rail.Visibility = Visibility.Visible;
            }

            // The panel spans all three columns, and z-index 50 lifts it above the main area.
            Grid.SetColumn(p.Side, 0);
            Grid.SetColumnSpan(p.Side, 3);
            Panel.SetZIndex(p.Side, 50);
            p.Side.HorizontalAlignment = options.SidePanelAtStart
                ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // The 12 extra pixels leave a 76-pixel gap, so the overlay never covers the rail.
            p.Side.Margin = options.SidePanelAtStart
                ? new Thickness(RailWidth + 12, 0, 0, 0)
                : new Thickness(0, 0, RailWidth + 12, 0);
            p.Side.Effect = new DropShadowEffect
                { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35, Direction = 270 };

            // Flyout shows the overlay; Rail keeps the panel hidden.
            var width = p.Root.ActualWidth > 0 ? p.Root.ActualWidth : 1280;
            // With a 1280 root and a share of 0.3, the overlay is 384 wide. It never goes below
            // 260.
            p.Side.Width = layout.RightPanelShare is { } overlayShare
                ? Math.Max(MinSideWidth, width * overlayShare)
                : StandardSideWidth;
            // Rail still gets the full overlay geometry, so only visibility differs between the
            // two compact states.
            p.Side.Visibility = side == SideState.Flyout
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Header at the top or the bottom
        Grid.SetRow(p.Header, options.HeaderAtBottom ? 1 : 0);
        Grid.SetRow(p.Content, options.HeaderAtBottom ? 0 : 1);
        // Whichever row holds the header sizes to it (Auto), and the content row takes the rest.
        p.Main.RowDefinitions[0].Height = options.HeaderAtBottom
            ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        p.Main.RowDefinitions[1].Height = options.HeaderAtBottom
            ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        p.Header.Margin = options.HeaderAtBottom ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 0, 8);

        // Cart above or below the cards; only the visual grid may put the cart on top.
        var cartAbove = visualGrid && options.CartAboveCards;
        var cartRow = p.CartRow;
        // With CartRow 3, cart-above puts the cart in rows 0–2 and the cards in row 3. Otherwise
        // the two swap.
        Grid.SetRow(p.Cards, cartAbove ? cartRow : 0);
        Grid.SetRowSpan(p.Cards, cartAbove ? 1 : cartRow);
        p.Cards.Margin = cartAbove ? new Thickness(0, 8, 0, 0) : new Thickness(0, 0, 0, 8);
        Grid.SetRow(p.Cart, cartAbove ? 0 : cartRow);
        Grid.SetRowSpan(p.Cart, cartAbove ? cartRow : 1);
    }
}
