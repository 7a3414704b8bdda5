using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>The seller and POS registration sent to FBR (Pakistan) with every invoice.</summary>
public class FbrSettings : BaseEntity
{
    public bool IsEnabled { get; set; }
    public bool IsSandbox { get; set; }
    public string BPosId { get; set; } = string.Empty;
    /// <summary>Held protected, never in plain text.</summary>
    public string? SecurityToken { get; set; }
    public string SellerNtnOrCnic { get; set; } = string.Empty;
    public string SellerBusinessName { get; set; } = string.Empty;
    public string SellerAddress { get; set; } = string.Empty;
}
