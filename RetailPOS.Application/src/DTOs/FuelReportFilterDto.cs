/*
 * Bundles a required date range with optional identifier and trip status filters, each defaulting
 * to null when omitted.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// As a record, two filters with the same field values compare as equal.
/// </summary>
public record FuelReportFilterDto(
    DateTime FromDate,
    DateTime ToDate,
    int?     ProductId        = null,
    int?     TankerId         = null,
    int?     DriverEmployeeId = null,
    int?     SupplierId       = null,
    int?     CustomerId       = null,
    string?  TripStatus       = null
);
