/*
 * Two entities store a report design and its saved definitions: each ReportStudioDesignVersion row
 * points back to its design through ReportStudioDesignId and holds one DefinitionJson, while the
 * design row keeps name, folder and source.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A saved Report Studio report over one data source; its definitions are kept as versions.</summary>
public class ReportStudioDesign : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Folder { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public int CurrentVersion { get; set; }
}

public class ReportStudioDesignVersion : BaseEntity
{
    public int ReportStudioDesignId { get; set; }
    public int Version { get; set; }
    public string DefinitionJson { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; }
    /// <summary>
    /// Nullable, so a version can be saved with no user recorded.
    /// </summary>
    public int? SavedByUserId { get; set; }
}
