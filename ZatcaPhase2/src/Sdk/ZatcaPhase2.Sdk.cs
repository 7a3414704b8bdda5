/*
 * Flattens a SubmissionResult into a caller-facing response, or builds a failed response from a
 * message when there is no result to copy. On success ErrorMessage stays empty; otherwise
 * ExtractError builds it from the result's status and raw response body.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZatcaPhase2.Models;
using ZatcaPhase2.Security;

namespace ZatcaPhase2.Sdk;

public sealed class ZatcaInvoiceResponse
{
    public bool Success { get; set; }

    public string Status { get; set; } = "";

    public string InvoiceNumber { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string InvoiceHash { get; set; } = "";
    public string QrBase64 { get; set; } = "";
    public string SignedXml { get; set; } = "";
    public string ErrorMessage { get; set; } = "";

    internal static ZatcaInvoiceResponse From(string invoiceNumber, SubmissionResult r) => new()
    {
        Success = r.Success,
        Status = r.Status,
        InvoiceNumber = invoiceNumber,
        Uuid = r.InvoiceUuid,
        InvoiceHash = r.InvoiceHash,
        QrBase64 = r.QrBase64,
        SignedXml = r.SignedXml,
        ErrorMessage = r.Success ? "" : ExtractError(r)
    };

    /// <summary>
    /// Leaves Uuid, InvoiceHash, QrBase64 and SignedXml at their empty-string defaults.
    /// </summary>
    internal static ZatcaInvoiceResponse Failure(string invoiceNumber, string message) => new()
    {
        Success = false,
        Status = "ERROR",
        InvoiceNumber = invoiceNumber,
        ErrorMessage = message
    };

    /// <summary>
    /// With Status "X" and a blank ResponseJson this yields "ZATCA rejected the document (X)."; a
    /// non-blank body is appended verbatim after a space.
    /// </summary>
    private static string ExtractError(SubmissionResult r) =>
        string.IsNullOrWhiteSpace(r.ResponseJson)
            ? $"ZATCA rejected the document ({r.Status})."
            : $"ZATCA rejected the document ({r.Status}). {r.ResponseJson}";
}
