using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// The bill document contract — the one typed shape every
/// editor-composed document produces, so an HTML bill and later the PDF
/// converter read the same object and tally nothing themselves. The
/// document methods on <c>IBillingService</c> return a filled one of these rather than an
/// HTML string: storing that HTML is what conflates the document with its paper, and a
/// second print format would then have to fight markup that already decided its page.
/// </summary>
public record BillColumnOutDto(
    string Key,
    string Header,
    string? Header2,
    BillColumnKind Kind,
    double Width,
    bool Total);

/// <summary>
/// One printed row of a section; Text and Numbers are parallel to the section's Columns, so each
/// list should hold one entry per column in the same order.
/// </summary>
public class BillRowDto
{
    /// <summary>One value per section column, already formatted for print — strings, not
    /// raw numbers, so the converter never re-applies a format the editor chose.</summary>
    public List<string> Text { get; set; } = new();

    /// <summary>The same cells raw, for whoever totals them; null where the cell carries no number.</summary>
    public List<decimal?> Numbers { get; set; } = new();

    public BillRowType Type { get; set; }
    public string? Label { get; set; }
    public bool PageBreakBefore { get; set; }

    /// <summary>A group row's caption: the row's <see cref="Label"/> under the name the billing engine gives it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? GroupText { get => Label; set => Label = value; }
    /// <summary>The caption in the bill's second language; null when there is none.</summary>
    public string? GroupText2 { get; set; }
    /// <summary>The group keys from the outermost grouping down to this row's.</summary>
    public object[]? GroupValues { get; set; }
    /// <summary>A group row's column sums, already formatted: the row's <see cref="Text"/> under another name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> Sums { get => Text; set => Text = value; }
}

/// <summary>
/// One table of the bill; every row's cells line up with Columns by index, so adding or removing a
/// column means reshaping every row's Text and Numbers too.
/// </summary>
public class BillSectionDto
{
    /// <summary>A <see cref="BillSectionKind"/> name; the converter's switch must be
    /// exhaustive over it ("every section kind gets one"),
    /// so an editor naming a kind the converter does not know fails loudly.</summary>
    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
    public string? Title2 { get; set; }
    public List<BillColumnOutDto> Columns { get; set; } = new();
    public List<BillRowDto> Rows { get; set; } = new();
}

public record BillFactDto(string Label, string? Label2, string Value);

/// <summary>
/// Balance totals already worked out for print; renderers read these figures rather than summing
/// the rows again.
/// </summary>
public class BillSummaryDto
{
    public decimal OpeningBalance { get; set; }
    public decimal Charges { get; set; }
    public decimal PaidAtSale { get; set; }
    public decimal Receipts { get; set; }
    public decimal Returns { get; set; }
    /// <summary>
    /// ClosingBalance may go below zero as credit, which is why AmountDue is kept as its own
    /// floored value; a closing balance of -250 gives an AmountDue of 0.
    /// </summary>
    public decimal ClosingBalance { get; set; }

    /// <summary>Closing balance floored at zero — what is owed, never what could be credit.</summary>
    public decimal AmountDue { get; set; }

    public decimal Taxable { get; set; }
    public decimal Vat { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// A count of documents, not money, so it stays an int while the other totals are decimal.
    /// </summary>
    public int Documents { get; set; }
}

/// <summary>
/// The whole bill as one object; filling it fully before rendering lets every output format print
/// the same figures and words.
/// </summary>
public class BillDocumentDto
{
    public string BillNo { get; set; } = string.Empty;
    public DateTime BillDate { get; set; }

    /// <summary>Bill date plus the customer's payment term. <c>default</c> when a saved
    /// layout has no such fact — the converter must not print a due date that does not exist.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>
    /// PeriodFrom and PeriodTo bound the statement; like DueDate they are plain DateTime values, so
    /// an unset one reads as default rather than null.
    /// </summary>
    public DateTime PeriodFrom { get; set; }
    public DateTime PeriodTo { get; set; }
    public BillScope Scope { get; set; }

    /// <summary>When the bill is for one statement the header names it like a sale bill
    /// (one party); the full statement keeps "Billed to:".</summary>
    public int? CustomerId { get; set; }

    /// <summary>Null for one supplier's bill; set for the supplier-group statement so the
    /// markup can say whose group the bill covers.</summary>
    public int? GroupId { get; set; }

    /// <summary>"Billed to:" for the full statements, "Party:" for a one-purchaser bill
    /// — stated rather than guessed, never overloaded.</summary>
    public string BilledTo { get; set; } = string.Empty;

