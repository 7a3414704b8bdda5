/*
 * Declares one call that takes a year and a month and returns the package as raw bytes.
 */
namespace RetailPOS.Client.Core.ApiClient;

public interface IMonthlyReportPackageApiClient
{
    Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default);
}
