/*
 * Shakes an element sideways each time its attached Trigger value changes to something other than
 * zero. The view model only has to bump an int. WPF calls the change callback only when the value
 * really differs, so incrementing gives one shake per step. Resetting to zero stays silent.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Behaviors;

/// <summary>
/// Attached behavior that shakes a <see cref="UIElement"/> horizontally when the bound
/// int property (e.g. ShakeTrigger) increments. VM increments this property to signal an
/// error -- no event is raised, keeping the ViewModel dependency-free.
/// </summary>
public static class ShakeBehavior
{
    public static readonly DependencyProperty TriggerProperty =
        DependencyProperty.RegisterAttached(
            "Trigger",
            typeof(int),
            typeof(ShakeBehavior),
            new PropertyMetadata(0, OnTriggerChanged));

    public static int GetTrigger(DependencyObject obj)
        => (int)obj.GetValue(TriggerProperty);

    public static void SetTrigger(DependencyObject obj, int value)
        => obj.SetValue(TriggerProperty, value);

    private static void OnTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;

        // Returning to the default of zero is treated as a reset and does not animate.
        if ((int)e.NewValue == 0)
            return;

        // A missing settings instance counts as animations enabled.
        if (!(AnimationSettingsService.Instance?.AnimationsEnabled ?? true))
            return;

        var transform = new TranslateTransform();
        // Any RenderTransform the element already had is replaced by this fresh one.
        element.RenderTransform = transform;

        var storyboard = new DoubleAnimationUsingKeyFrames();

        // 0% → 15%: -8, 30%: +8, 45%: -6, 60%: +6, 75%: -2, 100%: 0
        double[] times = [0.0, 0.15, 0.30, 0.45, 0.60, 0.75, 1.0];
        // Key frames with no easing function interpolate linearly, so over 400 ms the element
        // reaches -8 at 60 ms and +8 at 120 ms, then settles back to 0 at the end.
        double[] values = [0, -8, 8, -6, 6, -2, 0];

        for (int i = 0; i < times.Length; i++)
        {
            storyboard.KeyFrames.Add(new EasingDoubleKeyFrame(
                values[i],
                KeyTime.FromPercent(times[i])));
        }

        storyboard.Duration = TimeSpan.FromMilliseconds(400);

        transform.BeginAnimation(TranslateTransform.XProperty, storyboard);
    }
}
