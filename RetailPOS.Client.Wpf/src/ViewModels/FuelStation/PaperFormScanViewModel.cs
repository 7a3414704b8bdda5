using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BubbleSheetStudio.Controls;
using BubbleSheetStudio.Models;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Operational (not setup) half of the paper form integration: pick which
/// template a scanned photo is of, pick the tank (for Tank Dip forms), load
/// the photo into ScanReviewControl, scan it against the design, and show
/// the confirmed values back afterward.
///
/// Confirmed scan values are submitted automatically only for Tank Dip;
/// other process types only surface the confirmed values on screen for
/// manual entry - see HandleConfirmedAsync.
/// </summary>
public partial class PaperFormScanViewModel : ObservableObject, IDisposable
{
    private readonly IPaperFormApiClient _paperFormApi;
    private readonly IFuelStationApiClient _fuelStationApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;

    private FormDesign? _loadedDesign;
    private System.Drawing.Bitmap? _loadedPhoto;

    public ObservableCollection<PaperFormTemplateListItemDto> Templates { get; } = [];
    public ObservableCollection<TankDto> Tanks { get; } = [];

    [ObservableProperty]
    private PaperFormTemplateListItemDto? selectedTemplate;

    /// <summary>
    /// IsTankDipSelected is computed from SelectedTemplate, so it has to be raised here or the tank
    /// picker's visibility would not follow a template change.
    /// </summary>
    partial void OnSelectedTemplateChanged(PaperFormTemplateListItemDto? value)
        => OnPropertyChanged(nameof(IsTankDipSelected));

    [ObservableProperty]
    private TankDto? selectedTank;

    [ObservableProperty]
    private string? photoPath;

    [ObservableProperty]
    private bool isReviewOpen;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// The review control instance this ViewModel drives - set by the view on
    /// load so RunScanCommand can call LoadAndScan on it.
    /// </summary>
    public ScanReviewControl? ReviewControl { get; set; }

    public PaperFormScanViewModel(IPaperFormApiClient paperFormApi, IFuelStationApiClient fuelStationApi, UserSessionService session, PermissionContext permissions)
    {
        _paperFormApi = paperFormApi;
        _fuelStationApi = fuelStationApi;
        _session = session;
        _permissions = permissions;
        // Started without awaiting so the constructor returns at once; Templates and Tanks fill in
        // once both calls complete, templates first.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var templates = await _paperFormApi.GetTemplatesAsync();
        Templates.Clear();
        // Only active templates are offered for scanning.
        foreach (var template in templates.Where(t => t.IsActive))
            Templates.Add(template);

        var tanks = await _fuelStationApi.GetTanksAsync();
        Tanks.Clear();
        foreach (var tank in tanks)
            Tanks.Add(tank);
    }

