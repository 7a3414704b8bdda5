using RetailPOS.Client.Wpf.Services.RemoteData;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// One engine record, drawn for a person.
/// </summary>
public sealed record LaptopEntryRow(
    OutboxItem Item, string Kind, string Summary, string Made, string Status, string Detail)
{
    /// <summary>Only what has not begun leaving can be cancelled.</summary>
    public bool CanCancel => Item.Status is "queued" or "pending";
    /// <summary>
    /// A Detail that is null, empty or only whitespace counts as having no detail.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
}
