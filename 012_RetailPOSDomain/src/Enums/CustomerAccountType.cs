namespace RetailPOS.Domain.Enums;

public enum CustomerAccountType
{
    /// <summary>
    /// WalkIn is 0, the default for an unset customer account type.
    /// </summary>
    WalkIn = 0,
    Regular = 1,
    Business = 2,
    Wholesale = 3
}