    [RelayCommand]
    private async Task RunScanAsync()
    {
        if (SelectedTemplate is null)
        {
            StatusMessage = "Pick which form this photo is of first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(PhotoPath) || !File.Exists(PhotoPath))
        {
            StatusMessage = "Pick a photo file first.";
            return;
        }
        // The "TankDip" literal must match ProcessType exactly; the same comparison appears in
        // HandleConfirmedAsync and IsTankDipSelected.
        if (SelectedTemplate.ProcessType == "TankDip" && SelectedTank is null)
        {
            StatusMessage = "This is a Tank Dip form - pick which tank it's for.";
            return;
        }

        IsBusy = true;
        try
        {
            // Re-fetch the full template (not just the list item) so DesignJson
            // is available to deserialize into BubbleSheetStudio.Models.FormDesign.
            var full = await _paperFormApi.GetTemplateByIdAsync(SelectedTemplate.Id);
            if (full is null)
            {
                StatusMessage = "That form could no longer be found.";
                return;
            }

            _loadedDesign = System.Text.Json.JsonSerializer.Deserialize<FormDesign>(full.DesignJson);
            if (_loadedDesign is null)
            {
                StatusMessage = "This form's design is corrupted and can't be scanned against.";
                return;
            }

            // Releases the previous photo's GDI+ resources before a rescan replaces it. Dispose
            // releases the current one.
            _loadedPhoto?.Dispose();
            _loadedPhoto = new System.Drawing.Bitmap(PhotoPath);

            ReviewControl?.LoadAndScan(_loadedPhoto, _loadedDesign);
            IsReviewOpen = true;
            StatusMessage = null;
        }
        catch (InvalidOperationException ex)
        {
            // Surface the scan failure message verbatim on screen rather than
            // letting the exception propagate unhandled to AsyncRelayCommand.
            StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other failure - e.g. corrupt design JSON or an unreadable
            // image - is surfaced the same friendly way rather than crashing
            // the scan button.
            StatusMessage = "Could not read this photo: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called by the view (PaperFormScanView.xaml.cs) when
    /// ScanReviewControl.Confirmed fires. Dispatches the confirmed scan
    /// values to the correct domain action based on the selected template's
    /// ProcessType. Tank Dip is submitted automatically - other process types
    /// only surface the confirmed values on screen for manual entry.
    /// </summary>
    public async Task HandleConfirmedAsync(Dictionary<string, string> values)
    {
        if (SelectedTemplate is null) return;

        // Only TankDip is submitted automatically. Other process types
        // surface the confirmed values on screen for manual entry.
        if (SelectedTemplate.ProcessType != "TankDip")
        {
            // The review closes even though nothing was saved.
            StatusMessage = $"Values confirmed, but automatic submission for {SelectedTemplate.ProcessType} isn't wired up yet - this needs manual entry for now.";
            IsReviewOpen = false;
            return;
        }

        // UserId is nullable, and ReadByUserId below takes its Value. On this and the following
        // early returns the review stays open, so the values can be corrected and confirmed again.
        if (SelectedTank is null || _session.UserId is null)
        {
            StatusMessage = "Missing tank or user session - could not submit.";
            return;
        }

        if (!_permissions.CanAdd(PermissionModule.FuelStation))
        {
            StatusMessage = "You don't have permission to record a tank dip reading.";
            return;
        }

        // WaterLevel is optional: a missing or unparsable value is sent as null rather than
        // rejecting the scan. Parsing uses the current culture.
        var waterLevel = values.TryGetValue("WaterLevel", out var waterRaw) && decimal.TryParse(waterRaw, out var water)
            ? water
            : (decimal?)null;

        // A scanned mm reading is converted to litres through the tank's dip
        // chart. Fall back to the raw DipValue scan if no mm was captured
        // (older scans of a design without that field).
        decimal dipValue;
        // When DipReadingMm parses, it takes precedence over DipValue even if both were scanned.
        decimal? dipReadingMm = values.TryGetValue("DipReadingMm", out var mmRaw) && decimal.TryParse(mmRaw, out var mm)
            ? mm
            : (decimal?)null;

        if (dipReadingMm is not null)
        {
            decimal? litres;
            try
            {
                litres = await _fuelStationApi.ConvertDipMmToLitersAsync(SelectedTank.Id, dipReadingMm.Value);
            }
            catch (Exception ex)
            {
                // The review stays open, so the same values can be confirmed again after the failure.
                StatusMessage = "Could not convert the dip reading to litres: " + ex.Message;
                return;
            }
            // A null result is reported as a reading outside the tank's dip chart, and nothing is
            // recorded.
            if (litres is null)
            {
                StatusMessage = $"{dipReadingMm:N0} mm is outside this tank's calibrated dip chart range - check the scanned reading.";
                return;
            }
            dipValue = litres.Value;
        }
        else if (values.TryGetValue("DipValue", out var dipRaw) && decimal.TryParse(dipRaw, out var dip))
        {
            dipValue = dip;
        }
        else
        {
            StatusMessage = "The Dip Reading value is missing or not a valid number - correct it and confirm again.";
            return;
        }

        try
        {
            // DipValue always holds litres at this point. DipReadingMm is null when the raw
            // DipValue fallback was used.
            var dto = new CreateTankDipReadingDto(
                TankId: SelectedTank.Id,
                DipDate: DateTime.Now,
                DipValueLiters: dipValue,
                WaterLevelMm: waterLevel,
                RecordedByUserId: _session.UserId.Value,
                Notes: "Recorded via paper form scan.",
                DipReadingMm: dipReadingMm);

            await _fuelStationApi.RecordTankDipAsync(dto);
            StatusMessage = $"Tank Dip for {SelectedTank.Name} recorded: {dipValue:N0} L.";
            IsReviewOpen = false;
            // Clearing the path means the next scan needs a photo picked again.
            PhotoPath = null;
        }
        catch (Exception ex)
        {
            // The review stays open, so the same values can be confirmed again after the failure.
            StatusMessage = "Could not save the Tank Dip reading: " + ex.Message;
        }
    }

    public bool IsTankDipSelected => SelectedTemplate?.ProcessType == "TankDip";

    [RelayCommand]
    private void CancelReview() => IsReviewOpen = false;

    public void Dispose()
    {
        _loadedPhoto?.Dispose();
        _loadedPhoto = null;
    }
}
