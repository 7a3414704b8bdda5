/*
 * Describes one invoice request as bound from JSON, with an optional BuyerInput and a list of
 * lines, and derives type codes from the free-text InvoiceType and DocumentType fields. Unknown
 * values fall back quietly: any InvoiceType other than "simplified" counts as standard, and any
 * DocumentType other than credit or debit gets the invoice code.
 */
using System.Text.Json.Serialization;

namespace ZatcaPhase2.Models;

public sealed class InvoiceInput
{
    [JsonPropertyName("invoiceNumber")]
    public string InvoiceNumber { get; set; } = "";

    [JsonPropertyName("invoiceType")]
    public string InvoiceType { get; set; } = "standard"; // standard or simplified

    [JsonPropertyName("documentType")]
    public string DocumentType { get; set; } = "invoice"; // invoice, credit, debit

    /// <summary>
    /// IssueDate, IssueTime and DueDate have no default, so they are null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("issueDate")]
    public string IssueDate { get; set; }

    [JsonPropertyName("issueTime")]
    public string IssueTime { get; set; }

    [JsonPropertyName("dueDate")]
    public string DueDate { get; set; }

    [JsonPropertyName("icv")]
    public long Icv { get; set; } = 1;

    /// <summary>
    /// Default previous hash for a chain start, the hash of the text "0".
    /// </summary>
    [JsonPropertyName("previousInvoiceHash")]
    public string PreviousInvoiceHash { get; set; } = ZatcaPhase2.Services.Hashing.Base64OfHexSha256("0");

    [JsonPropertyName("currency")]
    public string Currency { get; set; } = "SAR";

    [JsonPropertyName("paymentMeansCode")]
    public string PaymentMeansCode { get; set; } = "10";

    [JsonPropertyName("buyer")]
    public BuyerInput? Buyer { get; set; }

    [JsonPropertyName("referenceInvoiceNumber")]
    public string? ReferenceInvoiceNumber { get; set; }

    [JsonPropertyName("referenceInvoiceUuid")]
    public string? ReferenceInvoiceUuid { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("lines")]
    public List<LineInput> Lines { get; set; } = new();

    /// <summary>
    /// Bound from the JSON key payableRounding, not payableRoundingAmount.
    /// </summary>
    [JsonPropertyName("payableRounding")]
    public decimal PayableRoundingAmount { get; set; } = 0m;

    /// <summary>
    /// Compares without regard to case, so "Simplified" and "SIMPLIFIED" match, while a misspelt
    /// value makes the invoice standard.
    /// </summary>
    public bool IsSimplified => InvoiceType.Equals("simplified", StringComparison.OrdinalIgnoreCase);
    public bool IsStandard => !IsSimplified;

    /// <summary>
    /// DocumentType is lower-cased with the invariant culture before matching: "Credit" gives
    /// "381", "debit" gives "383", and "invoice" or any other text gives "388".
    /// </summary>
    public string InvoiceTypeCode => DocumentType.ToLowerInvariant() switch
    {
        "credit" => "381",
        "debit" => "383",
        _ => "388"
    };

    /// <summary>
    /// Chosen only by IsSimplified and independent of DocumentType, so a simplified credit note
    /// still gets "0200000".
    /// </summary>
    public string InvoiceTypeName => IsSimplified ? "0200000" : "0100000";
}

public sealed class BuyerInput
{
    [JsonPropertyName("registrationName")]
    public string RegistrationName { get; set; } = "";

    [JsonPropertyName("vatNumber")]
    public string VatNumber { get; set; } = "";

    [JsonPropertyName("crn")]
    public string Crn { get; set; } = "";

    [JsonPropertyName("street")]
    public string Street { get; set; } = "";

    [JsonPropertyName("buildingNumber")]
    public string BuildingNumber { get; set; } = "";

    [JsonPropertyName("plotIdentification")]
    public string PlotIdentification { get; set; } = "";

    [JsonPropertyName("citySubdivisionName")]
    public string CitySubdivisionName { get; set; } = "";

    [JsonPropertyName("cityName")]
    public string CityName { get; set; } = "";

    [JsonPropertyName("postalZone")]
    public string PostalZone { get; set; } = "";

    [JsonPropertyName("countryCode")]
    public string CountryCode { get; set; } = "SA";
}
