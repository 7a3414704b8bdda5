namespace RetailPOS.Domain.Entities;

/// <summary>
/// Shortage is 0, so an unset entry kind reads as a shortage.
/// </summary>
public enum AttendantCashEntryKind
{
    Shortage = 0,
    Excess = 1,
    Recovery = 2,
    WriteOff = 3,
    Overage = Excess,
    /// <summary>A shortage recovered from the attendant's salary.</summary>
    ShortageRecovered = Recovery,
}
