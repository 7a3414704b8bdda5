/*
 * Turns environment names into ZatcaEnvironment values and maps each value to its gateway base URI
 * and a lowercase name. It also declares the immutable records that carry onboarding credentials,
 * signed invoices and API call outcomes.
 */
using System;

namespace ZatcaPhase2.Models
{
    public static class ZatcaEnvironmentExtensions
    {
        /// <summary>
        /// Trimming and lowercasing first means " Production " and "SANDBOX" both parse, while any
        /// other text throws.
        /// </summary>
        public static ZatcaEnvironment Parse(string env) => env.Trim().ToLowerInvariant() switch
        {
            "sandbox" => ZatcaEnvironment.Sandbox,
            "simulation" => ZatcaEnvironment.Simulation,
            "production" => ZatcaEnvironment.Production,
            _ => throw new InvalidOperationException($"Invalid ZATCA environment '{env}'.")
        };
        public static string BaseUri(this ZatcaEnvironment env) => env switch
        {
            ZatcaEnvironment.Sandbox => "https://gw-fatoora.zatca.gov.sa/e-invoicing/developer-portal",
            ZatcaEnvironment.Simulation => "https://gw-fatoora.zatca.gov.sa/e-invoicing/simulation",
            ZatcaEnvironment.Production => "https://gw-fatoora.zatca.gov.sa/e-invoicing/core",
            _ => throw new ArgumentOutOfRangeException(nameof(env))
        };
        /// <summary>
        /// The lowercase enum name, e.g. Simulation gives "simulation", is accepted again by Parse.
        /// </summary>
        public static string Name(this ZatcaEnvironment env) => env.ToString().ToLowerInvariant();
    }

    // -- Result records for onboarding / CSID --------------------------------
    public sealed record CsidResult(string Certificate, string Secret, string RequestId);

    // -- Signed invoice bundle -----------------------------------------------
    public sealed record SignedInvoice(string Xml, string Hash, string QrBase64, string Uuid, string DigitalSignature);

    public sealed record ApiExchange(int StatusCode, string RequestBody, string ResponseBody);
    /// <summary>
    /// Accepted and Rejected are separate flags, and the cleared XML and QR are nullable.
    /// </summary>
    public sealed record SendOutcome(
        bool Accepted, string Status, ApiExchange Exchange, bool Rejected,
        string? ClearedXml, string? ClearedQrBase64);
}
