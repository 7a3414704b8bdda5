namespace RetailPOS.Domain.Branding;

/// <summary>
/// The one business type this client build can run.
/// </summary>
public static class BusinessEdition
{
    /// <summary>
    /// static readonly rather than const, so other assemblies read the value at run time instead of
    /// compiling it into their own code.
    /// </summary>
    public static readonly string Locked = "Retail";
}
