using System;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// One nozzle's meter readings for a shift. ClosingReading is null until the closing reading is
    /// saved, and MeterRolloverAt is null unless a value is given.
    /// </summary>
    public record NozzleShiftReadingDto(
        int Id,
        int NozzleId,
        string NozzleNumber,
        string PumpName,
        string ProductName,
        decimal OpeningReading,
        decimal? ClosingReading,
        decimal UnitPriceAtReading,
        decimal LitersSold,
        decimal SaleAmount,
        int? SalesInvoiceId,
        int? CreditVehicleId,
        string? CreditVehiclePlateNumber,
        string? CreditCustomerName,
        decimal? MeterRolloverAt = null,
        // Liters pumped for the meter test and put back in the tank; not sold.
        decimal TestLiters = 0);

    /// <summary>
    /// CreditVehicleId is optional; null records the closing without a credit vehicle.
    /// </summary>
    public record SaveClosingReadingDto(decimal ClosingReading, int? CreditVehicleId, decimal TestLiters = 0);

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
    /// <summary>
    /// Optional flags default to false and SlipNo to null, so callers omitting them create a
    /// normal, unapproved slip.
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
        bool PriceApprovedByManager = false);
#endif
}
