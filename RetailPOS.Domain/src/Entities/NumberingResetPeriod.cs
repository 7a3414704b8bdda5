namespace RetailPOS.Domain.Entities;

/// <summary>
/// When a NumberingScheme's running number drops back to its StartFrom. Shared by both sides of
/// a type registration (<c>NumberingScheme.RawResetPeriod</c> is where it's stored per
/// schemeKey) so a department just picks a member rather than carrying a raw int. Never renumber
/// an existing value — the integer is persisted.
/// </summary>
public enum NumberingResetPeriod
{
    /// <summary>One continuous running number per schemeKey, for the life of the database.</summary>
    Never = 0,

    /// <summary>Another name for Never.</summary>
    None = Never,

    /// <summary>
    /// A fresh running number the first time each calendar month is drawn. A ResetGroupKey lets
    /// several schemeKeys share that one counter — Pharmacy's Sales and SalesReturn currently each
    /// have their own unrelated 1..N daily counter and want to share a single one instead.
    /// </summary>
    Monthly = 1,

    /// <summary>A fresh running number the first time each calendar year is drawn. Same ResetGroupKey behavior as Monthly.</summary>
    Yearly = 2,
}
