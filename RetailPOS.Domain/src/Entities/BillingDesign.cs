/*
 * Holds bill layouts and their saved versions. Each version row points at its design through
 * BillingDesignId and keeps the layout definition as JSON text. The design also carries a
 * CurrentVersion number.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A saved customer-bill layout; its definitions are kept as versions.</summary>
public class BillingDesign : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public int CurrentVersion { get; set; }
}

/// <summary>
/// One saved definition of a design, numbered by Version, with when it was saved and by which user.
/// </summary>
public class BillingDesignVersion : BaseEntity
{
    public int BillingDesignId { get; set; }
    public int Version { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; }
    public int? SavedByUserId { get; set; }
}
