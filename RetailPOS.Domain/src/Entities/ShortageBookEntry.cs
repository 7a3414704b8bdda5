using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>An item asked for and not in stock, kept until it is supplied or cancelled.</summary>
public class ShortageBookEntry : BaseEntity
{
    public string ItemName { get; set; } = string.Empty;
    public int? ProductId { get; set; }
    public decimal Quantity { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? Notes { get; set; }
    public ShortageStatus Status { get; set; }
    public DateTime? ClosedAt { get; set; }
}
