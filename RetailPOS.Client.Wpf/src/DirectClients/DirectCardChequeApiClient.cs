/*
 * Forwards card-takings settlement and cheque calls to the service given to the constructor,
 * returning each service Task as is. Range queries take a from and to date, which pass through
 * unchanged. List results are the service's own IReadOnlyList objects, not copies.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ICardChequeApiClient"/>. Delegates to
/// <see cref="ICardChequeService"/> in RetailPOS.Application. Pure pass-through — no business
/// logic here.
/// </summary>
public class DirectCardChequeApiClient : ICardChequeApiClient
{
    private readonly ICardChequeService _service;

    public DirectCardChequeApiClient(ICardChequeService service)
    {
        _service = service;
    }

    public Task<IReadOnlyList<CardTakingDto>> GetUnsettledCardTakingsAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetUnsettledCardTakingsAsync(from, to, ct);

    /// <summary>
    /// The settlement DTO the service produces comes back to the caller as the same object.
    /// </summary>
    public Task<CardSettlementDto> SettleCardTakingsAsync(SettleCardsDto dto, CancellationToken ct = default)
        => _service.SettleCardTakingsAsync(dto, ct);

    public Task<IReadOnlyList<CardSettlementDto>> GetCardSettlementsAsync(
        DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetCardSettlementsAsync(from, to, ct);

    public Task DeleteCardSettlementAsync(int id, CancellationToken ct = default)
        => _service.DeleteCardSettlementAsync(id, ct);

    public Task<IReadOnlyList<ChequeDto>> GetChequesAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => _service.GetChequesAsync(from, to, ct);

    public Task UpdateChequeAsync(UpdateChequeDto dto, CancellationToken ct = default)
        => _service.UpdateChequeAsync(dto, ct);

    /// <summary>
    /// The status string, id and date reach the service exactly as given; no status values are
    /// checked here.
    /// </summary>
    public Task SetChequeStatusAsync(int id, string status, DateTime date, CancellationToken ct = default)
        => _service.SetChequeStatusAsync(id, status, date, ct);
}
