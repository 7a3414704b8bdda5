namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// The outcome of applying a remote command: its status, a message, and where known the real
/// id and document number.
/// </summary>
public sealed record ApplyOutcome(string Status, string Message, int? RealId = null, string? DocNo = null)
{
    /// <summary>
    /// Only Status and Message are set, so RealId and DocNo stay null.
    /// </summary>
    public static ApplyOutcome Reject(string message) => new("Rejected", message);
}
