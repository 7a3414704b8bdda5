/*
 * Declares immutable records that carry clinic patient input and clinic service data, with each
 * service nesting its own list of per-panel prices.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// IsActive defaults to true when a caller omits it.
/// </summary>
public record UpsertClinicPatientDto(int Id, string Name, DateTime? DateOfBirth, int? AgeYears,
    string? Gender, string? Phone, string? NationalId, string? Address,
    string? Allergies, string? Notes, int? PanelCustomerId, string? PanelMemberNo,
    int? FamilyHeadPatientId, bool IsActive = true);

public record ClinicPanelPriceDto(int PanelCustomerId, string PanelName, decimal Price);

/// <summary>
/// PanelPrices is a read-only list of panel-specific prices alongside the base Price.
/// </summary>
public record ClinicServiceDto(int Id, int ProductId, string Code, string Name, string? Category,
    decimal Price, int TaxRateId, decimal TaxPct, bool DoctorShareApplies, bool IsActive,
    IReadOnlyList<ClinicPanelPriceDto> PanelPrices);
