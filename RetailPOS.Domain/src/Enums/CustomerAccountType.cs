namespace RetailPOS.Domain.Enums;

public enum CustomerAccountType
{
    /// <summary>
    /// WalkIn is 0, the default for an unset customer account type.
    /// </summary>
    WalkIn = 0,
    Regular = 1,
    Business = 2,
    Wholesale = 3,
    /// <summary>An account customer that buys on credit terms.</summary>
    Credit = 4,
    /// <summary>A fleet (transport) account.</summary>
    Fleet = 5,
    // Other names the services use: the walk-in account is the cash customer.
    Cash = WalkIn,
    CashCustomer = WalkIn,
    Retail = Regular,
}
