using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Pricing;

/// <summary>One leg of a split payment.</summary>
public sealed record PaymentPart(PaymentMode Mode, decimal Amount, string? Reference = null, int? MoneyAccountId = null);
