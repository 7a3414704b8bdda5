namespace RetailPOS.Domain.Enums;

public enum PaymentMode
{
    /// <summary>
    /// Cash is 0, the default for an unset payment mode.
    /// </summary>
    Cash = 0,
    Card = 1,
    Bank = 2,
    Wallet = 3,
    Credit = 4,
    Split = 5,
    UpiQr = 6,
    Cheque = 7,
    SetOff = 8,
    /// <summary>Paid in part; the rest stays on the customer's account.</summary>
    Partial = 9,
    /// <summary>Refused as a way to receive or pay a voucher; Card is the mode that is taken.</summary>
    CreditCard = 10,
    // Other names the services use for the modes above.
    Visa = Card,
    BankTransfer = Bank,
    MobileWallet = Wallet,
    Deferred = Credit,
    Transfer = SetOff,
}
