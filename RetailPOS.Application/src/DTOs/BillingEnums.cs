namespace RetailPOS.Application.DTOs;

/// <summary>How a bill's amount due is worked out.</summary>
public enum BillAmountDue { ClosingBalance, PeriodCharges }

/// <summary>
/// Detail rows come from the data; Group, Subtotal and Total rows are built around them.
/// </summary>
public enum BillRowType { Detail, Group, Subtotal, Total }
public enum BillColumnKind { Text, Date, Integer, Quantity, Price, Money, Percent, DateTime }
public enum BillPaperSize { A4, A5, Letter, Legal }
public enum BillOrientation { Auto, Portrait, Landscape }
/// <summary>
/// Overdue and Cancelled sit alongside the paid states, so a bill carries one state at a time.
/// </summary>
public enum BillPaymentState { Unpaid, PartPaid, Paid, Overdue, Cancelled }

/// <summary>What one line of a bill register is about.</summary>
public enum BillRowLevel { Lines, Documents, Days, Products, SubAccounts }

/// <summary>
/// Sort keys for the register rows; SubAccount only has meaning when a bill covers sub-accounts.
/// </summary>
public enum BillSortBy { Date, DocumentNo, Product, Quantity, Amount, SubAccount }

/// <summary>
/// None leaves the register ungrouped; every other value adds group rows with their subtotals.
/// </summary>
public enum BillGroupBy { None, SubAccount, Product, Day, Week, Month, Vehicle, Tanker, Trip, Warehouse, VatRate, Category }

/// <summary>
/// How a bill is set out.
/// </summary>
public enum BillLayout
{
    /// <summary>
    /// The register on its own.
    /// </summary>
    Itemised,

    /// <summary>
    /// A running account with a balance carried between its entries.
    /// </summary>
    Ledger
}
/// <summary>
/// The language the bill itself is set in.
/// </summary>
public enum BillLanguage
{
    /// <summary>
    /// The bill's default language.
    /// </summary>
    English,

    /// <summary>
    /// Arabic.
    /// </summary>
    Arabic,

    /// <summary>
    /// Urdu.
    /// </summary>
    Urdu,

    /// <summary>A bilingual bill, in English and Arabic.</summary>
    EnglishArabic
}
