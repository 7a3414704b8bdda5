namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Subscriptions of short-lived view models to long-lived singletons (the language, the fuel
/// workflow mode) that do not keep the view model alive: the handler holds it weakly and
/// unsubscribes itself once the view model is gone.
/// </summary>
public static class WeakEvents
{
    public static void Language<T>(LocalizationService loc, T target, Action<T> onChanged) where T : class
    {
        var weak = new WeakReference<T>(target);
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            if (weak.TryGetTarget(out var t)) onChanged(t);
            else loc.LanguageChanged -= handler;
        };
        loc.LanguageChanged += handler;
    }

    public static void FuelMode<T>(FuelWorkflowModeContext mode, T target, Action<T> onChanged) where T : class
    {
        var weak = new WeakReference<T>(target);
        EventHandler<bool>? handler = null;
        handler = (_, _) =>
        {
            if (weak.TryGetTarget(out var t)) onChanged(t);
            else mode.Changed -= handler;
        };
        mode.Changed += handler;
    }
}
