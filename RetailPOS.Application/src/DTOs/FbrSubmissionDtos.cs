/*
 * Immutable records carry invoice lines to an external tax API as JSON, read its replies, and give
 * a flat view of queued submissions. The JsonPropertyName attributes fix the wire names, so
 * renaming a parameter leaves the JSON unchanged.
 */
using System.Text.Json.Serialization;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Each positional parameter becomes a property whose JSON key is fixed by its attribute. Keys such
/// as "uoM" and "whiT_1" must keep their exact casing. furtherTax, sroScheduleNo, whiT_2 and
/// whiT_Section_1 are strings, so they serialize as JSON strings rather than numbers.
/// </summary>
public record FbrInvoiceItemPayload(
    [property: JsonPropertyName("hsCode")] string hsCode,
    [property: JsonPropertyName("productCode")] string productCode,
    [property: JsonPropertyName("productDescription")] string productDescription,
    [property: JsonPropertyName("rate")] decimal rate,
    [property: JsonPropertyName("uoM")] string uoM,
    [property: JsonPropertyName("quantity")] decimal quantity,
    [property: JsonPropertyName("valueSalesExcludingST")] decimal valueSalesExcludingST,
    [property: JsonPropertyName("salesTaxApplicable")] decimal salesTaxApplicable,
    [property: JsonPropertyName("retailPrice")] decimal retailPrice,
    [property: JsonPropertyName("stWithheldAtSource")] decimal stWithheldAtSource,
    [property: JsonPropertyName("extraTax")] decimal extraTax,
    [property: JsonPropertyName("furtherTax")] string furtherTax,
    [property: JsonPropertyName("sroScheduleNo")] string sroScheduleNo,
    [property: JsonPropertyName("fedPayable")] decimal fedPayable,
    [property: JsonPropertyName("cvt")] decimal cvt,
    [property: JsonPropertyName("whiT_1")] decimal whiT_1,
    [property: JsonPropertyName("whiT_2")] string whiT_2,
    [property: JsonPropertyName("whiT_Section_1")] string whiT_Section_1,
    [property: JsonPropertyName("whiT_Section_2")] decimal whiT_Section_2,
    [property: JsonPropertyName("totalValues")] decimal totalValues,
    [property: JsonPropertyName("discount")] decimal discount
);

/// <summary>
/// Every field except StatusCode is nullable, so a missing key deserializes to null. A missing
/// statusCode becomes 0.
/// </summary>
public record FbrApiResponse(
    [property: JsonPropertyName("statusCode")] int StatusCode,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage,
    [property: JsonPropertyName("result")] string? Result,
    [property: JsonPropertyName("timestamp")] DateTime? Timestamp,
    [property: JsonPropertyName("errors")] List<string>? Errors
);

/// <summary>
/// This record has no JsonPropertyName attributes, so its JSON names follow the serializer's naming
/// policy.
/// </summary>
public record FbrSubmissionQueueItemDto(
    int Id,
    int SalesInvoiceId,
    string InvoiceNo,
    string Status,
    string? FbrInvoiceNumber,
    DateTime? SubmittedAt,
    string? ErrorMessage,
    int RetryCount
);
