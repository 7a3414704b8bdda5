/*
 * Declares private immutable records, with value equality, that the service uses to carry party
 * balances, shift documents and cash movements.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class FinancialReportService : IFinancialReportService
{
  private sealed record PartyBalance(int Id, string Code, string Name, decimal Balance);

  private sealed record ShiftDoc(DateTime Date, string Voucher,
    string Narration, decimal Amount);

  /// <summary>
  /// Pairs one shift with its window end and two string-keyed lists of documents, one for cash and
  /// one by mode.
  /// </summary>
  private sealed record ShiftDocs(RetailPOS.Domain.Entities.ShiftSession Shift,
    string Caption, DateTime WindowEnd,
    Dictionary<string, List<ShiftDoc>> Cash,
    Dictionary<string, List<ShiftDoc>> ByMode);

  private sealed record CashMove(int EntryId, string Category, decimal Movement, DateTime Date, bool IsLine, bool IsInitial);

  private sealed record CashFlowCore(decimal Opening, List<CashMove> Moves,
    decimal Closing, bool Reconciles);
}
