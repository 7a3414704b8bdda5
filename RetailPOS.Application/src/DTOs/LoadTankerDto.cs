namespace RetailPOS.Application.DTOs;

/// <summary>
/// Whole-trip tanker load: AP supplier bill + payment + fuel CostLayers all in one transaction.
/// </summary>
public record LoadTankerDto(
    string RequestKey,                  // Idempotency key for the supplier invoice
    int TankerId,
    int? DriverEmployeeId,
    int? AssistantEmployeeId,
    int SupplierId,
    string? SupplierInvoiceNo,
    string? DepotOrderNo,
    DateTime? LoadedAt,
    string? PlannedStations,
    string? Notes,
    IReadOnlyList<FuelLoadLineInputDto> Lines,
    decimal OtherCharges = 0,           // freight, tax, misc — added to bill total
    decimal AmountPaid = 0,             // cash/bank up front; 0 = full credit
    string PaymentMode = "Bank",        // "Cash" or "Bank" — ignored when AmountPaid == 0
    int? TerminalId = null,             // required when PaymentMode == "Cash"
    int? MoneyAccountId = null);        // required when PaymentMode == "Bank"
