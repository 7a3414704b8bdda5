namespace RetailPOS.Domain.Entities;

/// <summary>
/// Unspecified is 0, so an unset gender is never Male or Female.
/// </summary>
public enum PatientGender
{
    Unspecified = 0,
    Male = 1,
    Female = 2,
}
