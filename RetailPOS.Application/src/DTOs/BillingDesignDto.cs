namespace RetailPOS.Application.DTOs;

/// <summary>Summary row for a list of billing designs.</summary>
public record BillingDesignSummaryDto(
    int      Id,
    string   Name,
    string   Description,
    bool     IsDefault,
    int      Version,
    DateTime SavedAt
);

/// <summary>Full design including its definition.</summary>
public record BillingDesignDto(
    int               Id,
    string            Name,
    bool              IsDefault,
    int               Version,
    BillingDefinition Definition
);

/// <summary>One entry in a design's version history.</summary>
public record BillingDesignVersionDto(
    int      Version,
    DateTime SavedAt,
    string   SavedBy
);
