using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

/// <summary>
/// Extra values a printed receipt needs about a completed sale.
/// </summary>
public record ReceiptExtrasDto(
    string? CashierName,
    string? TerminalName,
    string? CustomerCode,
    string? CustomerPhone,
    string? CustomerVat,
    bool IsWalkIn,
    decimal? BalanceBefore,
    decimal? BalanceAfter,
    int LoyaltyPoints,
    decimal RoundingAmount,
    IReadOnlyList<ReceiptLineExtraDto> Lines);
