/*
 * A WPF view model that gathers the pharmacy details of one sale at the counter. These are the
 * patient and prescriber, found by typed search or quick-added, plus an insurance panel with
 * member and approval numbers and the scanned pack serials, each checked against the server before
 * it is accepted. Typing two or more characters into a search box starts a lookup, and picking a
 * match copies its fields into the editable text properties. The sale screen calls ConfirmAsync
 * before completing, which sends what BuildInfo produces to the server checks, and Reset clears
 * everything for the next sale. StatusMessage is shared by every step and shows the latest
 * problem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>
/// Everything a pharmacy sale needs on the POS counter: who took the medicine, the
/// prescriber, the insurance panel and its member number, the approval number and the
/// scanned pack serials.
/// </summary>
public partial class PharmacyCounterViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;

    /// <summary>
    /// Bound to whether the pharmacy strip is open; the checks and the copied-pack refusal set it
    /// to true so the cashier sees the reason.
    /// </summary>
    [ObservableProperty] private bool isExpanded;

    /// <summary>
    /// Defaults used until LoadAsync replaces them with the server's settings; if loading fails
    /// they stay in place.
    /// </summary>
    public PharmacySettingsDto Settings { get; private set; } =
        new("Warn", "Require", false, 90, 0, true, true, false, null, 30, 15, true, false, true, null, null);

    // Patient.
    [ObservableProperty] private string patientSearchText = string.Empty;
    public ObservableCollection<PharmacyPatientOptionDto> PatientMatches { get; } = new();
    [ObservableProperty] private PharmacyPatientOptionDto? selectedPatient;
    [ObservableProperty] private string? patientName;
    [ObservableProperty] private string? patientIdNo;
    [ObservableProperty] private string? patientPhone;

    // Doctor.
    [ObservableProperty] private string doctorSearchText = string.Empty;
    public ObservableCollection<PharmacyDoctorOptionDto> DoctorMatches { get; } = new();
    [ObservableProperty] private PharmacyDoctorOptionDto? selectedDoctor;
    [ObservableProperty] private string? doctorName;
    [ObservableProperty] private string? doctorLicenseNo;

    // Pack serials - one per scanned pack, sent with the sale.
    [ObservableProperty] private string packScanText = string.Empty;
    public ObservableCollection<ScannedPackDto> ScannedPacks { get; } = new();

    public PharmacyCounterViewModel(IPharmacyApiClient api)
    {
        _api = api;
        // Loading is started without waiting, so Panels may still be empty when the view first
        // binds; LoadAsync catches its own errors and reports them through StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Example: packs with serials A1 and B2 give "A1, B2". Nothing updates this automatically, so
    /// each change to ScannedPacks raises its change by hand.
    /// </summary>
    public string PacksSummary => string.Join(", ", ScannedPacks.Select(p => p.SerialNo));

    /// <summary>
    /// Raised with the product id of each accepted pack, after it has been added to ScannedPacks.
    /// </summary>
    public event EventHandler<int>? PackScanned;

    [RelayCommand]
    private async Task ScanPackAsync()
    {
        var code = PackScanText;
        // The box is emptied before any await, so the next scan starts fresh even when this one is
        // rejected.
        PackScanText = string.Empty;
        if (string.IsNullOrWhiteSpace(code)) return;

        try
        {
            var parsed = await _api.ParsePackAsync(code);
            // A pack is only accepted when parsing yields both a GTIN and a serial number.
            if (parsed.Gtin is null || string.IsNullOrWhiteSpace(parsed.SerialNo))
            {
                StatusMessage = "That is not a GS1 pack code with a serial number.";
                return;
            }
            if (parsed.ProductId is not int productId)
            {
                StatusMessage = $"No product has the barcode {parsed.Gtin} - add it to the product first.";
                return;
            }
            // Duplicates are matched on GTIN and serial together, so the same serial under another
            // GTIN is still accepted.
            if (ScannedPacks.Any(p => p.Gtin == parsed.Gtin && p.SerialNo == parsed.SerialNo))
            {
                StatusMessage = $"Pack {parsed.SerialNo} is already on this sale.";
                return;
            }

            // A copied code is still a valid pack code, so look the serial up now and
            // refuse a pack that was already sold.
            var found = await _api.FindPackAsync(parsed.Gtin, parsed.SerialNo);
            // Only a pack the server reports with status "Sold" is refused; an unknown pack (null)
            // or any other status goes through.
            if (found is not null && found.Status == "Sold")
            {
                StatusMessage = $"Pack {parsed.SerialNo} was already sold on {found.SoldOn} - the code may be copied. Do not sell this pack.";
                IsExpanded = true;
                return;
            }

            ScannedPacks.Add(new ScannedPackDto(productId, parsed.Gtin, parsed.SerialNo, parsed.BatchNo, parsed.ExpiryDate));
            OnPropertyChanged(nameof(PacksSummary));
            StatusMessage = null;
            PackScanned?.Invoke(this, productId);
        }
        catch (Exception ex)
        {
            // Any failure in parsing or lookup leaves ScannedPacks unchanged.
            StatusMessage = ex.Message;
        }
    }

    // Panel.
    [ObservableProperty] private PharmacyPanelDto? selectedPanel;
    [ObservableProperty] private string? memberNo;
    [ObservableProperty] private string? approvalNo;
    public ObservableCollection<PharmacyPanelDto> Panels { get; } = new();

    /// <summary>Raised when the panel changes, so the counter can re-total the sale.</summary>
    public event EventHandler<PharmacyPanelDto?>? PanelChanged;

    /// <summary>
    /// Shared message line, overwritten by each step that reports a problem or a result and cleared
    /// after a successful scan.
    /// </summary>
    [ObservableProperty] private string? statusMessage;

    public string? AllergyText => SelectedPatient?.Allergies;
    public bool HasAllergies => !string.IsNullOrWhiteSpace(SelectedPatient?.Allergies);
    public bool HasPanel => SelectedPanel is not null;
    /// <summary>
    /// A typed name with no saved patient record still counts as having a patient.
    /// </summary>
    public bool HasPatient => SelectedPatient is not null || !string.IsNullOrWhiteSpace(PatientName);

    /// <summary>The sentence on the collapsed strip: who, for whom, on which panel.</summary>
    public string Summary
    {
        get
        {
            // Chosen records win over typed names. Example: patient "Ann", no doctor and a panel
            // "X" at 12.50% give "Ann  ·  X (12.5%)", because blank parts are dropped and 0.##
            // trims trailing zeros.
            var parts = new[]
            {
                SelectedPatient?.Name ?? PatientName,
                SelectedDoctor?.Name ?? DoctorName,
                SelectedPanel is { } p ? $"{p.CustomerName} ({p.CoPayPct:0.##}%)" : null,
            };
            return string.Join("  ·  ", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    public async Task LoadAsync()
    {
        try
        {
            Settings = await _api.GetSettingsAsync();
            // Panels are only touched after the settings load succeeds, so a settings failure
            // keeps the previous list.
            Panels.Clear();
            foreach (var p in await _api.GetPanelsAsync(false)) Panels.Add(p);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the pharmacy settings: " + ex.Message;
        }
    }

    partial void OnPatientSearchTextChanged(string value) => _ = SearchPatientsAsync();

    private async Task SearchPatientsAsync()
    {
        var q = PatientSearchText?.Trim() ?? "";
        // Under two characters the matches are cleared without a server call, e.g. "a" or "  b ".
        if (q.Length < 2)
        {
            PatientMatches.Clear();
            return;
        }
        try
        {
            var found = await _api.SearchPatientsAsync(q);
            // The old matches stay until new results arrive, and they are kept when the search
            // fails.
            PatientMatches.Clear();
            foreach (var p in found) PatientMatches.Add(p);
        }
        catch (Exception ex)
        {
            StatusMessage = "Patient search failed: " + ex.Message;
        }
    }

    partial void OnSelectedPatientChanged(PharmacyPatientOptionDto? value)
    {
        // Raised before the null check so that clearing the selection also refreshes these
        // bindings.
        OnPropertyChanged(nameof(AllergyText));
        OnPropertyChanged(nameof(HasAllergies));
        OnPropertyChanged(nameof(HasPatient));
        OnPropertyChanged(nameof(Summary));
        // Clearing the selection leaves the typed name, ID and phone in place.
        if (value is null) return;

        PatientName = value.Name;
        PatientIdNo = value.NationalId;
        PatientPhone = value.Phone;
        // The patient's panel is only chosen if it is among the loaded Panels. ??= keeps a member
        // number the cashier already typed, and setting SelectedPanel raises PanelChanged.
        if (value.PanelCustomerId is int panelCustomer && Panels.FirstOrDefault(p => p.CustomerId == panelCustomer) is { } panel)
        {
            SelectedPanel = panel;
            MemberNo ??= value.PanelMemberNo;
        }
    }

    partial void OnPatientNameChanged(string? value) => OnPropertyChanged(nameof(Summary));

    // ---- Doctor twin of the patient search ----

    partial void OnDoctorSearchTextChanged(string value) => _ = SearchDoctorsAsync();

    /// <summary>
    /// Follows the same two-character and keep-on-failure rules as the patient search.
    /// </summary>
    private async Task SearchDoctorsAsync()
    {
        var q = DoctorSearchText?.Trim() ?? "";
        if (q.Length < 2)
        {
            DoctorMatches.Clear();
            return;
        }
        try
        {
            var found = await _api.SearchDoctorsAsync(q);
            DoctorMatches.Clear();
            foreach (var d in found) DoctorMatches.Add(d);
        }
        catch (Exception ex)
        {
            StatusMessage = "Doctor search failed: " + ex.Message;
        }
    }

    partial void OnSelectedDoctorChanged(PharmacyDoctorOptionDto? value)
    {
        OnPropertyChanged(nameof(Summary));
        // Clearing the doctor keeps the typed name and licence number.
        if (value is null) return;
        DoctorName = value.Name;
        DoctorLicenseNo = value.RegistrationNo;
    }

    partial void OnDoctorNameChanged(string? value) => OnPropertyChanged(nameof(Summary));

    partial void OnSelectedPanelChanged(PharmacyPanelDto? value)
    {
        OnPropertyChanged(nameof(HasPanel));
        OnPropertyChanged(nameof(Summary));
        // Raised on every change, including back to null, so the counter re-totals when a panel is
        // removed.
        PanelChanged?.Invoke(this, value);
    }

    [RelayCommand]
    private async Task AddPatientAsync()
    {
        // Falls back to the search text when no name was typed; e.g. a search of "  jo smith " is
        // saved as "jo smith".
        var name = string.IsNullOrWhiteSpace(PatientName) ? PatientSearchText : PatientName;
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Type the patient's name first.";
            return;
        }
        try
        {
            var created = await _api.QuickAddPatientAsync(new QuickPatientDto(name.Trim(), PatientPhone, PatientIdNo, null));
            // The new record goes to the top of the matches. Selecting it runs
            // OnSelectedPatientChanged, which copies its fields and may pick its panel.
            PatientMatches.Insert(0, created);
            SelectedPatient = created;
            StatusMessage = $"Patient {created.Name} saved as {created.Mrn}.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task AddDoctorAsync()
    {
        // Same fallback as for patients: the search text is used when no doctor name was typed.
        var name = string.IsNullOrWhiteSpace(DoctorName) ? DoctorSearchText : DoctorName;
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Type the doctor's name first.";
            return;
        }
        try
        {
            var created = await _api.QuickAddDoctorAsync(new QuickDoctorDto(name.Trim(), DoctorLicenseNo));
            DoctorMatches.Insert(0, created);
            SelectedDoctor = created;
            StatusMessage = $"Doctor {created.Name} saved.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void ClearPanel() => SelectedPanel = null;

    /// <summary>Clears the whole pharmacy part for the next sale.</summary>
    public void Reset()
    {
        // Clearing the selections first runs their handlers with null, which return early and
        // leave the text fields alone. Those fields are then blanked explicitly below.
        SelectedPatient = null;
        SelectedDoctor = null;
        // Emptying the search texts triggers searches that only clear the match lists.
        PatientSearchText = DoctorSearchText = string.Empty;
        ApprovalNo = null;
        MemberNo = null;
        PatientName = PatientIdNo = PatientPhone = null;
        DoctorName = DoctorLicenseNo = null;
        if (SelectedPanel is not null) SelectedPanel = null;
        PatientMatches.Clear();
        DoctorMatches.Clear();
        ScannedPacks.Clear();
        OnPropertyChanged(nameof(PacksSummary));
        ExternalRxRef = null;
        PackScanText = string.Empty;
        StatusMessage = null;
    }

    /// <summary>
    /// Fills the prescriber and patient from a prescription. It never takes over a patient
    /// or doctor the cashier already chose.
    /// </summary>
    public void FillFromPrescription(string? patient, string? patientIdNo, string? phone, string? doctor, string? license)
    {
        // Only fills in when nothing was chosen or typed. ??= replaces only null, so an ID or
        // phone holding an empty string is kept.
        if (SelectedPatient is null && string.IsNullOrWhiteSpace(PatientName))
        {
            PatientName = patient;
            PatientIdNo ??= patientIdNo;
            PatientPhone ??= phone;
        }
        if (SelectedDoctor is null && string.IsNullOrWhiteSpace(DoctorName))
        {
            DoctorName = doctor;
            DoctorLicenseNo ??= license;
        }
    }

    /// <summary>The patient's share of the sale under the chosen panel.</summary>
    public decimal CoPayFor(decimal netTotal, int decimals)
        => SelectedPanel is null
            ? 0m
            : Math.Round(netTotal * SelectedPanel.CoPayPct / 100m, decimals, MidpointRounding.AwayFromZero);

    /// <summary>The pharmacy block that goes on the SaleDto.</summary>
    public PharmacySaleInfoDto BuildInfo(int? prescriptionId, decimal netTotal, int decimals)
    {
        // Example: a net total of 105.50 at 15% co-pay with 2 decimals gives 15.825, which rounds
        // away from zero to 15.83. The panel's share is then 105.50 − 15.83 = 89.67.
        var coPay = CoPayFor(netTotal, decimals);
        // Text fields pass through Clean, and an empty pack list is sent as null rather than an
        // empty list.
        return new PharmacySaleInfoDto(
            SelectedPatient?.Id,
            Clean(PatientName),
            Clean(PatientIdNo),
            Clean(PatientPhone),
            SelectedDoctor?.Id,
            Clean(DoctorName),
            Clean(DoctorLicenseNo),
            prescriptionId,
            SelectedPanel?.CustomerId,
            Clean(MemberNo),
            Clean(ApprovalNo),
            SelectedPanel is null ? 0 : coPay,
            SelectedPanel is null ? 0 : netTotal - coPay,
            true,
            ScannedPacks.Count == 0 ? null : ScannedPacks.ToList(),
            Clean(ExternalRxRef));
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims the rest.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Runs the pharmacy checks against the lines about to be sold. Returns false if the
    /// sale must not go through; expands the panel and explains the problem.
    /// </summary>
    public async Task<bool> ConfirmAsync(IReadOnlyList<PharmacyCheckLineDto> lines, int? prescriptionId,
        decimal netTotal, int decimals)
    {
        // A panel that needs an approval number stops the sale here, before any server call.
        if (SelectedPanel is { RequiresApprovalNo: true } && string.IsNullOrWhiteSpace(ApprovalNo))
        {
            IsExpanded = true;
            StatusMessage = SelectedPanel.CustomerName + " needs an approval number before the sale.";
            // Uses the localized "Nav.Pharmacy" title, or "Pharmacy" when no localization service
            // or entry is available.
            AppDialog.Show(StatusMessage, LocalizationService.Current?["Nav.Pharmacy"] ?? "Pharmacy",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return false;
        }

        IReadOnlyList<PharmacyAlertDto> alerts;
        try
        {
            // The same block BuildInfo produces for the sale is sent, so the server checks exactly
            // what will be saved.
            alerts = await _api.CheckSaleAsync(new PharmacyCheckRequestDto(lines, BuildInfo(prescriptionId, netTotal, decimals)));
        }
        catch
        {
            // The checks are advice: if they cannot be reached the sale is not held up.
            return true;
        }

        // Block messages are translated and de-duplicated after translation, then shown in one
        // dialog. Any block stops the sale whatever the warnings say, and severities other than
        // Block and Warn are ignored.
        var blocks = alerts.Where(a => a.Severity == "Block").Select(a => MessageTranslator.Translate(a.Message)).Distinct().ToList();
        if (blocks.Count > 0)
        {
            IsExpanded = true;
            AppDialog.Show(string.Join(Environment.NewLine, blocks), LocalizationService.Current?["Nav.Pharmacy"] ?? "Pharmacy",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }

        // Warnings do not stop the sale on their own; the cashier is asked yes or no, and only Yes
        // lets it through.
        var warns = alerts.Where(a => a.Severity == "Warn").Select(a => MessageTranslator.Translate(a.Message)).Distinct().ToList();
        if (warns.Count == 0) return true;

        var proceed = AppDialog.Show(
            string.Join(Environment.NewLine, warns) + Environment.NewLine + Environment.NewLine + MessageTranslator.Translate("Complete the sale anyway?"),
            LocalizationService.Current?["Nav.Pharmacy"] ?? "Pharmacy",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;

        // If the cashier declines, open the panel so the problem can be dealt with.
        if (!proceed) IsExpanded = true;
        return proceed;
    }

    /// <summary>
    /// An external prescription reference, cleared by Reset and sent trimmed through BuildInfo.
    /// </summary>
    [ObservableProperty] private string? externalRxRef;
}
