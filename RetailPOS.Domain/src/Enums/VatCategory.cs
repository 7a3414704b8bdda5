/*
 * VAT categories valued 0 to 2; Zero is another name for ZeroRated (1).
 */
namespace RetailPOS.Domain.Enums
{
    public enum VatCategory
    {
        Standard = 0,
        ZeroRated = 1,
        Exempt = 2,
        Zero = ZeroRated,
    }
}
