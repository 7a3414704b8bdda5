/*
 * Lets a user pick an active paper form template, a photo file and, for tank dip forms, a tank,
 * then scans the photo against the template's design in a review control. The constructor starts
 * loading templates and tanks in the background. RunScanAsync checks the selections, fetches and
 * deserializes the design, loads the photo as a bitmap, and opens the review. HandleConfirmedAsync
 * takes the confirmed field values and records a tank dip, converting a millimetre reading to
 * litres through the API when one is present. Other process types only get a status message.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using BubbleSheetStudio.Controls;
using BubbleSheetStudio.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class PaperFormScanViewModel : ObservableObject, IDisposable
{
    private readonly IPaperFormApiClient _paperFormApi;
    private readonly IFuelStationApiClient _fuelStationApi;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;

    private FormDesign? _loadedDesign;
    /// <summary>
    /// Kept between scans. It is disposed and replaced on each scan, and released by Dispose.
    /// </summary>
    private Bitmap? _loadedPhoto;

    public void Dispose()
    {
        _loadedPhoto?.Dispose();
        _loadedPhoto = null;
    }

    public ObservableCollection<PaperFormTemplateListItemDto> Templates { get; } = new();
    public ObservableCollection<TankDto> Tanks { get; } = new();

    /// <summary>
    /// Changing the template also raises a change notification for IsTankDipSelected, so bindings
    /// that use that computed flag refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTankDipSelected))]
    private PaperFormTemplateListItemDto? selectedTemplate;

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

    public bool IsTankDipSelected => SelectedTemplate?.ProcessType == "TankDip";

    /// <summary>
    /// Assigned from outside. If it is null, a scan still sets IsReviewOpen even though nothing is
    /// loaded for review.
    /// </summary>
    public ScanReviewControl? ReviewControl { get; set; }

    public PaperFormScanViewModel(
        IPaperFormApiClient paperFormApi,
        IFuelStationApiClient fuelStationApi,
        UserSessionService session,
        PermissionContext permissions)
    {
        _paperFormApi = paperFormApi;
        _fuelStationApi = fuelStationApi;
        _session = session;
        _permissions = permissions;

        // The task is discarded, so the constructor returns before the lists are filled, and they
        // stay empty until both API calls finish.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var templates = await _paperFormApi.GetTemplatesAsync();
        Templates.Clear();
        // Only active templates are offered.
        foreach (var t in templates.Where(t => t.IsActive))
        {
            Templates.Add(t);
        }

        var tanks = await _fuelStationApi.GetTanksAsync();
        Tanks.Clear();
        foreach (var tank in tanks)
        {
            Tanks.Add(tank);
        }
    }

    [RelayCommand]
    private async Task RunScanAsync()
    {
        if (SelectedTemplate is null)
        {
            StatusMessage = "Pick which form this photo is of first.";
            return;
        }

        // The existence check means the Bitmap constructor below only receives a path that existed
        // at check time.
        if (string.IsNullOrWhiteSpace(PhotoPath) || !File.Exists(PhotoPath))
        {
            StatusMessage = "Pick a photo file first.";
            return;
        }

        if (SelectedTemplate.ProcessType == "TankDip" && SelectedTank is null)
        {
            StatusMessage = "This is a Tank Dip form - pick which tank it's for.";
            return;
        }

        IsBusy = true;
        try
        {
            var detail = await _paperFormApi.GetTemplateByIdAsync(SelectedTemplate.Id);
            if (detail is null)
            {
                StatusMessage = "That form could no longer be found.";
                return;
            }

            // Malformed JSON throws and ends up in the general catch with the photo-read message.
            // A JSON literal null deserializes to null and is handled just below.
            _loadedDesign = JsonSerializer.Deserialize<FormDesign>(detail.DesignJson);
            if (_loadedDesign is null)
            {
                StatusMessage = "This form's design is corrupted and can't be scanned against.";
                return;
            }

            // Release the previous scan's bitmap before replacing it.
            _loadedPhoto?.Dispose();
            _loadedPhoto = new Bitmap(PhotoPath);

            ReviewControl?.LoadAndScan(_loadedPhoto, _loadedDesign);
            IsReviewOpen = true;
            StatusMessage = null;
        }
        catch (InvalidOperationException ex)
        {
            // Messages from InvalidOperationException are shown as they are, while all other
            // exceptions are prefixed.
            StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not read this photo: " + ex.Message;
        }
        finally
        {
            // Runs on the early returns too, so the busy flag never stays set.
            IsBusy = false;
        }
    }

    public async Task HandleConfirmedAsync(Dictionary<string, string> values)
    {
        if (SelectedTemplate is null)
        {
            return;
        }

        if (SelectedTemplate.ProcessType != "TankDip")
        {
            // Other process types do not have an automatic local workflow
            // implemented yet - surfaces as a clear next step rather than
            // silently dropping the values.
            StatusMessage = $"Values confirmed, but automatic submission for {SelectedTemplate.ProcessType} isn't wired up yet - this needs manual entry for now.";
            IsReviewOpen = false;
            return;
        }

        // The tank and session are checked before permission, so a missing tank reports that
        // problem rather than a permission failure.
        if (SelectedTank is null || _session.UserId is null)
        {
            StatusMessage = "Missing tank or user session - could not submit.";
            return;
        }

        if (!_permissions.CanAdd(PermissionModule.TankDip))
        {
            StatusMessage = "You don't have permission to record a tank dip reading.";
            return;
        }

        // Missing or unparseable keys give null. decimal.TryParse uses the current culture.
        decimal? waterLevel = values.TryGetValue("WaterLevel", out var waterStr) && decimal.TryParse(waterStr, out var waterVal) ? waterVal : null;

        decimal? dipReadingMm = values.TryGetValue("DipReadingMm", out var mmStr) && decimal.TryParse(mmStr, out var mmVal) ? mmVal : null;

        decimal dipValue;
        // A millimetre reading takes precedence. For example, with DipReadingMm "1250" and
        // DipValue "8000", 1250 mm is converted through the API and 8000 is ignored. If
        // DipReadingMm fails to parse, DipValue is used instead.
        if (dipReadingMm is not null)
        {
            decimal? convertedLiters;
            try
            {
                convertedLiters = await _fuelStationApi.ConvertDipMmToLitersAsync(SelectedTank.Id, dipReadingMm.Value);
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not convert the dip reading to litres: " + ex.Message;
                return;
            }
            // A null result means the reading lies outside the tank's dip chart.
            if (convertedLiters is null)
            {
                StatusMessage = $"{dipReadingMm:N0} mm is outside this tank's calibrated dip chart range - check the scanned reading.";
                return;
            }

            dipValue = convertedLiters.Value;
        }
        else if (values.TryGetValue("DipValue", out var dipValueStr) && decimal.TryParse(dipValueStr, out var dipValueParsed))
        {
            dipValue = dipValueParsed;
        }
        else
        {
            StatusMessage = "The Dip Reading value is missing or not a valid number - correct it and confirm again.";
            return;
        }

        try
        {
            // The timestamp is local time. dipReadingMm is null when litres came directly from
            // DipValue.
            var dto = new CreateTankDipReadingDto(
                SelectedTank.Id,
                DateTime.Now,
                dipValue,
                waterLevel,
                _session.UserId.Value,
                "Recorded via paper form scan.",
                dipReadingMm);

            await _fuelStationApi.RecordTankDipAsync(dto);

            StatusMessage = $"Tank Dip for {SelectedTank.Name} recorded: {dipValue:N0} L.";
            IsReviewOpen = false;
            // Clearing the photo means the next scan needs a new file, while the template and tank
            // stay selected.
            PhotoPath = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the Tank Dip reading: " + ex.Message;
        }
    }

    [RelayCommand]
    private void CancelReview()
    {
        // Only closes the review. The loaded photo and design stay held until the next scan or
        // Dispose.
        IsReviewOpen = false;
    }
}
