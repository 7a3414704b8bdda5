namespace RetailPOS.Application.DTOs;

/// <summary>Batch-update claim status for one or more sale_details rows.</summary>
public record UpdateClaimStatusDto(
    IReadOnlyList<int> SaleDetailIds,
    string             Status,
    string?            ClaimReference,
    decimal?           PaidAmount,
    string?            Notes);
