/*
 * Vouchers are addressed by a kind string plus an id: balance, update and delete all take the
 * kind, while RecordAsync carries it inside VoucherInputDto. ListAsync returns one day's saved
 * vouchers, with an optional terminal id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of cash, payment and receipt vouchers.</summary>
public interface ICashVoucherApiClient
{
    Task<List<VoucherPartyDto>> GetPartiesAsync(CancellationToken ct = default);
    Task<decimal> GetBalanceAsync(string kind, int partyId, CancellationToken ct = default);
    Task<VoucherResultDto> RecordAsync(VoucherInputDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<SavedVoucherDto>> ListAsync(DateTime date, int? terminalId, CancellationToken ct = default);
    Task UpdateAsync(string kind, int id, UpdatePartyPaymentDto dto, CancellationToken ct = default);
    Task DeleteAsync(string kind, int id, CancellationToken ct = default);
}
