namespace RetailPOS.Domain.Enums;

public enum RefundMode
{
    /// <summary>
    /// Cash is 0, the default for an unset refund mode.
    /// </summary>
    Cash = 0,
    Wallet = 1,
    CustomerAccountCredit = 2,
    ExchangeWithOtherItems = 3
}
