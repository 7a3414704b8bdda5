namespace RetailPOS.Network.ServerSetup;

/// <summary>The change log used when none is given: writes nowhere.</summary>
public sealed class NullChangeLog : IChangeLog
{
    public void Write(string line) { }
}
