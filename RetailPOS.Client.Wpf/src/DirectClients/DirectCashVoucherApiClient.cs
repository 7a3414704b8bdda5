/*
 * Forwards party, balance and voucher calls to the cash voucher service. Only GetPartiesAsync
 * awaits and copies into a new List. Every other method returns the service's Task, and ListAsync
 * passes back the service's own IReadOnlyList.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ICashVoucherApiClient"/>. Delegates to
/// <see cref="ICashVoucherService"/> in RetailPOS.Application. No business logic lives here.
/// </summary>
public class DirectCashVoucherApiClient : ICashVoucherApiClient
{
    private readonly ICashVoucherService _service;

    public DirectCashVoucherApiClient(ICashVoucherService service)
    {
        _service = service;
    }

    public async Task<List<VoucherPartyDto>> GetPartiesAsync(CancellationToken ct = default)
        => (await _service.GetPartiesAsync(ct)).ToList();

    /// <summary>
    /// This call, UpdateAsync and DeleteAsync pair a kind string with a numeric id, and both values
    /// go to the service unchanged.
    /// </summary>
    public Task<decimal> GetBalanceAsync(string kind, int partyId, CancellationToken ct = default)
        => _service.GetBalanceAsync(kind, partyId, ct);

    public Task<VoucherResultDto> RecordAsync(VoucherInputDto dto, CancellationToken ct = default)
        => _service.RecordAsync(dto, ct);

    /// <summary>
    /// A null terminalId is forwarded as null.
    /// </summary>
    public Task<IReadOnlyList<SavedVoucherDto>> ListAsync(DateTime date, int? terminalId, CancellationToken ct = default)
        => _service.ListAsync(date, terminalId, ct);

    public Task UpdateAsync(string kind, int id, UpdatePartyPaymentDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(kind, id, dto, ct);

    public Task DeleteAsync(string kind, int id, CancellationToken ct = default)
        => _service.DeleteAsync(kind, id, ct);
}
