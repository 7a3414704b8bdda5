using RetailPOS.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// The API wire shape of one billing definition.
///
/// <para>The print-time options — who the bill is addressed to (customer or
/// supplier) and whether to print only unpaid bills — are deliberately NOT
/// here: they are one-off choices made per print job.</para>
/// </summary>
public class BillingDefinition
{
    /// <summary>
    /// Name defaults to an empty string rather than null, so unsaved designs never carry a null
    /// name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>
    /// Optional; a definition can exist without being tied to a template.
    /// </summary>
    public string? TemplateId { get; set; }
    public BillLayout Layout { get; set; }

    // ---- Rows -----------------------------------------------------------
    public BillRowLevel Rows { get; set; }
    public BillGroupBy GroupBy { get; set; }
    /// <summary>
    /// Defaults to true, so head accounts split by sub-account unless a design turns this off.
    /// </summary>
    public bool GroupHeadAccountBySubAccount { get; set; } = true;
    /// <summary>When grouping, add a per-group subtotal line.</summary>
    public bool Subtotals { get; set; } = true;
    /// <summary>Page-break before each group.</summary>
    public bool NewPagePerGroup { get; set; }

    /// <summary>
    /// SortDescending only flips the direction of this key; grouping is separate from sorting.
    /// </summary>
    public BillSortBy SortBy { get; set; }
    public bool SortDescending { get; set; }

    /// <summary>The columns, in order.</summary>
    public List<BillColumn> Columns { get; set; } = new();
    /// <summary>A running serial-number column.</summary>
    public bool RowNumbers { get; set; } = true;

    // ---- Filter (each list: empty = All) --------------------------------
    public List<int> ProductIds { get; set; } = new();
    /// <summary>
    /// Exclusions are listed separately from ProductIds, so a design can take all products (empty
    /// ProductIds) and still drop a few.
    /// </summary>
    public List<int> ExcludedProductIds { get; set; } = new();
    public List<int> CategoryIds { get; set; } = new();
    public List<int> WarehouseIds { get; set; } = new();
    /// <summary>
    /// Payment modes are free strings rather than an enum, so matching depends on whatever spelling
    /// the bills carry.
    /// </summary>
    public List<string> PaymentModes { get; set; } = new();
    /// <summary>Bills only — hide cash/till sales.</summary>
    public bool OnAccountOnly { get; set; }

    // ---- Sections -------------------------------------------------------
    public bool ShowOpeningBalance { get; set; } = true;
    /// <summary>Bill and receipts print together; switched off, only the
    /// bill prints.</summary>
    public bool ShowReceipts { get; set; } = true;
    /// <summary>
    /// Each Show flag toggles one printed section on its own; true defaults print the common
    /// sections unless a design opts out.
    /// </summary>
    public bool ShowReturns { get; set; } = true;
    public bool ShowBalanceSummary { get; set; } = true;
    public bool ShowProductSummary { get; set; }
    public bool ShowSubAccountSummary { get; set; } = true;
    public bool ShowVatSummary { get; set; }
    /// <summary>
    /// Ageing buckets are measured from the due date, which DueDays below derives from the bill
    /// date.
    /// </summary>
    public bool ShowAging { get; set; }
    public bool ShowAmountInWords { get; set; } = true;

    // ---- Header ---------------------------------------------------------
    /// <summary>A bill name in English. Empty → a built-in title, picked by
    /// who is being billed.</summary>
    public string? Title { get; set; }

    /// <summary>The Arabic rendering of <see cref="Title"/>.</summary>
    public string? TitleAr { get; set; }

    /// <summary>
    /// These flags control only which shop details print in the header, not whether the data is
    /// stored.
    /// </summary>
    public bool ShowLogo { get; set; } = true;
    public bool ShowShopAddress { get; set; } = true;
    public bool ShowShopVat { get; set; } = true;
    public bool ShowShopCr { get; set; } = true;
    public bool ShowShopPhone { get; set; } = true;
    public bool ShowShopEmail { get; set; }

    /// <summary>
    /// The party (customer/supplier) / Bill detail fields, ordered: each list is
    /// the fields a design shows, in the order they are shown.
    /// </summary>
    public List<string> PartyFields { get; set; } = new() { "Name", "Code", "Phone", "Address", "Vat" };
    /// <summary>
    /// Like PartyFields, these defaults are ordinary list entries, so a design can reorder or
    /// remove them; the strings are catalogue field keys.
    /// </summary>
    public List<string> BillFields { get; set; } = new() { "BillNo", "BillDate", "Period", "DueDate" };
    public List<BillFactLine> HeaderFacts { get; set; } = new();
    public string? HeaderNote { get; set; }

    // ---- Footer ---------------------------------------------------------
    public string? FooterNote { get; set; }
    public string? PaymentTerms { get; set; }
    public string? BankDetails { get; set; }
    public string? ThankYou { get; set; }
    /// <summary>
    /// One entry per signature line, printed in list order.
    /// </summary>
    public List<string> Signatures { get; set; } = new();
    public List<BillFactLine> FooterFacts { get; set; } = new();

    // ---- Ageing ---------------------------------------------------------
    /// <summary>
    /// Days from a bill's date to its due date. 15 days by default.
    /// </summary>
    public int DueDays { get; set; } = 15;

    // ---- Labels ---------------------------------------------------------
    /// <summary>Prefixes the reference column's bill number.</summary>
    public string NumberPrefix { get; set; } = "BILL-";
    /// <summary>
    /// Left at the enum's default value unless set.
    /// </summary>
    public BillAmountDue AmountDue { get; set; }

    // ---- Print layout ----------------------------------------------------
    public BillPage Page { get; set; } = new();
}

/// <summary>
/// What one of the bill's own editable texts says, in English, Arabic and
/// Urdu. <c>For</c> returns the value for the given language.
/// </summary>
public record BillText(string En, string? Ar, string? Ur)
{
    /// <summary>
    /// Any language other than Arabic or Urdu falls back to English, so En is the guaranteed value;
    /// Ar and Ur may be null and callers must handle that themselves rather than expect a fallback
    /// here.
    /// </summary>
    public string? For(BillLanguage language) => language switch
    {
        BillLanguage.Arabic => Ar,
        BillLanguage.Urdu => Ur,
        _ => En,
    };
}

/// <summary>
/// One compose-surface column as the catalogue serves it: what it carries,
/// where it fits (<c>Levels</c>), which business types it applies to, what
/// its word is in each language, and whether it adds into the bill total.
/// </summary>
public record BillColumnDefDto(
    string Key,
    BillColumnKind Kind,
    string Category,
    IReadOnlyList<BillRowLevel> Levels,
    IReadOnlyList<string> BusinessTypes,
    bool Total,
    BillText Text,
    bool InLedger = false)
{
    /// <summary>
    /// True when the column has no business-type restriction, no business
    /// type is given, or the given type is among <c>BusinessTypes</c>.
    /// </summary>
    public bool AppliesTo(string? businessType) =>
        BusinessTypes.Count == 0
        || businessType is null
        || BusinessTypes.Contains(businessType, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One Party / Bill detail field as the catalogue serves it: its key plus its
/// word in each language.
/// </summary>
public record BillFieldDefDto(string Key, BillText Text);
