namespace RetailPOS.Application.Services;

/// <summary>
/// Monthly report package.
/// </summary>
public interface IMonthlyReportPackageService
{
    /// <summary>
    /// Builds a downloadable package for the given month.
    /// </summary>
    Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default);
}
