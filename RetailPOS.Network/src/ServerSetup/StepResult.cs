namespace RetailPOS.Network.ServerSetup;

/// <summary>One step of the prepare run; FixHint says what to do when it failed or was skipped.</summary>
public sealed record StepResult(string Id, string Title, StepStatus Status, string Detail, string? FixHint = null);

/// <summary>Everything one prepare run reported, and the app login's password when it was set.</summary>
public sealed class ServerPrepareOutcome
{
    public List<StepResult> Steps { get; } = new();

    /// <summary>Handed back only when the login was confirmed as db_owner of the database.</summary>
    public string? AppPassword { get; set; }

    /// <summary>True when no step failed.</summary>
    public bool Success => Steps.All(s => s.Status != StepStatus.Failed);
}
