/*
 * Plays an entrance animation once the dashboard loads. The four summary cards fade in and slide
 * up one after another, and then the charts row does the same. When the animation settings service
 * reports that animations are off, each element is set straight to its final opacity and offset
 * instead.
 */
using RetailPOS.Client.Wpf.ViewModels.Dashboard;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Views.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Comparing with == false means that a missing settings Instance, or animations being
        // enabled, both take the animated path.
        if (AnimationSettingsService.Instance?.AnimationsEnabled == false)
        {
            foreach (var card in new[] { Card1, Card2, Card3, Card4 })
            {
                card.Opacity = 1;
            }

            Card1Transform.Y = 0;
            Card2Transform.Y = 0;
            Card3Transform.Y = Card4Transform.Y = 0;
            ChartsRow.Opacity = 1;
            ChartsTransform.Y = 0;
            return;
        }

        // Each card starts 80 ms after the previous one. Card 4 starts at 240 ms and finishes at
        // 640 ms. The casts require each card's RenderTransform to be a TranslateTransform.
        AnimateCard(Card1, (System.Windows.Media.TranslateTransform)Card1.RenderTransform, 0);
        AnimateCard(Card2, (System.Windows.Media.TranslateTransform)Card2.RenderTransform, 80);
        AnimateCard(Card3, (System.Windows.Media.TranslateTransform)Card3.RenderTransform, 160);
        AnimateCard(Card4, (System.Windows.Media.TranslateTransform)Card4.RenderTransform, 240);

        AnimateChartsRow();
    }

    private static void AnimateCard(System.Windows.UIElement card, System.Windows.Media.TranslateTransform transform, int delayMs)
    {
        // The fade and the slide share the same begin time, duration and easing, so the two
        // effects stay in step.
        var begin = TimeSpan.FromMilliseconds(delayMs);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        var opacity = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = begin,
            EasingFunction = easing
        };
        var slide = new DoubleAnimation
        {
            From = 20,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = begin,
            EasingFunction = easing
        };

        card.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacity);
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
    }

    private void AnimateChartsRow()
    {
        // The charts row starts at 320 ms, after card 4 has started, and finishes at 770 ms. It
        // slides a shorter distance and runs slightly longer than the cards.
        const int beginMs = 320;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        var opacity = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(450),
            BeginTime = TimeSpan.FromMilliseconds(beginMs),
            EasingFunction = easing
        };
        var slide = new DoubleAnimation
        {
            From = 16,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(450),
            BeginTime = TimeSpan.FromMilliseconds(beginMs),
            EasingFunction = easing
        };

        ChartsRow.BeginAnimation(System.Windows.UIElement.OpacityProperty, opacity);
        ChartsTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
    }
}
