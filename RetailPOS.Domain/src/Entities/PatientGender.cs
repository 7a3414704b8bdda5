namespace RetailPOS.Domain.Entities;

/// <summary>
/// Unspecified is 0, so an unset gender is never Male or Female.
/// </summary>
public enum PatientGender
{
    Unspecified = 0,
    Male = 1,
    Female = 2,
    /// <summary>Either gender (a lab range that applies to both, or a patient with none recorded).</summary>
    Unknown = Unspecified,
    Any = Unspecified,
}
