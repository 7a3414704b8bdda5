/*
 * Holds the seller's configuration as JSON-bound properties, derives a digits-only VAT number and
 * a single seller name from them, and checks required fields through Validate. Validate relies on
 * NormalizedVat, so the VAT is judged after separators are stripped, while the other checked
 * fields are only tested for being non-blank.
 */
using System.Text.Json.Serialization;

namespace ZatcaPhase2.Models;

public sealed class CompanySettings
{
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "simulation";

    [JsonPropertyName("otp")]
    public string Otp { get; set; } = "";

    /// <summary>
    /// Null until set; nothing in this class compares it with the current time or checks the OTP
    /// itself.
    /// </summary>
    [JsonPropertyName("otpIssuedAt")]
    public DateTime? OtpIssuedAt { get; set; }

    [JsonPropertyName("vat")]
    public string Vat { get; set; } = "";

    [JsonPropertyName("companyName")]
    public string CompanyName { get; set; } = "";

    [JsonPropertyName("sellerNameEn")]
    public string SellerNameEn { get; set; } = "";

    [JsonPropertyName("sellerNameAr")]
    public string SellerNameAr { get; set; } = "";

    [JsonPropertyName("commonName")]
    public string CommonName { get; set; } = "";

    [JsonPropertyName("organizationName")]
    public string OrganizationName { get; set; } = "";

    [JsonPropertyName("branchName")]
    public string BranchName { get; set; } = "Main Branch";

    [JsonPropertyName("branchIndustry")]
    public string BranchIndustry { get; set; } = "";

    [JsonPropertyName("crn")]
    public string Crn { get; set; } = "";

    [JsonPropertyName("registrationName")]
    public string RegistrationName { get; set; } = "";

    /// <summary>
    /// Several JSON keys differ from the property names: country, city, district and postalCode
    /// bind to CountryCode, CityName, CitySubdivisionName and PostalZone, so renaming either side
    /// changes the stored format.
    /// </summary>
    [JsonPropertyName("country")]
    public string CountryCode { get; set; } = "SA";

    [JsonPropertyName("city")]
    public string CityName { get; set; } = "";

    [JsonPropertyName("district")]
    public string CitySubdivisionName { get; set; } = "";

    [JsonPropertyName("street")]
    public string Street { get; set; } = "";

    [JsonPropertyName("buildingNumber")]
    public string BuildingNumber { get; set; } = "";

    [JsonPropertyName("postalCode")]
    public string PostalZone { get; set; } = "";

    [JsonPropertyName("plotIdentification")]
    public string PlotIdentification { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("invoiceTypeMask")]
    public string InvoiceTypeMask { get; set; } = "1100";

    [JsonPropertyName("deviceSerialNumber")]
    public string DeviceSerialNumber { get; set; } = "";

    [JsonPropertyName("solutionName")]
    public string SolutionName { get; set; } = "RalnoliaDsktp";

    [JsonPropertyName("solutionModel")]
    public string SolutionModel { get; set; } = "ZATCA";

    [JsonPropertyName("vatRate")]
    public decimal VatRate { get; set; } = 15.0m;

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts and treats a null Vat as empty; for example
    /// "3000-0000-0000-003" becomes "300000000000003", which is 15 digits.
    /// </summary>
    public string NormalizedVat => new string((Vat ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Returns the first of RegistrationName, SellerNameAr, SellerNameEn and CompanyName that is
    /// not null or whitespace, in that order; with RegistrationName blank and SellerNameAr set,
    /// SellerNameAr wins, and if all four are blank the result is an empty string.
    /// </summary>
    public string EffectiveSellerName =>
        new[] { RegistrationName, SellerNameAr, SellerNameEn, CompanyName }
        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";

    /// <summary>
    /// Throws InvalidOperationException at the first failing rule and returns without effect when
    /// every rule passes; fields not tested here, such as CityName or PostalZone, may still be
    /// blank afterwards.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Vat) || string.IsNullOrWhiteSpace(CompanyName))
            throw new InvalidOperationException("Company VAT and Company Name are required.");
        // The length test must come before the index reads below, so they never run on an empty
        // string, which would throw IndexOutOfRangeException instead of the intended message.
        if (NormalizedVat.Length != 15)
            throw new InvalidOperationException("Invalid VAT format. VAT must be 15 digits and start/end with 3.");
        if (NormalizedVat[0] != '3' || NormalizedVat[^1] != '3')
            throw new InvalidOperationException("Invalid VAT format. VAT must be 15 digits and start/end with 3.");
        if (string.IsNullOrWhiteSpace(CitySubdivisionName))
            throw new InvalidOperationException("District/City sub-division is required for CSR generation.");
        if (string.IsNullOrWhiteSpace(BuildingNumber))
            throw new InvalidOperationException("Building number is required for CSR generation.");
        if (string.IsNullOrWhiteSpace(BranchIndustry))
            throw new InvalidOperationException("Business category (industry) is required for CSR generation.");
    }
}
