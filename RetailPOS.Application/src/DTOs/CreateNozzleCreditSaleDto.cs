/*
 * Carries one credit-slip fuel sale for a vehicle within a shift session.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// The three flags default to false unless the caller sets them.
/// </summary>
public record CreateNozzleCreditSaleDto(
    int ShiftSessionId,
    int ProductId,
    int CreditVehicleId,
    decimal LitersSold,
    decimal UnitPrice,
    int EntryUserId,
    DateTime SlipDate,
    string? SlipNo = null,
    bool IsEmergencyTransfer = false,
    bool PriceApprovedByManager = false,
    bool LimitApprovedByManager = false);
