using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>Switch-on state of one optional module.</summary>
public class OptionalModuleSettings : BaseEntity
{
    public string ModuleCode { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
}
