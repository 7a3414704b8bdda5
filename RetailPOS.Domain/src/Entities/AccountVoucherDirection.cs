/*
 * Direction of an account voucher: Receipt (0) for money coming in, Payment (1) for money going
 * out.
 */
#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum AccountVoucherDirection
    {
        Receipt = 0,
        Payment = 1,
    }
}
