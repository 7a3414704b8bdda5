/*
 * Transfers between money accounts. The account options feed a CreateMoneyTransferDto, which
 * creates a transfer and, together with an id, also updates one. Transfers are listed by date
 * range and deleted by id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of transfers between money accounts.</summary>
public interface IMoneyTransferApiClient
{
    Task<IReadOnlyList<MoneyAccountOptionDto>> GetMoneyAccountsAsync(CancellationToken ct = default);
    Task<MoneyTransferDto> CreateAsync(CreateMoneyTransferDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<MoneyTransferDto>> ListAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<MoneyTransferDto> UpdateAsync(int id, CreateMoneyTransferDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
}
