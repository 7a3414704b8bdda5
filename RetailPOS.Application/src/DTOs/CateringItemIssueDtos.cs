namespace RetailPOS.Application.DTOs;

/// <summary>One line of the per-event item tally, with the running balance.</summary>
public record CateringItemIssueDto(
    int Id,
    int ItemId,
    string ItemName,
    string? Category,
    decimal Planned,
    decimal Issued,
    decimal Returned,
    decimal Broken,
    decimal Missing,
    decimal Outstanding,
    bool ChargeToClient,
    decimal ChargePerPiece,
    decimal ReplacementCost,
    decimal Available,
    DateTime? IssuedAt,
    DateTime? ReturnedAt,
    string? Notes);

/// <summary>
/// Planning input for one catalogue item at one event. It holds only the intended quantity, while
/// returned, broken and missing counts come through ReturnCateringItemDto.
/// </summary>
public record PlanCateringItemDto(int EventId, int ItemId, decimal Planned, string? Notes = null);

/// <summary>Reconcile a handed-back line: pieces returned / broken / gone.</summary>
public record ReturnCateringItemDto(
    int IssueId,
    decimal Returned,
    decimal Broken,
    decimal Missing,
    bool ChargeToClient,
    decimal? ChargePerPiece);
