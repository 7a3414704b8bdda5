using Microsoft.EntityFrameworkCore;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>One remote entry as the Remote Approvals screen and the posting pass see it.</summary>
public sealed class RemoteLogRow
{
    public long HubId { get; set; }
    /// <summary>
    /// Temporary ids are resolved only against entries from this same device.
    /// </summary>
    public int DeviceId { get; set; }
    public string? DeviceLabel { get; set; }
    /// <summary>
    /// Must equal the command's UserId, or ApplyAsync refuses the entry.
    /// </summary>
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string Idem { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Summary { get; set; } = "";   // short text for the table
    /// <summary>The exact command to send.</summary>
    public string CommandJson { get; set; } = "";
    /// <summary>
    /// PostAsync sets this to Applying before sending, then to the outcome's status.
    /// </summary>
    public string Status { get; set; } = "";    // RemoteStatus
    public string? Message { get; set; }        // why it was rejected / the error
    /// <summary>The id the laptop itself printed on this entry while offline.</summary>
    public int? TempId { get; set; }
    /// <summary>The id this device was given once it was posted - what a later transfer refers to.</summary>
    public int? RealId { get; set; }
    public string? DocNo { get; set; }
    public DateTime ReceivedUtc { get; set; }
    public DateTime? DecidedUtc { get; set; }
    public string? DecidedBy { get; set; }
    /// <summary>Set when this device has taken the entry; it no longer offers that entry.</summary>
    public int Reported { get; set; }
}
