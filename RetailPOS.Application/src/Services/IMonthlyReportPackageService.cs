namespace RetailPOS.Application.Services;

/// <summary>
/// One-tap monthly report package — Sales Register, Party
/// Ledger printout, Payment Receipt and Campaign report PDFs for a year-month,
/// bundled into one downloadable ZIP.
/// </summary>
public interface IMonthlyReportPackageService
{
    /// <summary>ZIP bytes containing one PDF per report section for the
    /// (year, month) calendar month.</summary>
    Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default);
}
