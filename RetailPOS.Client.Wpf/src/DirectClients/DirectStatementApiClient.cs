using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="IStatementApiClient"/> used by the
/// standalone desktop build: calls <see cref="IStatementService"/> directly instead
/// of issuing an HTTP request, so statement generation and PDF export keeps working
/// offline in the same process.
/// </summary>
public class DirectStatementApiClient : IStatementApiClient
{
    private readonly IStatementService _service;

    public DirectStatementApiClient(IStatementService service)
    {
        _service = service;
    }

    public Task<CustomerStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default) => _service.GetCustomerStatementAsync(customerId, fromDate, toDate, ct);

    /// <summary>
    /// The summary rows are copied into a list because the client interface returns List.
    /// </summary>
    public async Task<List<StatementSummaryRowDto>> GetStatementSummaryAsync(DateTime fromDate, DateTime toDate,
        CancellationToken ct = default)
        => (await _service.GetStatementSummaryAsync(fromDate, toDate, ct)).ToList();

    /// <summary>
    /// The PDF is built in memory for a single customer and date range, and the bytes are handed
    /// back whole.
    /// </summary>
    public Task<byte[]> GenerateStatementPdfAsync(int customerId, DateTime fromDate, DateTime toDate,
        CancellationToken ct = default) => _service.GenerateStatementPdfAsync(customerId, fromDate, toDate, ct);
}