    /// <summary>Every purchaser/supplier in a statement; the markup renders them as the
    /// "Billed to" block. Empty in the sale-bill header — one party there, none here.</summary>
    public List<int> CustomerIds { get; set; } = new();

    /// <summary>The running shop, block by block — the one header renderer consumes this
    /// instead of re-reading settings rows.</summary>
    public BillShopDto Shop { get; set; } = new("", "", "", "", "", "", "", "", "", "", null);

    /// <summary>
    /// Always starts as a fresh BillPage, so renderers can read it without a null check unless a
    /// caller sets it to null.
    /// </summary>
    public BillPage Page { get; set; } = new();
    /// <summary>
    /// Set when the bill reads right to left; the renderer picks the direction from this flag
    /// rather than from the language of Title2.
    /// </summary>
    public bool RightToLeft { get; set; }

    /// <summary>Which representative shop columns this print carries, in the user's chosen
    /// order — a list of <see cref="BillShopOptions"/> keys. Empty where the caller
    /// did not name any: the typed bill carries none today.</summary>
    public List<string> ShopFields { get; set; } = new();

    public string Title { get; set; } = string.Empty;
    /// <summary>The translation — today only the default Urdu pair; with layouts
    /// it carries the saved second-language text.</summary>
    public string? Title2 { get; set; }

    /// <summary>The "Customer:" / "Supplier:" header; the translation under it.</summary>
    public string PartyHeading { get; set; } = string.Empty;
    /// <summary>
    /// Null means no translation line is printed under PartyHeading.
    /// </summary>
    public string? PartyHeading2 { get; set; }

    /// <summary>Name, code, phone, address, and — present only where there is an amount
    /// against the party — balance; always Urdu where the name printed in Urdu.</summary>
    public List<BillFactDto> PartyFacts { get; set; } = new();

    /// <summary>Printed under the party block in a bordered panel — header mode 1's client
    /// block; the running party this print is about (one purchaser/supplier per document).</summary>
    public List<BillFactDto> BillFacts { get; set; } = new();

    /// <summary>Shown between the blocks, after them — header mode 2's spares; the
    /// period/terms/printed line lands here too: one rule, not invented per mode.</summary>
    public List<BillFactDto> HeaderFacts { get; set; } = new();

    /// <summary>
    /// Defaults to an empty string rather than null; a renderer should treat empty as nothing to
    /// print.
    /// </summary>
    public string HeaderNote { get; set; } = string.Empty;

    /// <summary>
    /// Sections print in list order; an empty list gives a bill with no item tables.
    /// </summary>
    public List<BillSectionDto> Sections { get; set; } = new();

    /// <summary>The breakdown the balance arithmetic does not add up from — a parked bill's
    /// held worth, or a return refund — so every realized amount carries a stated onward.</summary>
    public List<BillFactDto> SummaryLines { get; set; } = new();

    /// <summary>
    /// Always starts as a fresh summary, so all totals read zero until filled.
    /// </summary>
    public BillSummaryDto Summary { get; set; } = new();

    /// <summary>Urdu money amount, server-rendered; null when unsigned.</summary>
    public string? AmountInWords { get; set; }
    /// <summary>
    /// The second-language form of the amount in words; null when there is none to print.
    /// </summary>
    public string? AmountInWords2 { get; set; }

    /// <summary>Settlement- and balance-bound: what one goods bill cannot say on its own.</summary>
    public List<BillFactDto> FooterFacts { get; set; } = new();

    /// <summary>
    /// Like HeaderNote, these texts default to empty strings, and empty means the part is left out.
    /// </summary>
    public string FooterNote { get; set; } = string.Empty;
    public string PaymentTerms { get; set; } = string.Empty;
    public string BankDetails { get; set; } = string.Empty;
    public string ThankYou { get; set; } = string.Empty;
    /// <summary>
    /// One entry per signature line, printed in list order; an empty list prints none.
    /// </summary>
    public List<string> Signatures { get; set; } = new();

    /// <summary>Every fixed word the bill uses, from the tenant's customized label map —
    /// the markup and the converter both read a bill's words from here.</summary>
    public Dictionary<string, string> Words { get; set; } = new();

    /// <summary>The filed/read stamp as text; the converter draws it graphically where the
    /// state calls for that, but the bill knows its state the moment it is rendered.</summary>
    public string? Stamp { get; set; }

    /// <summary>Machine-readable reasons the bill printed without something it normally
    /// carries — a missing stamp image, an absent QR graphic — for the converter's log;
    /// user-facing copy lives with the markup.</summary>
    public List<string> Warnings { get; set; } = new();
}
