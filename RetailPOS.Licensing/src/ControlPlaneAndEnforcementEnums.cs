using System.Text.Json.Serialization;

namespace RetailPOS.Licensing;

public enum ControlPlaneResponseStatus
{
    Valid,
    Malformed,
    InvalidSignature,
    WrongLicense,
    NonceMismatch,
}

/// <summary>
/// Enforcement levels, ordered from least to most restrictive
/// (Active &lt; Warning &lt; ReadOnly &lt; Locked).
/// </summary>
[JsonConverter(typeof(TolerantEnforcementStateConverter))]
public enum EnforcementState
{
    /// <summary>
    /// Declaration order encodes restrictiveness; reordering members changes any comparison made on
    /// their numeric values.
    /// </summary>
    Active,
    Warning,
    ReadOnly,
    Locked,
}
