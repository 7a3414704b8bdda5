namespace RetailPOS.Application.DTOs;

/// <summary>Lightweight summary of a print design.</summary>
public record PrintDesignSummaryDto(
    int Id,
    string Name,
    string DocumentType,
    bool IsDefault,
    int CurrentVersion,
    DateTime UpdatedAt,
    string UpdatedBy);

/// <summary>
/// Full design, including its definition.
/// DefinitionJson is the raw JSON blob.
/// </summary>
public record PrintDesignDto(
    int    Id,
    string Name,
    string DocumentType,
    bool   IsDefault,
    int    Version,
    string DefinitionJson);

/// <summary>Payload for creating or updating a design document.</summary>
public record SavePrintDesignDto(
    int?   Id,
    string Name,
    string DocumentType,
    string DefinitionJson);

/// <summary>A single version row of a design's history.</summary>
public record PrintDesignVersionDto(
    int      Version,
    DateTime SavedAt,
    string   SavedBy,
    bool     IsCurrent);
