using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.Services.PdfToUbl;

/// <summary>
/// cac:Party — the shared shape of AccountingSupplierParty and
/// AccountingCustomerParty.
/// </summary>
public partial class UblParty : ObservableObject
{
    /// <summary>cac:PartyName/cbc:Name</summary>
    [ObservableProperty] private string name = "";
    /// <summary>cac:PartyTaxScheme/cbc:CompanyID — the VAT registration.</summary>
    [ObservableProperty] private string vatNumber = "";

    /// <summary>
    /// cac:PartyIdentification/cbc:ID where schemeID="CRN" — the Commercial
    /// Registration.
    /// </summary>
    [ObservableProperty] private string crNumber = "";

    // cac:PostalAddress
    [ObservableProperty] private string buildingNumber = "";
    /// <summary>
    /// Kept as a string like the other address fields; any value is accepted and none is checked.
    /// </summary>
    [ObservableProperty] private string additionalNumber = "";
    [ObservableProperty] private string street = "";
    [ObservableProperty] private string district = "";           // cbc:CitySubdivisionName
    [ObservableProperty] private string city = "";               // cbc:CityName
    [ObservableProperty] private string postalCode = "";         // cbc:PostalZone
    /// <summary>
    /// Defaults to SA; a foreign party must have it edited.
    /// </summary>
    [ObservableProperty] private string countryCode = "SA";      // cac:Country/cbc:IdentificationCode
}
