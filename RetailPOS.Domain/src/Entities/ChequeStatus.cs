/*
 * Cheque statuses valued 0 to 3: pending, deposited, cleared or bounced.
 */
namespace RetailPOS.Domain.Entities;

public enum ChequeStatus
{
    Pending = 0,
    Deposited = 1,
    Cleared = 2,
    Bounced = 3,
}
