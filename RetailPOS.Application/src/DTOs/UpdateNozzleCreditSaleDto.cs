/*
 * Carries edits to the nozzle credit sale picked by Id; both manager-approval flags default to
 * false when omitted.
 */
namespace RetailPOS.Application.DTOs;

public record UpdateNozzleCreditSaleDto(
    int Id,
    int ProductId,
    int CreditVehicleId,
    decimal LitersSold,
    decimal UnitPrice,
    DateTime SlipDate,
    string SlipNo,
    bool IsEmergencyTransfer,
    int UserId,
    bool PriceApprovedByManager = false,
    bool LimitApprovedByManager = false);
