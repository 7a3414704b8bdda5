namespace RetailPOS.Domain.Enums;

public enum RefundMode
{
    /// <summary>
    /// Cash is 0, the default for an unset refund mode.
    /// </summary>
    Cash = 0,
    Wallet = 1,
    CustomerAccountCredit = 2,
    ExchangeWithOtherItems = 3,
    /// <summary>Paid back into the customer's bank account.</summary>
    Bank = 4,
    /// <summary>Settled against the original card or other non-cash payment.</summary>
    Adjust = 5,
    // Other names the services use for a refund credited to the customer's account.
    CreditNote = CustomerAccountCredit,
    Credit = CustomerAccountCredit,
    CreditToAccount = CustomerAccountCredit,
    CreditBalance = CustomerAccountCredit,
    CustomerCredit = CustomerAccountCredit,
    OnAccount = CustomerAccountCredit,
}
