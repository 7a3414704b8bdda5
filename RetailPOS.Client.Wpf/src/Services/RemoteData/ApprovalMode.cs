namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// Who gets to approve remote data changes.
/// </summary>
public enum ApprovalMode
{
    /// <summary>
    /// No explicit values are given, so Auto is 0 and is the default.
    /// </summary>
    Auto,
    Owner,
    Kinds,
}
