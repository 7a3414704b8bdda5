using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>Create or update a clinic service together with its panel prices.</summary>
public record UpsertClinicServiceDto(
    int Id,
    string Code,
    string Name,
    string Category,
    decimal Price,
    int? TaxRateId,
    bool DoctorShareApplies,
    bool IsActive,
    IReadOnlyList<ClinicPanelPriceDto> PanelPrices);

/// <summary>A selectable service/panel option (id + display name).</summary>
public record ClinicOptionDto(int Id, string Name);

/// <summary>One service line row of a visit.</summary>
public record ClinicVisitLineInputDto(int ServiceId, decimal Quantity, decimal UnitPrice, decimal DiscountPct = 0m);

/// <summary>A new clinic visit with its service lines, payment details and the terminal it was billed on.</summary>
public record CreateClinicVisitDto(
    string RequestKey,
    int PatientId,
    int? DoctorId,
    int ShiftSessionId,
    int UserId,
    string Complaint,
    string Notes,
    IReadOnlyList<ClinicVisitLineInputDto> Lines,
    decimal DiscountAmount,
    string PaymentMode,
    string? PaymentReference = null,
    int? MoneyAccountId = null,
    int? PanelCustomerId = null,
    int TerminalId = 0,
    string? ReferrerName = null);
