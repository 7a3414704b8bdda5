/*
 * Card takings are listed as unsettled over a date range and settled through one SettleCardsDto
 * into a single CardSettlementDto. Settlements can then be listed or deleted by id. Cheques are
 * listed by date range, edited through a DTO, or given a status string together with its date.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of card-takings settlement and the cheque register.</summary>
public interface ICardChequeApiClient
{
    Task<IReadOnlyList<CardTakingDto>> GetUnsettledCardTakingsAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<CardSettlementDto> SettleCardTakingsAsync(SettleCardsDto dto, CancellationToken ct = default);
    Task<IReadOnlyList<CardSettlementDto>> GetCardSettlementsAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task DeleteCardSettlementAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<ChequeDto>> GetChequesAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task UpdateChequeAsync(UpdateChequeDto dto, CancellationToken ct = default);
    Task SetChequeStatusAsync(int id, string status, DateTime date, CancellationToken ct = default);
}
