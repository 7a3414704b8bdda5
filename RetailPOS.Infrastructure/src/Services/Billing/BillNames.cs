/*
 * Gathers fixed names the billing code shares: string keys built with nameof, an enum of article
 * types, and three brace-wrapped placeholder tokens. All are compile-time constants or enum
 * members, so they can serve as switch labels, attribute arguments and default parameter values.
 * Changing any of them changes the text that every stored or matched copy must carry.
 */
namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>Keys of the catalogue's interface words (BillingCatalog.Words); each key is the word's own name.</summary>
internal static class BillWords
{
    /// <summary>
    /// nameof yields the identifier's text exactly, casing included, so renaming a constant here
    /// also changes the key string it holds. Keys saved earlier under the old name would then no
    /// longer equal it.
    /// </summary>
    public const string Additional = nameof(Additional);
    public const string Address = nameof(Address);
    public const string Amount = nameof(Amount);
    public const string Batch = nameof(Batch);
    public const string Bill = nameof(Bill);
    public const string BroughtForward = nameof(BroughtForward);
    public const string Carry = nameof(Carry);
    public const string Cash = nameof(Cash);
    public const string Categories = nameof(Categories);
    public const string Cost = nameof(Cost);
    public const string CreditCard = nameof(CreditCard);
    public const string Customer = nameof(Customer);
    public const string CustomerCopy = nameof(CustomerCopy);
    public const string Design = nameof(Design);
    public const string Discount = nameof(Discount);
    public const string Dochet = nameof(Dochet);
    public const string Email = nameof(Email);
    public const string EntryNo = nameof(EntryNo);
    public const string Exclude = nameof(Exclude);
    public const string Fax = nameof(Fax);
    public const string From = nameof(From);
    public const string Fuel = nameof(Fuel);
    public const string Item = nameof(Item);
    public const string Journal = nameof(Journal);
    public const string Lines = nameof(Lines);
    public const string Phone = nameof(Phone);
    public const string PointsEarned = nameof(PointsEarned);
    public const string PointsRedeem = nameof(PointsRedeem);
    public const string Print = nameof(Print);
    public const string Printer = nameof(Printer);
    public const string Qty = nameof(Qty);
    public const string Quick = nameof(Quick);
    public const string Rate = nameof(Rate);
    public const string RegNo = nameof(RegNo);
    public const string Register = nameof(Register);
    public const string Salesman = nameof(Salesman);
    public const string Scheme = nameof(Scheme);
    public const string SchemeAmount = nameof(SchemeAmount);
    public const string Settings = nameof(Settings);
    public const string Source = nameof(Source);
    public const string Staff = nameof(Staff);
    public const string Summaries = nameof(Summaries);
    public const string Summary = nameof(Summary);
    public const string Tax = nameof(Tax);
    public const string To = nameof(To);
    public const string TradeName = nameof(TradeName);
    public const string Turnover = nameof(Turnover);
    public const string Types = nameof(Types);
    public const string Unit = nameof(Unit);
    public const string Voucher = nameof(Voucher);
    public const string Website = nameof(Website);
    public const string WordAmount = nameof(WordAmount);
}

/// <summary>Article types a bill column can be limited to; the catalogue stores their names.</summary>
internal enum ArticleType { Fuel, Pump, Vehicles, Distribution, Restaurant, Pharma }

/// <summary>Placeholder tokens of the fixed bill parts, in the form of {Bill.WebUrl}.</summary>
internal static class BillFieldPositions
{
    /// <summary>
    /// Each value is the whole literal, braces and the Bill. prefix included, rather than a bare
    /// name like the nameof keys above. The three tokens differ only in the part after the dot.
    /// </summary>
    public const string Logo = "{Bill.Logo}";
    public const string Barcode = "{Bill.Barcode}";
    public const string QrCode = "{Bill.QrCode}";
}
