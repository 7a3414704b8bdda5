/*
 * Carries the removed and kept counts for products, customers and suppliers from one sample-data
 * removal pass, along with their totals.
 */
namespace RetailPOS.Infrastructure.Persistence;

/// <summary>Result of a sample-data removal pass.</summary>
public sealed record SampleRemovalResult(
    int ProductsRemoved,
    int ProductsKept,
    int CustomersRemoved,
    int CustomersKept,
    int SuppliersRemoved,
    int SuppliersKept)
{
    /// <summary>
    /// For example, removing 3 products, 2 customers and 1 supplier gives 6.
    /// </summary>
    public int TotalRemoved => ProductsRemoved + CustomersRemoved + SuppliersRemoved;
    public int TotalKept => ProductsKept + CustomersKept + SuppliersKept;
}
