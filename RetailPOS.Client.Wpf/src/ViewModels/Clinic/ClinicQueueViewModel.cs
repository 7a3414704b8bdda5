/*
 * Runs a clinic's same-day token queue and a nurse's vitals panel for one screen. Doctors, patient
 * search results and today's tokens come from two API clients and fill observable collections that
 * the view binds to. Every action that changes the queue (issuing, calling, changing status) ends
 * by reloading the whole queue, and that reload puts the selection back on the same token.
 * Selecting a token loads that patient's live record and recent vitals, and saving vitals
 * refreshes that history. Failures are caught and shown in StatusMessage rather than thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;
using System.Collections.ObjectModel;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

public partial class ClinicQueueViewModel : ObservableObject
{
    /// <summary>
    /// Handles the queue, tokens and vitals, while _clinic handles doctors and patient records.
    /// </summary>
    private readonly IClinicalApiClient _api;
    private readonly IClinicApiClient _clinic;
    private readonly PermissionContext _permissions;

    public ObservableCollection<ClinicDoctorDto> Doctors { get; } = new();
    public ObservableCollection<ClinicPatientDto> PatientResults { get; } = new();
    public ObservableCollection<ClinicTokenDto> Tokens { get; } = new();

    [ObservableProperty] private ClinicDoctorDto? doctorFilter;
    [ObservableProperty] private ClinicDoctorDto? issueDoctor;
    [ObservableProperty] private ClinicPatientDto? patient;
    [ObservableProperty] private string? reason;
    [ObservableProperty] private ClinicTokenDto? selectedToken;
    /// <summary>
    /// WaitingCount and NowServing are worked out from the queue on each reload and are never set
    /// anywhere else.
    /// </summary>
    [ObservableProperty] private int waitingCount;
    [ObservableProperty] private ClinicTokenDto? nowServing;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    // ---- issue-token lookup ----
    [ObservableProperty] private string patientSearch = string.Empty;

    public ClinicQueueViewModel(IClinicalApiClient api, IClinicApiClient clinic, PermissionContext permissions)
    {
        _api = api;
        _clinic = clinic;
        _permissions = permissions;
        // The task is not awaited, so the constructor returns before any data arrives; LoadAsync
        // catches its own errors and reports them through StatusMessage.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Doctors barely change — fetch them once, then only refresh the queue itself.
            if (Doctors.Count == 0)
                foreach (var d in await _clinic.GetDoctorsAsync(false)) Doctors.Add(d);

            // Keep the patient list in step with whatever is typed, so a patient added in
            // "Patients" shows here while the tab is open instead of waiting for a reload.
            await SearchPatientsAsync();
            // The queue loads last, after doctors and patients are in place, so that once it is
            // shown the pickers are already filled.
            await LoadQueueAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Changing the filter reloads at once without waiting, so a fast change of filter can start
    /// overlapping reloads.
    /// </summary>
    partial void OnDoctorFilterChanged(ClinicDoctorDto? value) => _ = LoadQueueAsync();

    private async Task LoadQueueAsync()
    {
        try
        {
            // The id is saved before Tokens is cleared, because clearing can drop the bound
            // selection.
            var keep = SelectedToken?.Id;                       // keep whoever was opened
            var day = await _api.GetQueueAsync(DateTime.Today, DoctorFilter?.Id);
            Tokens.Clear();
            foreach (var t in day) Tokens.Add(t);
            WaitingCount = day.Count(t => t.Status == "Waiting");
            // Picks the earliest CalledAt among active tokens: with tokens called at 9:05 and 9:20
            // it shows the 9:05 one, and with none active it is null.
            NowServing = day.Where(t => t.Status is "Called" or "InConsultation")
                            .OrderBy(t => t.CalledAt).FirstOrDefault();

            // Selected-row state doesn't survive the queue being replaced — re-point it at
            // the same token, or the action buttons and the vitals panel are left blank.
            if (keep is int id)
                SelectedToken = Tokens.FirstOrDefault(t => t.Id == id);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>Active search — finds the patient to send to the doctor.</summary>
    partial void OnPatientSearchChanged(string value) => _ = SearchPatientsAsync();

    private async Task SearchPatientsAsync()
    {
        try
        {
            // An empty search text is sent as it is, and the result is capped at 30 rows.
            var list = await _clinic.SearchPatientsAsync(PatientSearch, 30, false);
            PatientResults.Clear();
            foreach (var p in list) PatientResults.Add(p);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    // ---- vitals ----
    [ObservableProperty] private ClinicPatientDto? vitalsPatient;
    [ObservableProperty] private string systolic = string.Empty;
    [ObservableProperty] private string diastolic = string.Empty;
    [ObservableProperty] private string temperature = string.Empty;
    [ObservableProperty] private string weight = string.Empty;
    [ObservableProperty] private string height = string.Empty;
    [ObservableProperty] private string pulse = string.Empty;
    [ObservableProperty] private string spo2 = string.Empty;
    [ObservableProperty] private string? vitalsNotes;

    public ObservableCollection<ClinicVitalsDto> VitalsHistory { get; } = new();
    /// <summary>An alert, not a convenience — a doctor about to prescribe needs to see it.</summary>
    public bool HasAllergies => !string.IsNullOrWhiteSpace(VitalsPatient?.Allergies);

    /// <summary>Opening someone's token brings up their vitals — that is why the nurse picked them.</summary>
    partial void OnSelectedTokenChanged(ClinicTokenDto? value)
    {
        // A null selection, as when a reload no longer finds the token, leaves the previous
        // patient's vitals on screen.
        if (value is null) return;
        _ = LoadSelectedPatientAsync(value);
    }

    /// <summary>The queue row is a snapshot — vitals must work off the live patient record,
    /// which is where allergies and recent readings actually live.</summary>
    private async Task LoadSelectedPatientAsync(ClinicTokenDto token)
    {
        try
        {
            var p = await _clinic.GetPatientAsync(token.PatientId);
            // The selection may have moved while the fetch ran, so a reply for a token that is no
            // longer selected is discarded rather than shown against the wrong person.
            if (SelectedToken?.Id != token.Id) return;
            VitalsPatient = p;
            await LoadVitalsHistoryAsync(token.PatientId);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// HasAllergies is computed, so it has to be raised by hand whenever the patient changes.
    /// </summary>
    partial void OnVitalsPatientChanged(ClinicPatientDto? value)
        => OnPropertyChanged(nameof(HasAllergies));

    private async Task LoadVitalsHistoryAsync(int patientId)
    {
        var list = await _api.GetVitalsAsync(patientId, 10);
        // The same stale-reply guard: history that arrives after the vitals patient has changed is
        // dropped.
        if (VitalsPatient?.Id != patientId) return;
        VitalsHistory.Clear();
        foreach (var v in list) VitalsHistory.Add(v);
    }

    /// <summary>What this person is allowed to do in the queue.</summary>
    public bool CanIssue => _permissions.CanAdd(PermissionModule.Clinic);
    /// <summary>
    /// True with either edit or add rights, so anyone who can issue tokens can also call, move
    /// tokens and record vitals.
    /// </summary>
    public bool CanManage => _permissions.CanEdit(PermissionModule.Clinic) || _permissions.CanAdd(PermissionModule.Clinic);

    [RelayCommand]
    private async Task IssueTokenAsync()
    {
        // The checks run in order (permission, then patient, then doctor) and each stops with a
        // message without calling the server.
        if (!CanIssue) { StatusMessage = "You don't have permission to issue tokens."; return; }
        if (Patient is null) { StatusMessage = "Choose the patient, or add a new one first (Patients)."; return; }
        if (IssueDoctor is null) { StatusMessage = "Choose the doctor."; return; }
        try
        {
            var token = await _api.IssueTokenAsync(Patient.Id, IssueDoctor.Id, Reason);
            StatusMessage = $"Token {token.TokenNo} issued to {token.PatientName} for {token.DoctorName}.";
            // Clearing PatientSearch fires OnPatientSearchChanged, which starts a fresh patient
            // search without waiting for it.
            Patient = null; Reason = null; PatientSearch = string.Empty;
            await LoadQueueAsync();
            // Open the lane on the patient just registered — the next one the nurse
            // measures — so the vitals panel is ready without an extra click.
            SelectedToken = Tokens.FirstOrDefault(x => x.Id == token.Id);
        }
        catch (Exception ex) { StatusMessage = "Could not issue: " + ex.Message; }
    }

    [RelayCommand]
    private async Task CallNextAsync()
    {
        if (!CanManage) { StatusMessage = "You don't have permission to call patients."; return; }
        // The list filter takes priority, and the doctor chosen for issuing is the fallback.
        var doctor = DoctorFilter ?? IssueDoctor;
        if (doctor is null) { StatusMessage = "Choose the doctor first (the filter above the list)."; return; }
        try
        {
            var token = await _api.CallNextAsync(doctor.Id);
            // A null reply means that doctor has nobody waiting, and the queue is still reloaded
            // afterwards.
            StatusMessage = token is null
                ? $"Nobody is waiting for {doctor.Name}."
                : $"Token {token.TokenNo}: {token.PatientName}, please come in.";
            await LoadQueueAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not call: " + ex.Message; }
    }

    /// <summary>
    /// A null token returns silently, before the permission check. Server errors are shown as the
    /// raw message with no prefix.
    /// </summary>
    private async Task SetAsync(ClinicTokenDto? token, string status)
    {
        if (token is null) return;
        if (!CanManage) { StatusMessage = "You don't have permission to change the queue."; return; }
        try
        {
            await _api.SetTokenStatusAsync(token.Id, status);
            await LoadQueueAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// These status strings must match the ones LoadQueueAsync counts ("Waiting") and treats as
    /// serving ("Called", "InConsultation").
    /// </summary>
    [RelayCommand] private Task StartAsync(ClinicTokenDto t) => SetAsync(t, "InConsultation");
    [RelayCommand] private Task DoneAsync(ClinicTokenDto t) => SetAsync(t, "Done");
    [RelayCommand] private Task SkipAsync(ClinicTokenDto t) => SetAsync(t, "Skipped");
    [RelayCommand] private Task RequeueAsync(ClinicTokenDto t) => SetAsync(t, "Waiting");
    [RelayCommand] private Task CancelTokenAsync(ClinicTokenDto t) => SetAsync(t, "Cancelled");

    // ---- vitals ----

    private static decimal? Dec(string s, string what)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Thousands separators are turned off, and the current culture is tried before the
        // invariant one. In a German culture "36.6" fails the first parse and then reads as 36.6
        // with the invariant culture. In an English culture "1,5" fails both and throws.
        if (decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture, out var d)
            || decimal.TryParse(s.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out d))
            return d;
        // The message names the field, and SaveVitalsAsync catches it and shows it as "Could not
        // save: …".
        throw new InvalidOperationException($"\"{s}\" is not a number ({what}).");
    }
    /// <summary>
    /// Math.Round on a decimal rounds halves to the even number, so 120.5 becomes 120 and 121.5
    /// becomes 122.
    /// </summary>
    private static int? Int(string s, string what)
        => Dec(s, what) is decimal d ? (int?)Math.Round(d) : null;

    [RelayCommand]
    private async Task SaveVitalsAsync()
    {
        if (!CanManage) { StatusMessage = "You don't have permission to record vitals."; return; }
        if (VitalsPatient is null) { StatusMessage = "Select a patient in the queue first."; return; }
        try
        {
            // Every field is parsed while the DTO is built, before the call, so one bad entry
            // aborts the whole save and nothing is sent. The token id is optional and is null when
            // no row is selected.
            await _api.SaveVitalsAsync(new SaveVitalsDto(
                VitalsPatient.Id, null, SelectedToken?.Id,
                Int(Systolic, "upper BP"), Int(Diastolic, "lower BP"),
                Dec(Temperature, "temperature"), Dec(Weight, "weight"), Dec(Height, "height"),
                Int(Pulse, "pulse"), Int(Spo2, "SpO2"), VitalsNotes));
            StatusMessage = "Vitals saved.";
            // The inputs are cleared only after a successful save, so after a failure they stay on
            // screen to be corrected.
            Systolic = Diastolic = Temperature = Weight = Height = Pulse = Spo2 = string.Empty;
            VitalsNotes = null;
            // Reloading history here shows the new reading right away, with the same stale-patient
            // guard as a selection change.
            await LoadVitalsHistoryAsync(VitalsPatient.Id);
        }
        catch (Exception ex) { StatusMessage = "Could not save: " + ex.Message; }
    }
}
