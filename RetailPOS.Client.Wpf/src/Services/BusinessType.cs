/*
 * Enumerates eight business types; Retail, listed first, is the default zero value.
 */
namespace RetailPOS.Client.Wpf.Services;

public enum BusinessType
{
    Retail,
    Restaurant,
    PetrolPump,
    Pharmacy,
    Distribution,
    FuelDistribution,
    MedicalClinic,
    Catering
}
