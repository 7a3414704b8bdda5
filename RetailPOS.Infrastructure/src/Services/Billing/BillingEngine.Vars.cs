namespace RetailPOS.Infrastructure.Services.Billing;

internal sealed partial class BillingEngine
{
    /// <summary>Shared values of the engine, in scope in BillingEngine.cs.</summary>
    internal static class Vars
    {
        /// <summary>Stands in for a sale's customer that is not among the bill's parties.</summary>
        internal static readonly PartyX _Missing = new(0, "", "", null, null, null, null, null, null, null,
            null, null, null, 0m, 0m, null, null, null);
    }

    /// <summary>Groups compare by key only, so rows with the same key share one group whatever its caption.</summary>
    private static readonly IEqualityComparer<(IComparable Key, string Caption)> GroupEq =
        EqualityComparer<(IComparable Key, string Caption)>.Create((a, b) => Equals(a.Key, b.Key), g => g.Key?.GetHashCode() ?? 0);
}
