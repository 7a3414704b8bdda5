namespace RetailPOS.Domain.Enums;

public enum SupplierType
{
    /// <summary>
    /// Local is 0, the default for an unset supplier type.
    /// </summary>
    Local = 0,
    Import = 1,
    /// <summary>Supplies both locally and by import.</summary>
    Both = 2,
}
