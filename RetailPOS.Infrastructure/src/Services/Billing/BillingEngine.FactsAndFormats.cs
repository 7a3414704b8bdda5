using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    // ---- the transaction, shaped for printing -------------------------------------------------

    internal sealed partial record PartyX;

    internal sealed class LineFact
    {
        public string ProductCode = "", Product = "", Category = "", Unit = "";
        public string? ProductArabic, ProductUrdu;      // the article's names in each language, where it has them
        public string? BatchNo, VehicleReg, SlipNo;
        public int CategoryId;
        public DocFact Doc = null!;
        public int ProductId; public DateTime? Expiry; public DateTime Date;
        public decimal Qty, Rate, DiscountPct, Gross, Discount, Taxable, VatPct, Vat, Total;
        public decimal? MeterQty;
    }

    internal sealed class DocFact
    {
        public int Id; public string No = ""; public int CustomerId; public int WarehouseId; public DateTime Date;
        public string Mode = "", Warehouse = "", SalesPerson = "";
        public string? Notes;
        public decimal Net, Tax, Discount, Paid;
        public string? DeliveryNo, TripNo, Tanker, VehicleReg, Driver, CustomerPo, ReceivedBy, SlipNo, OrderBooker, DeliveredBy;
        public string? OrderNo;
        // On a restaurant sale: the table, the kind of order, the guest count.
        public string? Table, OrderType;
        public decimal? MeterQty, DeliveredQty;
        public int? Guests;
        public PartyX? Party;
        public decimal Total, Vat, Qty, PaidShare;
        /// <summary>
        /// This is what remains charged to the customer once the share of payments allotted to this
        /// document is taken off. It goes negative if PaidShare exceeds Total.
        /// </summary>
        public decimal OnAccount => Total - PaidShare;
        public List<LineFact> Lines = new();
    }

    private sealed record ReceiptX(int CustomerId, string No, DateTime Date, string Mode, string Reference, decimal Amount);
    private sealed record ReturnX(int CustomerId, string No, DateTime Date, string InvoiceNo, decimal Amount);

    private sealed class Item
    {
        public DateTime Date; public string DocNo = ""; public string Product = ""; public int CustomerId;
        public decimal Qty, Amount; public string Account = "";
        /// <summary>
        /// Keys are matched ignoring case, so "Qty" and "qty" read and write the same slot. Reading
        /// a key that is absent gives null and does not throw.
        /// </summary>
        public readonly Dictionary<string, object?> V = new(StringComparer.OrdinalIgnoreCase);
        [IndexerName("Value")]
        public object? this[string key] { get => V.TryGetValue(key, out var v) ? v : null; set => V[key] = value; }
    }

    // ---- display formatting -------------------------------------------------------------------

    internal sealed class Formats
    {
        private readonly string _date;
        private readonly string _symbol;

        public Formats(string? dateFormat, string? currencySymbol)
        {
            // A blank or whitespace-only format falls back to the default pattern.
            _date = string.IsNullOrWhiteSpace(dateFormat) ? "dd-MM-yyyy" : dateFormat;
            // Renders today's date once so that a pattern .NET rejects falls back to dd-MM-yyyy
            // here, rather than throwing on every later Date call.
            try { DateTime.Today.ToString(_date, CultureInfo.InvariantCulture); }
            catch (FormatException) { _date = "dd-MM-yyyy"; }
            _symbol = currencySymbol?.Trim() ?? "";
        }

        public string Date(DateTime d) => d.ToString(_date, CultureInfo.InvariantCulture);
        /// <summary>
        /// The symbol and its space appear only when one was configured. For example, 1234.5 with
        /// "AED" gives "AED 1,234.50", and with no symbol gives "1,234.50".
        /// </summary>
        public string Money(decimal v) => (_symbol.Length > 0 ? _symbol + " " : "") + v.ToString("N2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Keeps up to three decimals and drops trailing zeros, so 2.500 prints as "2.5" and 12000
        /// prints as "12,000".
        /// </summary>
        public string Qty(decimal v) => v.ToString("#,##0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// 15.00 prints as "15%" and 7.125 rounds to "7.13%".
        /// </summary>
        public string Percent(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "%";

        // Every table on a design renders a column the same way. The kind of value and of column
        // decide; text passes through.
        public string? Cell(object? v, BillColumnKind kind) => v switch
        {
            null => null,
            DateTime d => Date(d),
            decimal d => kind switch
            {
                BillColumnKind.Quantity => Qty(d),
                BillColumnKind.Price => d.ToString("#,##0.00##", CultureInfo.InvariantCulture),
                BillColumnKind.Percent => Percent(d),
                BillColumnKind.Integer => d.ToString("N0", CultureInfo.InvariantCulture),
                _ => d.ToString("N2", CultureInfo.InvariantCulture),
            },
            int i => i.ToString("N0", CultureInfo.InvariantCulture),
            string s => s.Length == 0 ? null : s,
            _ => v.ToString(),
        };
    }

    /// <summary>Words given to a bill, in the language it is printed in.</summary>
    internal sealed class Words
    {
        public BillLanguage Language { get; }

        /// <summary>Both languages had somewhere to go, so a custom word is set down together with its counterpart.</summary>
        public bool Bilingual => Language == BillLanguage.EnglishArabic;

        public Words(BillLanguage language) => Language = language;

        /// <summary>The word in the language the whole bill is being printed in.</summary>
        public string Primary(BillText t) => t.For(Language);

        /// <summary>The word's two ends: the part that leads the line, and the part after it where the bill
        /// carries two. A blank custom name is left to the word the design would have printed on its own.</summary>
        public (string Primary, string? Secondary) Pick(string? custom, string? customAr, BillText builtIn) => (
            Language == BillLanguage.Arabic
                ? (string.IsNullOrWhiteSpace(customAr) ? string.IsNullOrWhiteSpace(custom) ? builtIn.Ar : custom : customAr)
                : (string.IsNullOrWhiteSpace(custom) ? builtIn.For(Language) : custom),
            Bilingual ? (string.IsNullOrWhiteSpace(customAr) ? builtIn.Ar : customAr) : null);

        /// <summary>A date's month and year, in the language the bill is printed in.</summary>
        public string MonthName(DateTime d) => d.ToString("MMMM yyyy", Language switch
        {
            BillLanguage.Arabic => new CultureInfo("ar-AE"),
            BillLanguage.Urdu => new CultureInfo("ur-PK"),
            _ => CultureInfo.InvariantCulture,
        });

        /// <summary>The article's own name, as the bill is written.</summary>
        public string ProductName(LineFact l) => Language switch
        {
            BillLanguage.Arabic => string.IsNullOrWhiteSpace(l.ProductArabic) ? l.Product : l.ProductArabic!,
            BillLanguage.Urdu => string.IsNullOrWhiteSpace(l.ProductUrdu) ? l.Product : l.ProductUrdu!,
            _ => l.Product,
        };
    }
}
