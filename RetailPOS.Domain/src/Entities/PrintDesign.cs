using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A saved print layout for one document type; its definitions are kept as versions.</summary>
public class PrintDesign : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public int CurrentVersion { get; set; }
}

public class PrintDesignVersion : BaseEntity
{
    public int PrintDesignId { get; set; }
    public int Version { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; }
    public int? SavedByUserId { get; set; }
}
