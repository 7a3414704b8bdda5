using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>Which tax-authority e-invoicing provider (if any) is switched on.</summary>
public class TaxComplianceModuleSettings : BaseEntity
{
    public string ProviderCode { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
}
