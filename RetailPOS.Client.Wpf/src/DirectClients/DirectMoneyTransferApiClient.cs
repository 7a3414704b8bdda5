/*
 * Forwards every money-transfer call unchanged to the application service. It returns the
 * service's own tasks and DTOs, so nothing is mapped or awaited here. Exceptions and cancellation
 * reach the caller exactly as the service raises them.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>IMoneyTransferApiClient backed directly by the application's MoneyTransferService.</summary>
public class DirectMoneyTransferApiClient : IMoneyTransferApiClient
{
    /// <summary>
    /// Injected service that every method delegates to.
    /// </summary>
    private readonly RetailPOS.Application.Services.IMoneyTransferService _service;

    public DirectMoneyTransferApiClient(RetailPOS.Application.Services.IMoneyTransferService service)
    {
        _service = service;
    }

    public Task<IReadOnlyList<MoneyAccountOptionDto>> GetMoneyAccountsAsync(CancellationToken ct = default)
        => _service.GetMoneyAccountsAsync(ct);

    public Task<MoneyTransferDto> CreateAsync(CreateMoneyTransferDto dto, CancellationToken ct = default)
        => _service.CreateAsync(dto, ct);

    /// <summary>
    /// The date range is passed as given; any bounds checking or inclusivity is left to the
    /// service.
    /// </summary>
    public Task<IReadOnlyList<MoneyTransferDto>> ListAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        => _service.ListAsync(fromDate, toDate, ct);

    /// <summary>
    /// Update reuses the create DTO, with the id choosing which transfer the service changes.
    /// </summary>
    public Task<MoneyTransferDto> UpdateAsync(int id, CreateMoneyTransferDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    /// <summary>
    /// Returns a plain Task with no result, so the caller learns of failure only through an
    /// exception from the service.
    /// </summary>
    public Task DeleteAsync(int id, CancellationToken ct = default)
        => _service.DeleteAsync(id, ct);
}
