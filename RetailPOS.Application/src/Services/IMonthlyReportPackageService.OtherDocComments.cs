namespace RetailPOS.Application.Services;

/// <summary>
/// Monthly report package (design doc 33.2).
/// </summary>
public interface IMonthlyReportPackageService
{
    /// <summary>
    /// Builds a downloadable package for the given month.
    /// </summary>
    Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default);
}
