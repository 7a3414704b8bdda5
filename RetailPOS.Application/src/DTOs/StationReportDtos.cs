namespace RetailPOS.Application.DTOs;

/// <summary>Tank shape parameters used to build a dip -> liters chart.</summary>
public record DipChartShapeDto(string Shape, decimal LengthMm, decimal DiameterOrHeightMm, decimal WidthMm = 0, decimal StepMm = 10);

/// <summary>Month-end tank dip vs book-liter check line.</summary>
public record MonthEndCheckDto(
    string ProductName,
    string StationName,
    decimal BookLiters,
    decimal? DipLiters,
    decimal? Difference,
    decimal MonthSalesLiters,
    decimal? DifferencePct,
    DateTime? LastDipAt);

/// <summary>Generic station register entry.</summary>
public record StationRegisterDto(
    int Id,
    string Kind,
    DateTime EntryDate,
    string Title,
    string? RefNo,
    int? TankId,
    int? PumpId,
    int? NozzleId,
    int? UserId,
    decimal Amount,
    decimal Quantity,
    DateTime? DueDate,
    string? Status,
    string? Notes,
    string? PhotoPath,
    string? VoucherNo,
    string? LinkedName = null);
