using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>Thin VM wrapper around a queue row — adds WPF-only flags without
/// dragging UI concerns into the Application DTO.</summary>
public partial class ZatcaQueueRow : ObservableObject
{
    public ZatcaQueueRow(ZatcaSubmissionQueueItemDto item) { Item = item; }

    public ZatcaSubmissionQueueItemDto Item { get; }

    /// <summary>Local date-relative bucket: "5 min" / "8 h" / "2 d 3 h".</summary>
    public string Age
    {
        get
        {
            // Signing time wins over issue time; it is converted to local because IssuedAt is
            // compared to local Now as it stands. With neither set, Age is empty.
            var ts = (Item.SignedAtUtc?.ToLocalTime() ?? Item.IssuedAt) is { } d ? (System.DateTime.Now - d) : default(System.TimeSpan?);
            if (ts is null) return "";
            // Clamped at zero so a timestamp slightly in the future shows "0 min", not a negative
            // count.
            if (ts.Value.TotalHours < 1) return $"{System.Math.Max(0, (int)ts.Value.TotalMinutes)} min";
            if (ts.Value.TotalDays  < 1) return $"{(int)ts.Value.TotalHours} h";
            // Hours is the remainder after whole days: 51 hours gives "2 d 3 h".
            return $"{(int)ts.Value.TotalDays} d {ts.Value.Hours} h";
        }
    }

    /// <summary>True when the SFTD window is approaching and the doc hasn't been cleared yet.</summary>
    public bool IsDueSoon
        => !Item.IsOverdue
        && Item.IsSigned
        && Item.DocumentType != "standard"
        && Item.SignedAtUtc is { } s
        && (System.DateTime.UtcNow - s) > System.TimeSpan.FromHours(20);

    [ObservableProperty] private bool isSelected;
}
