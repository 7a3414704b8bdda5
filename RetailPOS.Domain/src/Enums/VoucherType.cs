/*
 * Voucher types valued 0 to 8, from Receipt and Payment through OpeningBalance.
 */
namespace RetailPOS.Domain.Enums;

public enum VoucherType
{
    Receipt = 0,
    Payment = 1,
    Journal = 2,
    Contra = 3,
    Sales = 4,
    SalesReturn = 5,
    Purchase = 6,
    PurchaseReturn = 7,
    OpeningBalance = 8
}
