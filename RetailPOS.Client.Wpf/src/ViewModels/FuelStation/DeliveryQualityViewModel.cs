/*
 * Lists the deliveries for a date range and search text and shows, for the selected one, its
 * unload checklist with saved ticks restored. LoadAsync replaces every row and counts the rows
 * with warnings for the status line. Changing Selected rebuilds Checklist from a newline-separated
 * template in system settings, or from eight localized default items when that setting is blank.
 * SaveChecklistAsync writes the ticks back as "[x] " or "[ ] " lines, reloads, and reselects the
 * same receipt so the checklist is rebuilt from the stored text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Delivery quality sheet: the deliveries of a date range side by side, with the unload
/// checklist per shipment (engine off, earthing, extinguisher, seals, density, dips,
/// sample).
/// </summary>
public partial class DeliveryQualityViewModel : ObservableObject
{
    public const string ChecklistSetting = "FuelStation.UnloadChecklist";

    private readonly IPumpRoutineApiClient _routine;
    private readonly ISystemSettingsApiClient _settings;
    private readonly LocalizationService _loc;

    public DeliveryQualityViewModel(IPumpRoutineApiClient routine, ISystemSettingsApiClient settings, LocalizationService loc)
    {
        _routine = routine;
        _settings = settings;
        _loc = loc;
        // The load task is not awaited, so the constructor returns before any rows arrive; load
        // errors show in StatusMessage.
        LoadCommand.ExecuteAsync(null);
    }

    public ObservableCollection<DeliveryQualityRow> Deliveries { get; } = new();
    public ObservableCollection<ChecklistItem> Checklist { get; } = new();

    [ObservableProperty] private DateTime fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private string? search;
    [ObservableProperty] private DeliveryQualityRow? selected;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            Deliveries.Clear();
            foreach (var d in await _routine.GetDeliveryQualityAsync(FromDate, ToDate, Search))
                Deliveries.Add(new DeliveryQualityRow(d));
            var flagged = Deliveries.Count(d => d.HasWarning);
            // The localized text is a format string that takes the count, so two flagged rows fill
            // its placeholder with 2; no flagged rows clears the message.
            StatusMessage = flagged == 0 ? null : string.Format(_loc["Delivery.Flagged"], flagged);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The returned task is discarded, so setting Selected does not wait for the checklist to fill.
    /// </summary>
    partial void OnSelectedChanged(DeliveryQualityRow? value) => _ = FillChecklistAsync(value);

    private async Task FillChecklistAsync(DeliveryQualityRow? row)
    {
        Checklist.Clear();
        if (row is null) return;

        var template = await _settings.GetValueAsync(ChecklistSetting);
        // Selection may have moved during the settings call, so a result for a row that is no
        // longer selected is dropped.
        if (!ReferenceEquals(row, Selected)) return;
        // Cleared again so that items added while the await was pending are not kept next to this
        // fill.
        Checklist.Clear();
        var items = string.IsNullOrWhiteSpace(template)
            ? [_loc["Unload.EngineOff"], _loc["Unload.Earthing"], _loc["Unload.Extinguisher"], _loc["Unload.Seals"],
               _loc["Unload.Density"], _loc["Unload.DipBefore"], _loc["Unload.DipAfter"], _loc["Unload.Sample"]]
            : template!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Only lines beginning "[x]" count as done, with the marker and spaces stripped, so "[x]
        // Seals" yields "Seals". A tick is restored only when this text equals a current item
        // exactly.
        var done = (row.Dto.UnloadChecklist ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => l.StartsWith("[x]")).Select(l => l[3..].Trim()).ToHashSet();

        foreach (var item in items)
            Checklist.Add(new ChecklistItem(item) { IsChecked = done.Contains(item) });
    }

    [RelayCommand]
    private async Task SaveChecklistAsync()
    {
        if (Selected is null) { StatusMessage = _loc["Delivery.PickOne"]; return; }
        try
        {
            await _routine.SaveUnloadChecklistAsync(Selected.Dto.ReceiptId,
                string.Join("\n", Checklist.Select(i => (i.IsChecked ? "[x] " : "[ ] ") + i.Text)));
            StatusMessage = _loc["CashDrops.Saved"];
            // The id is kept because LoadAsync builds new row objects; reselecting by id refills
            // the checklist, and if the receipt is no longer in range Selected becomes null and
            // the list is cleared.
            var id = Selected.Dto.ReceiptId;
            await LoadAsync();
            Selected = Deliveries.FirstOrDefault(d => d.Dto.ReceiptId == id);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }
}

public sealed class DeliveryQualityRow
{
    public DeliveryQualityRow(DeliveryQualityDto d) => Dto = d;
    public DeliveryQualityDto Dto { get; }
    public bool HasWarning => Dto.Warnings.Count > 0;
    public string WarningText => string.Join("; ", Dto.Warnings.Select(MessageTranslator.Translate));
    /// <summary>
    /// An unknown seal state (null) shows as blank rather than a cross.
    /// </summary>
    public string SealsText => Dto.SealsIntact switch { true => "✓", false => "✗", null => "" };
    public string ChecklistText => Dto.UnloadChecklist is null ? "" :
        $"{Dto.UnloadChecklist.Split('\n').Count(l => l.StartsWith("[x]"))}/{Dto.UnloadChecklist.Split('\n').Length}";
}
