namespace RetailPOS.Network.ServerSetup;

/// <summary>State of one server setup step.</summary>
public enum StepStatus
{
    /// <summary>
    /// Pending is zero, so an unset step starts as Pending.
    /// </summary>
    Pending = 0,
    Ok = 1,
    Changed = 2,
    WouldChange = 3,
    Failed = 4,
    Skipped = 5,
}
