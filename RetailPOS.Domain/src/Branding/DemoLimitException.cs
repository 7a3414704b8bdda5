namespace RetailPOS.Domain.Branding;

/// <summary>
/// Thrown when a demo install reaches one of its limits; carries the module
/// and the cap that was hit.
/// </summary>
public sealed class DemoLimitException(string module, int cap)
    : InvalidOperationException(
        $"Demo limit reached - the demo allows only {cap} {DemoModules.Noun(module)}. Activate the software to remove the limits.")
{
    /// <summary>
    /// The module key passed to DemoModules.Noun to build the message.
    /// </summary>
    public string Module { get; } = module;
    public int Cap { get; } = cap;
}
