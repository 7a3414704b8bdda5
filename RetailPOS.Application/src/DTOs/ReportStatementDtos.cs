namespace RetailPOS.Application.DTOs;

/// <summary>
/// Limits for printing a statement with its full ledger: the most entries printed under one account.
/// </summary>
public static class StatementPrintLimits
{
    /// <summary>
    /// An account with more entries than this is cut short in a full-ledger printout.
    /// </summary>
    public const int EntriesPerAccount = 2000;
}

/// <summary>How much of a financial statement a printout carries.</summary>
public enum StatementPrintPattern
{
    /// <summary>Only the section totals and the result.</summary>
    SummaryOnly,

    /// <summary>Every account, with its balance.</summary>
    WithAccounts,

    /// <summary>Every account, followed by every movement that built its balance.</summary>
    CompleteDetails
}

/// <summary>How the sections of a printed statement are set out on the page.</summary>
public enum StatementPrintLayout
{
    /// <summary>One above the other.</summary>
    TopBottom,

    /// <summary>
    /// Side by side.
    /// </summary>
    LeftRight
}
