namespace RetailPOS.Application.DTOs;

/// <summary>Doctor lookup row for prescribing (includes registration no and speciality).</summary>
public record PharmacyDoctorOptionDto(int Id, string Name, string? RegistrationNo, string? Speciality);
