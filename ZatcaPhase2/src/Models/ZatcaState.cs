using System;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Models
{
    /// <summary>
    /// Per-account ICV/PIH continuity record: next ICV, PIH, last UUID, last invoice number
    /// and last submission date.
    /// </summary>
    public class ZatcaState
    {
        public string VatNumber { get; set; } = "";
        public string Environment { get; set; } = "";
        /// <summary>Next ICV for this account/VAT+env.</summary>
        public int CurrentIcv { get; set; } = 1;
        /// <summary>PIH = base64 hash of the previous invoice.</summary>
        public string PreviousInvoiceHash { get; set; } = ZatcaPhase2.Services.Hashing.Base64OfHexSha256("0");
        /// <summary>
        /// Last UUID and number let a retry be matched to the invoice already sent.
        /// </summary>
        public string LastInvoiceUuid { get; set; } = "";
        public string LastInvoiceNumber { get; set; } = "";
        /// <summary>
        /// MinValue marks an account that has never submitted.
        /// </summary>
        public DateTime LastSubmissionDate { get; set; } = DateTime.MinValue;
    }
}
