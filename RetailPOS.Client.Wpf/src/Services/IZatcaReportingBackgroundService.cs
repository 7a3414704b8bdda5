namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Background service that drains ZATCA Phase 2 e-invoicing
/// submissions to FATOORAH. Scans for sales invoices missing a PIH /
/// hash / QR + sitting in the "flagged for review" state, retries
/// with backoff, and logs throttling. Disabled when the company's
/// <c>tblCompanies.ZatcaEnabled</c> flag is off so SA is the only
/// country where this actually does anything.
/// </summary>
public interface IZatcaReportingBackgroundService
{
    /// <summary>
    /// Safe to start for every company; the service itself checks the ZATCA flag before submitting.
    /// </summary>
    void Start();
    void Stop();
}
