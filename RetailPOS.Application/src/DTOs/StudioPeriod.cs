using System;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// The sales period a report examines.
/// </summary>
public class StudioPeriod
{
    /// <summary>
    /// Defaults to ThisMonth, so From, To and Days matter only for the presets that read them.
    /// </summary>
    public StudioPeriodPreset Preset { get; set; } = StudioPeriodPreset.ThisMonth;

    /// <summary>
    /// Start of a custom period.
    /// </summary>
    public DateTime? From { get; set; }

    /// <summary>
    /// End of a custom period.
    /// </summary>
    public DateTime? To { get; set; }

    /// <summary>Trailing period length in days.</summary>
    public int Days { get; set; } = 30;
}
