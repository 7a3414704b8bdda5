using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A card-machine settlement: the gross card takings, the bank fee and the amount credited.</summary>
public class CardSettlement : BaseEntity
{
    public string VoucherNo { get; set; } = string.Empty;
    public DateTime SettledOn { get; set; }
    public int MoneyAccountId { get; set; }
    public decimal Gross { get; set; }
    public decimal Fee { get; set; }
    public decimal Credited { get; set; }
    public string? Notes { get; set; }
    public ICollection<CardSettlementLine> Lines { get; set; } = new List<CardSettlementLine>();
}

/// <summary>One settled card receipt: exactly one of the two ids is set.</summary>
public class CardSettlementLine : BaseEntity
{
    public int CardSettlementId { get; set; }
    public CardSettlement? CardSettlement { get; set; }
    public int? SalesInvoicePaymentId { get; set; }
    public int? SalesInvoiceId { get; set; }
    public decimal Amount { get; set; }
}
