using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// What kind of row a <see cref="StatementRow"/> represents in the
/// flattened virtualized statement. Three semantic levels — section
/// header (Cash Balance / Day One Balance / Invoices Received /
/// Payments / Expenses / Bonus), per-account header (a specific
/// cashier&apos;s name within Invoices Received), and per-line entry
/// — plus an Entries-column header (Invoice No. / Date / Amount /
/// Payment mode / Remarks) that repeats at the top of every
/// per-account block, matching the printed layout.
/// </summary>
public enum StatementRowKind
{
    /// <summary>Top-level grouping row — "Cash Balance", "Invoices Received", etc.</summary>
    Group,

    /// <summary>Per-cashier within Invoices Received, or the standalone "Cash" label for the Cash Balance section.</summary>
    Account,

    /// <summary>Column-header row inside each per-account block — "Invoice No. / Date / Amount / Payment mode / Remarks".</summary>
    EntriesHeader,

    /// <summary>One actual transaction row.</summary>
    Entry,

    /// <summary>Section-closing total row.</summary>
    Footer,

    /// <summary>Full-width horizontal divider between sections.</summary>
    Line
}
