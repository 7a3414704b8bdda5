#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum FbrSubmissionStatus
    {
        /// <summary>
        /// Pending is 0, the default for an unset submission status.
        /// </summary>
        Pending = 0,
        Submitted = 1,
        Failed = 2,
        /// <summary>Another name for Submitted: FBR accepted the invoice.</summary>
        Accepted = Submitted,
    }
}
