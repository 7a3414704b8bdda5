using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IReportApiClient"/> used by the
/// standalone desktop build. Calls <see cref="IReportService"/> directly instead
/// of making an HTTP request, so reports keep working with no web server and no
/// network round-trip.
/// </summary>
public class DirectReportApiClient : IReportApiClient
{
    private readonly IReportService _service;

    public DirectReportApiClient(IReportService service)
    {
        _service = service;
    }

    /// <summary>
    /// The date range goes to the service unchanged, so any handling of the time of day or
    /// inclusive bounds happens there.
    /// </summary>
    public Task<ReportsDashboardDto> GetDashboardAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.GetDashboardAsync(fromDate, toDate, ct);
}
