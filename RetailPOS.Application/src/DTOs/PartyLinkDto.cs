namespace RetailPOS.Application.DTOs;

/// <summary>
/// Net outstanding for a real-world party that exists in both ledgers.
/// Receivable = what the party owes us (customer due); Payable = what we
/// owe the party (supplier due). Where both are positive they can be set off.
/// </summary>
public record PartyLinkDto(
    int    CustomerId,
    string CustomerCode,
    string CustomerName,
    decimal Receivable,
    int    SupplierId,
    string SupplierCode,
    string SupplierName,
    decimal Payable)
{
    /// <summary>Positive = they should pay us; negative = we should pay them.</summary>
    public decimal Net        => Receivable - Payable;
    /// <summary>
    /// Set-off is capped by the smaller due and is zero unless both are positive, e.g. Receivable
    /// 500, Payable 300 gives 300.
    /// </summary>
    public decimal MaxSetOff  => Receivable > 0 && Payable > 0 ? Math.Min(Receivable, Payable) : 0m;
}
