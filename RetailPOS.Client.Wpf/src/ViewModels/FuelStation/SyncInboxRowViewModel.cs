/*
 * Represents one sync inbox entry as a row: its submission fields are set once at initialization,
 * while the status text and done flag raise change notifications when updated.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class SyncInboxRowViewModel : ObservableObject
{
    public int Id { get; init; }

    public DateTime SubmittedAt { get; init; }

    /// <summary>
    /// Unlike the other text fields, this one has no default, so it stays null unless the
    /// initializer sets it.
    /// </summary>
    public string SubmittedByLabel { get; init; }

    public string EntryType { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public string PayloadJson { get; init; } = string.Empty;

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private bool isDone;
}
