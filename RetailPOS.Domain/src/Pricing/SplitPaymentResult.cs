namespace RetailPOS.Domain.Pricing;

/// <summary>
/// How a sale's payment parts split between the cash that stays, the non-cash
/// parts, the change handed back and what stays on the account.
///
/// <see cref="CashKept"/> is never negative - <see cref="SplitPayment.Resolve"/>
/// rejects cases where non-cash parts already exceed the total, which is the
/// only way the maths could produce more change than cash handed over.
/// </summary>
public sealed record SplitPaymentResult(
    decimal Paid,
    decimal Change,
    decimal CashKept,
    decimal NonCashKept,
    decimal OnAccount);
