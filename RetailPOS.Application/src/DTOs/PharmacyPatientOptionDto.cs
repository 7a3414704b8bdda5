namespace RetailPOS.Application.DTOs;

/// <summary>Patient lookup row for pharmacy prescribing.</summary>
public record PharmacyPatientOptionDto(
    int Id,
    string Mrn,
    string Name,
    string? Phone,
    string? NationalId,
    string? Allergies,
    int? PanelCustomerId = null,
    string? PanelMemberNo = null,
    string? PanelName = null);
