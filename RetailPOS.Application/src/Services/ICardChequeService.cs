using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// A card taking claimed by a settlement is no longer listed as unsettled until that settlement is
/// deleted. Cheques move only through SetChequeStatusAsync.
/// </summary>
public interface ICardChequeService
{
    /// <summary>Cash-basis card takings in a period that no settlement claims yet.</summary>
    Task<IReadOnlyList<CardTakingDto>> GetUnsettledCardTakingsAsync(DateTime from, DateTime to, CancellationToken ct = default);

    /// <summary>Records a bank settlement for chosen card takings — ledger side + bank top-up.
    /// Returns the saved settlement (with its cheque/bank-entry reference set).</summary>
    Task<CardSettlementDto> SettleCardTakingsAsync(SettleCardsDto dto, CancellationToken ct = default);

    /// <summary>Most recent settlements in a period (Voucher entry list).</summary>
    Task<IReadOnlyList<CardSettlementDto>> GetCardSettlementsAsync(DateTime from, DateTime to, CancellationToken ct = default);

    /// <summary>Deletes a settlement (un-settles its takings) + reverses its deposit bank entry.</summary>
    Task DeleteCardSettlementAsync(int id, CancellationToken ct = default);

    /// <summary>Cheques whose receive/issue date falls in a period.</summary>
    Task<IReadOnlyList<ChequeDto>> GetChequesAsync(DateTime from, DateTime to, CancellationToken ct = default);

    /// <summary>
    /// Edits cheque details only. Clearing and bouncing go through SetChequeStatusAsync, which
    /// carries the bank and ledger effects.
    /// </summary>
    Task UpdateChequeAsync(UpdateChequeDto dto, CancellationToken ct = default);

    /// <summary>Marks a cheque Cleared/Bounced on 'date' (the shop's today by default): a
    /// cleared yours-side deposit credits the bank and no longer counts as cash in hand; a
    /// bounce backs the cheque out as returned — any posted payment request is unwound too.</summary>
    Task SetChequeStatusAsync(int id, string status, DateTime date, CancellationToken ct = default);
}
