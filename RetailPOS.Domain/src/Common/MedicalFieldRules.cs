using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Common;

/// <summary>
/// The Medical Studio's fields only mean something on a medical install.
///
/// Two medical editions share this: Pharmacy and Medical Clinic. On a retail
/// or restaurant install the studio fields stay hidden.
/// </summary>
public static class MedicalFieldRules
{
    /// <summary>
    /// These must spell the edition names used as business types elsewhere, and case is ignored.
    /// "Pharmacy" is also the name IsMedicalUnitPreset matches, so renaming it changes which unit
    /// preset counts as medical.
    /// </summary>
    public const string Pharmacy = "Pharmacy";
    /// <summary>
    /// In Show, a blank or whitespace lockedEdition falls back to businessType. Any type other than
    /// these two names, blank included, is not medical, so the studio fields stay hidden.
    /// </summary>
    public const string MedicalClinic = "MedicalClinic";

    /// <summary>
    /// When is a Pharmacy Studio field shown.
    /// <paramref name="lockedEdition"/> wins over <paramref name="businessType"/>
    /// on an edition image, because an edition build still shares one
    /// appsettings.json.
    /// </summary>
    public static bool Show(string businessType, string? lockedEdition = null) =>
        IsMedical(string.IsNullOrWhiteSpace(lockedEdition) ? businessType : lockedEdition);

    /// <summary>Pharmacy or Medical Clinic.</summary>
    public static bool IsMedical(string businessType) =>
        string.Equals(businessType, Pharmacy, StringComparison.OrdinalIgnoreCase)
        || string.Equals(businessType, MedicalClinic, StringComparison.OrdinalIgnoreCase);

    /// <summary>The Medical Studio's field keys.</summary>
    public static readonly IReadOnlySet<string> StudioFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Generic", "Schedule", "ColdChain", "Manufacturer"
    };

    /// <summary>True when the key is one of the Medical Studio's fields.</summary>
    public static bool IsMedicalStudioField(string key) => StudioFieldKeys.Contains(key);

    /// <summary>True for the medical unit preset.</summary>
    public static bool IsMedicalUnitPreset(string presetName) =>
        string.Equals(presetName, Pharmacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does the module belong to a medical edition.
    /// </summary>
    public static bool IsMedicalModule(PermissionModule module) =>
        module is PermissionModule.Pharmacy
               or PermissionModule.Doctors
               or PermissionModule.Biller
               or PermissionModule.Consultation
               or PermissionModule.Consummables
               or PermissionModule.Dental
               or PermissionModule.Immunization
               or PermissionModule.Lab
               or PermissionModule.SurgeryPackage
               or PermissionModule.UltraSound;

}
