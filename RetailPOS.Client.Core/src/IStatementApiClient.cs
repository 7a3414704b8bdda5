/*
 * Customer statement calls over a date range: one customer's statement, a list of summary rows for
 * the range with no customer filter, and a customer's statement as PDF bytes.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IStatementApiClient
{
    Task<CustomerStatementDto> GetCustomerStatementAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<List<StatementSummaryRowDto>> GetStatementSummaryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<byte[]> GenerateStatementPdfAsync(int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
}
