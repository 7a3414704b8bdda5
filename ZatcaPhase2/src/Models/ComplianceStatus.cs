/*
 * Records the outcome of a set of named compliance checks for one environment and VAT number, one
 * ComplianceCheckEntry per dictionary key, shaped to round-trip through JSON.
 */
using System.Text.Json.Serialization;

namespace ZatcaPhase2.Models;

public sealed class ComplianceStatus
{
    [JsonPropertyName("environment")]
    public string Environment { get; set; } = "";

    [JsonPropertyName("vat")]
    public string Vat { get; set; } = "";

    [JsonPropertyName("checks")]
    public Dictionary<string, ComplianceCheckEntry> Checks { get; set; } = new();

    /// <summary>
    /// Stored as its own flag rather than computed from Checks in this class, so whoever fills
    /// Checks must set it as well.
    /// </summary>
    [JsonPropertyName("allRequiredPassed")]
    public bool AllRequiredPassed { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTime? UpdatedAt { get; set; }
}

public sealed class ComplianceCheckEntry
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("passed")]
    public bool Passed { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("httpStatus")]
    public int HttpStatus { get; set; }

    /// <summary>
    /// This and the next two strings have no initializer, so they stay null and serialize as null
    /// unless assigned.
    /// </summary>
    [JsonPropertyName("invoiceNumber")]
    public string InvoiceNumber { get; set; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; set; }

    [JsonPropertyName("responseFile")]
    public string ResponseFile { get; set; }

    [JsonPropertyName("checkedAt")]
    public DateTime CheckedAt { get; set; }
}
