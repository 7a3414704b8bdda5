/*
 * Posts JSON to the ZATCA gateway for onboarding and for invoice submission. The onboarding calls
 * send a CSR or a compliance request id and turn the reply into a CsidResult. The invoice calls
 * send the hash, the UUID and the base64 XML under the certificate's Authorization value. Every
 * request goes through SendAsync, which returns the status, the request JSON and the response body
 * as an ApiExchange. ParseValidationStatus is then applied to that exchange to get a success flag
 * and an upper-case status.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

/// <summary>HTTP client for ZATCA e-invoicing APIs (onboarding / compliance / reporting / clearance).</summary>
public sealed class ZatcaApiClient
{
    private const string ApiVersion = "V2";
    private readonly HttpClient http;
    private readonly ZatcaEnvironment env;
    private readonly string? baseUri;

    /// <summary>
    /// A non-blank <paramref name="baseUri"/> replaces the environment's gateway root, e.g. to
    /// reach a local gateway.
    /// </summary>
    public ZatcaApiClient(ZatcaEnvironment env, HttpClient http = null, string? baseUri = null)
    {
        this.env = env;
        // Trimming the trailing slash matters because every path starts with "/". Without it, a
        // base ending in "/" joined to "/compliance" would give a double slash.
        this.baseUri = string.IsNullOrWhiteSpace(baseUri) ? null : baseUri.TrimEnd('/');
        // The 60-second timeout applies only to the client created here. A caller-supplied
        // HttpClient keeps its own settings.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Sends the CSR together with the OTP to obtain a compliance certificate.
    /// </summary>
    public async Task<(CsidResult Result, ApiExchange Exchange)> RequestComplianceCsidAsync(string csrPem, string otp)
    {
        // The CSR PEM text, including its header and footer lines, is UTF-8 encoded and then
        // base64 encoded.
        var payload = new { csr = Convert.ToBase64String(Encoding.UTF8.GetBytes(csrPem)) };
        // The OTP goes in a request header rather than in the JSON body.
        var exchange = await SendAsync(HttpMethod.Post, "/compliance", payload, new()
        {
            ["OTP"] = otp,
        });
        return (ParseCsidResponse(exchange), exchange);
    }

    /// <summary>
    /// Exchanges a compliance CSID for the production certificate and secret.
    /// </summary>
    public async Task<(CsidResult Result, ApiExchange Exchange)> RequestProductionCsidAsync(
        CertificateInfo complianceCert, string complianceRequestId)
    {
        var payload = new { compliance_request_id = complianceRequestId };
        // This call is authorized with the compliance certificate's header value, not a production
        // one.
        var exchange = await SendAsync(HttpMethod.Post, "/production/csids", payload,
            new() { ["Authorization"] = complianceCert.AuthHeaderValue });
        return (ParseCsidResponse(exchange), exchange);
    }

    // ---- compliance check (per-invoice) ----

    public Task<ApiExchange> ValidateComplianceAsync(CertificateInfo cert, SignedInvoice signed)
        => SubmitInvoiceAsync("/compliance/invoices", cert, signed, new()
        {
            ["Accept-Language"] = "en",
        });

    // ---- reporting / clearance ----

    /// <summary>Submits an invoice for clearance.</summary>
    public Task<ApiExchange> ClearInvoiceAsync(CertificateInfo cert, SignedInvoice signed)
        => SubmitInvoiceAsync("/invoices/clearance/single", cert, signed, new()
        {
            ["Clearance-Status"] = "1",
            ["Accept-Language"] = "en",
        });

    /// <summary>Submits an invoice for reporting.</summary>
    public Task<ApiExchange> ReportInvoiceAsync(CertificateInfo cert, SignedInvoice signed)
        => SubmitInvoiceAsync("/invoices/reporting/single", cert, signed, new()
        {
            ["Accept-Language"] = "en",
        });

    /// <summary>
    /// Each public caller passes a newly built dictionary, so adding Authorization here does not
    /// carry over between calls.
    /// </summary>
    private Task<ApiExchange> SubmitInvoiceAsync(string path, CertificateInfo cert, SignedInvoice signed,
        Dictionary<string, string> extraHeaders)
    {
        var payload = new
        {
            invoiceHash = signed.Hash,
            uuid = signed.Uuid,
            invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(signed.Xml)),
        };

        // Indexer assignment overwrites any Authorization entry already in the dictionary.
        extraHeaders["Authorization"] = cert.AuthHeaderValue;
        return SendAsync(HttpMethod.Post, path, payload, extraHeaders);
    }

    public static (bool Success, string Status) ParseValidationStatus(ApiExchange exchange)
    {
        // 200 and 202 are both treated as successful submissions.
        bool httpSuccess = exchange.StatusCode is 200 or 202;
        // Any other status returns FAILED without reading the body.
        if (!httpSuccess)
            return (false, "FAILED");

        try
        {
            using var doc = JsonDocument.Parse(exchange.ResponseBody);
            var root = doc.RootElement;

            string status = "UNKNOWN";
            // A string validationResults.status takes precedence, then reportingStatus, then
            // clearanceStatus. If none is present, the status stays UNKNOWN.
            if (root.TryGetProperty("validationResults", out var vr) && vr.TryGetProperty("status", out var s)
                && s.ValueKind == JsonValueKind.String)
            {
                // Upper-casing lets a value such as "Pass" match "PASS" below.
                status = s.GetString().ToUpperInvariant();
            }
            else if (root.TryGetProperty("reportingStatus", out var rs))
            {
                status = rs.GetString()?.ToUpperInvariant() ?? "UNKNOWN";
            }
            else if (root.TryGetProperty("clearanceStatus", out var cs))
            {
                status = cs.GetString()?.ToUpperInvariant() ?? "UNKNOWN";
            }

            // Only these four statuses count as success. For example, "NOT_REPORTED" returns
            // (false, "NOT_REPORTED").
            bool success = status is "PASS" or "WARNING" or "REPORTED" or "CLEARED";
            return (success, status);
        }
        catch
        {
            // Invalid JSON, a root that is not an object, or a status property that is not a
            // string all end here.
            return (false, "UNPARSEABLE");
        }
    }

    private async Task<ApiExchange> SendAsync(HttpMethod method, string path, object payload,
        Dictionary<string, string> headers)
    {
        // A non-null override base replaces the environment root.
        var url = (baseUri ?? env.BaseUri()) + path;
        // The same indented JSON is sent and returned in the exchange, so the recorded request
        // matches what was posted.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

        using var request = new HttpRequestMessage(method, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        request.Headers.TryAddWithoutValidation("Accept-Version", ApiVersion);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        // Caller headers are added after the defaults, with no format validation.
        foreach (var (header, value) in headers)
            request.Headers.TryAddWithoutValidation(header, value);

        // Non-success HTTP codes are not thrown; they come back in the ApiExchange for the caller
        // to interpret. Network errors and timeouts propagate as exceptions.
        using var response = await http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        return new ApiExchange((int)response.StatusCode, json, body);
    }

    private static CsidResult ParseCsidResponse(ApiExchange exchange)
    {
        // Statuses 200 to 202 are accepted here, including 201, which ParseValidationStatus treats
        // as a failure.
        bool httpSuccess = exchange.StatusCode is >= 200 and <= 202;
        if (!httpSuccess)
            throw new InvalidOperationException($"ZATCA onboarding failed (HTTP {exchange.StatusCode}): {exchange.ResponseBody}");

        using var doc = JsonDocument.Parse(exchange.ResponseBody);
        var root = doc.RootElement;
        // A missing or null property becomes "", which the check below then rejects.
        var binarySecurityToken = root.TryGetProperty("binarySecurityToken", out var bst) ? bst.GetString() ?? "" : "";
        var secret = root.TryGetProperty("secret", out var sec) ? sec.GetString() ?? "" : "";
        // A numeric requestID is kept as its raw JSON text, so 1234567890 becomes "1234567890".
        var requestId = root.TryGetProperty("requestID", out var rid)
            ? (rid.ValueKind == JsonValueKind.Number ? rid.GetRawText() : rid.GetString() ?? "")
            : "";

        if (string.IsNullOrEmpty(binarySecurityToken) || string.IsNullOrEmpty(secret))
            throw new InvalidOperationException("Invalid onboarding response: missing certificate/secret.");

        // binarySecurityToken is the base64 of the issued PEM certificate.
        var pem = Encoding.UTF8.GetString(Convert.FromBase64String(binarySecurityToken));
        return new CsidResult(pem, secret, requestId);
    }
}
