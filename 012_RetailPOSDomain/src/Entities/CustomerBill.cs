namespace RetailPOS.Domain.Entities;

/// <summary>
/// Customer is 0, the default scope when none is set.
/// </summary>
public enum BillScope
{
    Customer = 0,
    HeadAccount = 1,
    Group = 2,
}

public enum CustomerBillStatus
{
    Issued = 0,
    Cancelled = 1,
}
