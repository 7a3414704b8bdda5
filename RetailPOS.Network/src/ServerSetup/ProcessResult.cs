namespace RetailPOS.Network.ServerSetup;

/// <summary>How an external program ended: its exit code and its output (standard output then error).</summary>
public sealed record ProcessResult(int ExitCode, string Output)
{
    public bool Success => ExitCode == 0;
}
