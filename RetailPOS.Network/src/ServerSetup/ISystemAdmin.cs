namespace RetailPOS.Network.ServerSetup;

/// <summary>
/// Everything the controller needs from a Windows server PC's own
/// operating system: running an external program to completion asynchronously,
/// reading/writing the HKLM registry, and whether this process is elevated.
///
/// Tests substitute an in-memory simulator behind this seam.
/// </summary>
public interface ISystemAdmin
{
    bool IsElevated();

    /// <summary>Read one value; <c>null</c> if <paramref name="subKey"/> or
    /// <paramref name="name"/> does not exist (never throws for a missing
    /// key).</summary>
    object? ReadRegistry(string subKey, string name);

    /// <summary>The value names directly under <paramref name="subKey"/>, in
    /// an unspecified order; an empty array if the key does not exist or
    /// holds no values.</summary>
    string[] ReadRegistryValueNames(string subKey);

    /// <summary>
    /// The name and the value are written under the given HKLM subkey.
    /// </summary>
    void WriteRegistryString(string subKey, string name, string value);
    /// <summary>
    /// The value is passed as an int, which is the same width as a 32-bit registry DWORD.
    /// </summary>
    void WriteRegistryDword(string subKey, string name, int value);

    /// <summary>
    /// The task completes only when the program has run to completion.
    /// </summary>
    Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken ct = default);
}
