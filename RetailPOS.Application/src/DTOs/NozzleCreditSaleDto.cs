namespace RetailPOS.Application.DTOs;

/// <summary>Read model for an open-shift nozzle credit sale (query).</summary>
public record NozzleCreditSaleDto(
    int Id, int ProductId, string ProductName,
    int CreditVehicleId, string VehiclePlateNumber,
    decimal LitersSold, decimal UnitPrice, decimal Amount,
    DateTime EntryTime, DateTime SlipDate,
    string? SlipNo = null, bool IsEmergencyTransfer = false, bool IsSettled = false,
    string? CustomerName = null, int ShiftSessionId = 0, string? InvoiceNo = null,
    string? EnteredBy = null, bool ShiftOpen = true,
    int VehicleCode = 0,
    int? SalesmanUserId = null,
    DateTime? OperationalDate = null)
{
    /// <summary>Record-sale durumunda duzeltilebilir (henuz fatura ile tasfiye edilmemis).</summary>
    public bool CanChange => !IsSettled;
}
