/*
 * Passes a monthly report package request straight to the application service and returns the
 * bytes it produces.
 */
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>Monthly report package backed directly by the application service.</summary>
public class DirectMonthlyReportPackageApiClient : IMonthlyReportPackageApiClient
{
    private readonly RetailPOS.Application.Services.IMonthlyReportPackageService _service;

    public DirectMonthlyReportPackageApiClient(RetailPOS.Application.Services.IMonthlyReportPackageService service)
    {
        _service = service;
    }

    /// <summary>
    /// Year and month go through unchecked, and the byte array comes back as the service built it.
    /// </summary>
    public Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default)
        => _service.GenerateMonthlyPackageAsync(year, month, ct);
}
