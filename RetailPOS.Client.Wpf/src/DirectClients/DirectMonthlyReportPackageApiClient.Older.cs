using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IMonthlyReportPackageApiClient"/>.
/// Wraps the shared <see cref="IMonthlyReportPackageService"/> with no transport step.
/// </summary>
public class DirectMonthlyReportPackageApiClient : IMonthlyReportPackageApiClient
{
    private readonly IMonthlyReportPackageService _service;

    public DirectMonthlyReportPackageApiClient(IMonthlyReportPackageService service)
    {
        _service = service;
    }

    /// <summary>
    /// Returns the package as raw bytes straight from the service. Year and month are not validated
    /// here.
    /// </summary>
    public Task<byte[]> GenerateMonthlyPackageAsync(
        int year, int month, CancellationToken ct = default)
        => _service.GenerateMonthlyPackageAsync(year, month, ct);
}
