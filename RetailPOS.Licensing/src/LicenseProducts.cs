namespace RetailPOS.Licensing;

/// <summary>
/// The RetailPOS products a licence key can be signed for. A key signed for one product is rejected by
/// the other build (LicenseStatus.WrongProduct), which is what keeps RetailPOS and ArabianPOS
/// from sharing a licence despite sharing one platform codebase.
/// </summary>
public static class LicenseProducts
{
    /// <summary>
    /// These strings are written into signed keys, so renaming one makes its issued keys fail as
    /// WrongProduct.
    /// </summary>
    public const string RetailPos = "RetailPOS.Desktop";
    public const string ArabianPos = "ArabianPOS.Desktop";

    public static readonly IReadOnlyList<string> All = [RetailPos, ArabianPos];

    /// <summary>
    /// Any other value, including an unknown one, shows the TaldeviaTill label; the comparison is
    /// case-sensitive.
    /// </summary>
    public static string DisplayName(string product) =>
        product == ArabianPos ? "ArabianPOS (Saudi Arabia)" : "TaldeviaTill (Pakistan)";
}
