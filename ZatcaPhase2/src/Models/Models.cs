using System;
using System.Globalization;
using System.Text.Json.Serialization;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Models
{
    /// <summary>One invoice line as supplied by a POS/ERP side.</summary>
    public sealed class LineInput
    {
        /// <summary>
        /// Nullable yet defaults to empty, so a missing name serializes as "" unless null is sent
        /// explicitly.
        /// </summary>
        [JsonPropertyName("name")]
        public string? Name { get; set; } = "";

        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        [JsonPropertyName("unitPrice")]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Defaults to 15 with category "S", so a line that omits both is taxed at that rate.
        /// </summary>
        [JsonPropertyName("taxPercent")]
        public decimal TaxPercent { get; set; } = 15.0m;

        /// <summary>
        /// Lines in a non-"S" category carry their reason in the exemption code and text fields.
        /// </summary>
        [JsonPropertyName("taxCategory")]
        public string TaxCategory { get; set; } = "S";

        [JsonPropertyName("exemptionReasonCode")]
        public string? ExemptionReasonCode { get; set; }

        [JsonPropertyName("exemptionReason")]
        public string? ExemptionReason { get; set; }

        /// <summary>Optional line net override (else Quantity × UnitPrice).</summary>
        [JsonPropertyName("lineNet")]
        public decimal? LineNetAmount { get; set; }

        /// <summary>Optional line VAT override (else from net and rate).</summary>
        [JsonPropertyName("lineVat")]
        public decimal? LineTaxAmount { get; set; }

        /// <summary>Net amount = LineNetAmount or Quantity × UnitPrice.</summary>
        public decimal NetAmount => LineNetAmount
            ?? Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);

        /// <summary>VAT amount = LineTaxAmount or net × taxPercent/100.</summary>
        public decimal TaxAmount => LineTaxAmount
            ?? Math.Round(NetAmount * TaxPercent / 100m, 2, MidpointRounding.AwayFromZero);

        /// <summary>Gross amount (NetAmount + TaxAmount).</summary>
        public decimal GrossAmount => NetAmount + TaxAmount;
    }

    /// <summary>Two-decimal format, always with . decimal separator.</summary>
    public static class Num
    {
        /// <summary>
        /// Formats with invariant culture so a decimal comma never appears; 12.5 becomes "12.50",
        /// and values beyond two decimals are rounded by the format.
        /// </summary>
        public static string F2(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Double overload for callers holding floating values; output matches the decimal form.
        /// </summary>
        public static string F2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Result returned to the POS/ERP caller: the signed invoice plus continuity values.</summary>
    public class SubmissionResult
    {
        public bool Success { get; set; }

        public string Status { get; set; } = "";

        /// <summary>
        /// Hash and UUID of this invoice; the hash is what NextPih carries forward.
        /// </summary>
        public string InvoiceHash { get; set; } = "";
        public string InvoiceUuid { get; set; } = "";
        /// <summary>ICV used for this invoice.</summary>
        public int CurrentIcv { get; set; }
        /// <summary>ICV that should be used for the next invoice.</summary>
        public int NextIcv { get; set; }
        /// <summary>
        /// Hash chained into this invoice, echoed so the caller can verify continuity.
        /// </summary>
        public string PreviousInvoiceHash { get; set; } = "";
        /// <summary>PIH to use for the next invoice.</summary>
        public string NextPih { get; set; } = "";

        /// <summary>The signed XML generated for this invoice.</summary>
        public string SignedXml { get; set; } = "";
        /// <summary>The Base64 QR string of this invoice.</summary>
        public string QrBase64 { get; set; } = "";

        /// <summary>
        /// Raw request and response bodies of the API exchange, kept for logging and diagnosis.
        /// </summary>
        public string RequestJson { get; set; } = "";
        public string ResponseJson { get; set; } = "";
    }
}
