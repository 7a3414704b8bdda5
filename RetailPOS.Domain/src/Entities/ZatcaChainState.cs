using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>The invoice chain (counter and previous hash) of one VAT number in one ZATCA environment.</summary>
public class ZatcaChainState : BaseEntity
{
    public string Environment { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
    /// <summary>The next invoice counter value (ICV).</summary>
    public int CurrentIcv { get; set; } = 1;
    /// <summary>Base64 hash of the previous invoice (PIH).</summary>
    public string PreviousInvoiceHash { get; set; } = "MA==";
    public string LastInvoiceUuid { get; set; } = string.Empty;
    public string LastInvoiceNumber { get; set; } = string.Empty;
    public DateTime? LastSubmissionDateUtc { get; set; }
}
