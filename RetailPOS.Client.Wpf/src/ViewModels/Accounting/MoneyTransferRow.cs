using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Accounting;

/// <summary>One row of the Money-Transfers grid — the transfer plus its
/// pre-computed display label.
/// `record` so rows get value equality.</summary>
public record MoneyTransferRow(MoneyTransferDto Transfer, string KindLabel);
