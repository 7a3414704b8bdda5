namespace RetailPOS.Domain.Entities;

/// <summary>
/// Draft is 0, so an unset payment status is never Paid.
/// </summary>
public enum SalaryPaymentStatus
{
    Draft = 0,
    Paid = 1,
    // Other names the services use for an unpaid slip.
    Pending = Draft,
    Generated = Draft,
}
