namespace RetailPOS.Licensing;

/// <summary>
/// Canonical product ids stamped in every license. A given binary enforces
/// exactly one — a key minted for one product is rejected (WrongProduct) by
/// the other, which is how RetailPOS and ArabianPOS stay independently
/// licensable.
/// </summary>
public static class LicenseProducts
{
    public const string RetailPos = "RetailPOS.Desktop";
    public const string ArabianPos = "ArabianPOS.Desktop";

    public static readonly IReadOnlyList<string> All = [RetailPos, ArabianPos];

    /// <summary>
    /// Any product id other than ArabianPos, including RetailPos and unknown or null values, falls
    /// through to the RetailPOS display name.
    /// </summary>
    public static string DisplayName(string product) => product == ArabianPos
        ? "ArabianPOS (Saudi Arabia)"
        : "Lorbevel RetailPOS (Pakistan)";
}
