namespace RetailPOS.Domain.Enums;

/// <summary>Drug control class. Drives which SaleValidationService rule applies on a pharmacy sale.</summary>
public enum DrugSchedule
{
    /// <summary>
    /// OTC is 0, so an unset schedule falls under the OTC rule.
    /// </summary>
    OTC = 0,
    Prescription = 1,
    Controlled = 2,
    None = OTC,
}
