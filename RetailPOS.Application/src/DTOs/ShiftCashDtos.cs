namespace RetailPOS.Application.DTOs;

/// <summary>One salesman</summary>
public record SalesmanAccountDto(
    int UserId,
    string Name,
    string Nozzles,
    decimal Liters,
    decimal Sales,
    decimal CreditSlips,
    decimal CardHandedIn,
    decimal CashHandedIn,
    decimal DueCash,
    decimal Difference,
    bool HandedIn,
    bool Posted);

/// <summary>Pump -> salesman link</summary>
public record PumpSalesmanDto(
    int PumpId,
    string PumpName,
    string Nozzles,
    int? SalesmanUserId);

/// <summary>The whole per-salesman cash view</summary>
public record SalesmanShiftDto(
    IReadOnlyList<PumpSalesmanDto> Pumps,
    IReadOnlyList<SalesmanAccountDto> Accounts);

/// <summary>The salesman's handover counts</summary>
public record SaveSalesmanCashDto(
    int ShiftSessionId,
    int UserId,
    decimal CashHandedIn,
    decimal CardHandedIn,
    string? Notes = null);

/// <summary>A fuel own-use issue during the shift</summary>
public record CreateOwnUseDto(
    int ShiftSessionId,
    int ProductId,
    decimal Liters,
    string IssuedTo,
    int UserId,
    string? Notes = null,
    DateTime? At = null);
