using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Tracks which <see cref="BusinessType"/> this desktop client is running as right now, and
/// notifies anything that cares (page titles, the sidebar's label swaps) when it changes - the
/// same plain-DI + event pattern <see cref="CountryContext"/>/<see cref="AnimationSettingsService"/>
/// already use.
/// </summary>
public class BusinessModeContext
{
    /// <summary>
    /// Starts at the enum's zero value until a caller sets it; no event fires for that initial
    /// value.
    /// </summary>
    private BusinessType _currentType;

    /// <summary>
    /// Setting the same value is ignored so subscribers only hear about real changes.
    /// </summary>
    public BusinessType CurrentType
    {
        get => _currentType;
        set
        {
            if (_currentType == value) return;
            _currentType = value;
            CurrentTypeChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<BusinessType>? CurrentTypeChanged;

    /// <summary>Shortcut for the common case: a ViewModel/code-behind just needs the label set
    /// matching the current type, not the raw enum.</summary>
    public BusinessTerminology Terminology => BusinessTerminology.For(CurrentType);
}
