using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.DTOs;

/// <summary>Lightweight row for the invoice e-design list — no definition JSON.</summary>
public record BillingDesignSummaryDto(
    int Id,
    string Name,
    string? Description,
    bool IsDefault,
    int Version,
    DateTime SavedAt);

/// <summary>Full design row including its definition (for loading into the designer).</summary>
public record BillingDesignDto(int Id, string Name, bool IsDefault, int Version,
                               BillingDefinition Definition);

/// <summary>One historical save of a design.</summary>
public record BillingDesignVersionDto(int Version, DateTime SavedAt, string? SavedBy);
