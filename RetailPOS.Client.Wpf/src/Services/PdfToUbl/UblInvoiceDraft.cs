using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// The mutable, human-corrected model the review form edits.
///
/// Everything single-valued is where it belongs: amounts are decimal, the issue
/// date is a date.
/// </summary>
public partial class UblInvoiceDraft : ObservableObject
{
    /// <summary>
    /// Lines added later get their PropertyChanged hooked by the CollectionChanged handler, so
    /// totals follow edits to any line.
    /// </summary>
    public UblInvoiceDraft()
    {
        Lines.CollectionChanged += (_, e) =>
        {
            // Unhooking removed lines keeps a detached line from raising totals on this draft or
            // staying referenced by it. A Reset (Clear) passes no OldItems, so cleared lines stay
            // hooked.
            if (e.OldItems is not null) foreach (UblInvoiceLine l in e.OldItems) l.PropertyChanged -= OnLineChanged;
            if (e.NewItems is not null) foreach (UblInvoiceLine l in e.NewItems) l.PropertyChanged += OnLineChanged;
            // Any add, remove, move or replace changes every derived total, so all of them are
            // raised.
            RaiseTotals();
        };

        // B2B is meaningful only once the buyer carries a VAT number,
        // so the flag is derived rather than stored.
        Buyer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UblParty.VatNumber)) OnPropertyChanged(nameof(IsB2B));
        };
    }

    [ObservableProperty] private string invoiceNumber = "";
    [ObservableProperty] private DateTime? issueDate;
    [ObservableProperty] private string issueTime = "";
    [ObservableProperty] private string currency = "SAR";

    /// <summary>
    /// cbc:PaymentMeansCode. 10 = in cash, 30 = credit transfer,
    /// 42 = payment to bank account.
    /// </summary>
    [ObservableProperty] private string paymentMeansCode = "10";

    /// <summary>cbc:UUID</summary>
    [ObservableProperty] private string uuid = Guid.NewGuid().ToString();

    public UblParty Seller { get; } = new();
    public UblParty Buyer { get; } = new();
    public ObservableCollection<UblInvoiceLine> Lines { get; } = [];

    /// <summary>True when the buyer carries a VAT number.</summary>
    public bool IsB2B => !string.IsNullOrWhiteSpace(Buyer.VatNumber);

    // ── Monetary totals ──────────────────────────────────────────────────────

    public decimal LineExtensionTotal => Lines.Sum(l => l.NetAmount);    // line totals, excl. VAT

    /// <summary>
    /// VAT is rounded once per rate group, not per line, so TaxTotal can differ by cents from the
    /// sum of line VatAmount. Example: three lines of 0.03 net at 15% give 0.00 VAT per line but
    /// 0.01 for the group.
    /// </summary>
    public IReadOnlyList<(decimal Rate, decimal TaxableAmount, decimal Tax)> TaxGroups =>
        [.. Lines.GroupBy(l => l.VatPercent)
                 .OrderByDescending(g => g.Key)
                 .Select(g =>
                 {
                     var net = g.Sum(l => l.NetAmount);
                     // The rate is a percentage, e.g. 15 means 15%: 100.00 net gives 15.00 tax.
                     return (g.Key, net, Tax: decimal.Round(net * g.Key / 100m, 2, MidpointRounding.AwayFromZero));
                 })];

    public decimal TaxTotal => TaxGroups.Sum(g => g.Tax);                // sum(cbc:TaxAmount)
    public decimal PayableTotal => LineExtensionTotal + TaxTotal;

    /// <summary>
    /// True when the total stated on the page differs from what the
    /// lines add up to by more than 0.01.
    /// </summary>
    public bool TotalsDifferFromPdf =>
        StatedTotal is decimal s && Math.Abs(s - PayableTotal) > 0.01m;

    /// <summary>The payable total the page stated.</summary>
    [ObservableProperty]
    private decimal? statedTotal;

    /// <summary>
    /// Only the flag depends on the stated total; the computed totals do not.
    /// </summary>
    partial void OnStatedTotalChanged(decimal? value) => OnPropertyChanged(nameof(TotalsDifferFromPdf));
    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => RaiseTotals();

    /// <summary>
    /// Every derived total is raised because any line edit can change all of them.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(LineExtensionTotal));
        OnPropertyChanged(nameof(TaxGroups));
        OnPropertyChanged(nameof(TaxTotal));
        OnPropertyChanged(nameof(PayableTotal));
        OnPropertyChanged(nameof(TotalsDifferFromPdf));
    }
}
