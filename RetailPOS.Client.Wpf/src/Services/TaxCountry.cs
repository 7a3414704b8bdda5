namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Which jurisdiction the tax-configuration panel is driving.
/// Pakistan shows three rates (Std / Red / Struct) with FBR sales-tax
/// numbering; Saudi Arabia shows just the standard VAT rate and
/// "TRN" labels once <c>tblCompanies.Country = 'SA'</c>.
/// </summary>
public enum TaxCountry
{
    /// <summary>
    /// Selects the Pakistan layout with three rates and FBR numbering.
    /// </summary>
    Pakistan,
    /// <summary>
    /// Selects the Saudi layout with a single standard VAT rate and TRN labels.
    /// </summary>
    SaudiArabia
}
