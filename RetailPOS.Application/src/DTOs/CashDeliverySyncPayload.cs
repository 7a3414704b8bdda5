/*
 * Records carrying cash slip and credit slip entries as sync payloads.
 */
namespace RetailPOS.Application.DTOs;

public record CashSlipSyncPayload(DateTime SlipDate, decimal Amount, string? Notes);
/// <summary>
/// Credit vehicle, product and liters default to zero when they are left out.
/// </summary>
public record CreditSlipSyncPayload(DateTime SlipDate, decimal Amount, string VehiclePlateNumber, string CustomerName, string? Notes, int CreditVehicleId = 0, int ProductId = 0, decimal LitersSold = 0m);
