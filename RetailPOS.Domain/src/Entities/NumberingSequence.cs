/*
 * Holds the numbering state of one entity type: optional prefix and suffix, a padding width (4 by
 * default), a reset period, the period key in use, and the next number, starting at 1.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>The running document / code number of one entity type.</summary>
public class NumberingSequence : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string? Prefix { get; set; }
    public string? Suffix { get; set; }
    public int PaddingWidth { get; set; } = 4;
    public NumberingResetPeriod ResetPeriod { get; set; }
    public string? CurrentPeriodKey { get; set; }
    public int NextSequence { get; set; } = 1;
}
