/*
 * Backs a clinic screen that shows doctors' earned share per day over a date range and records
 * payments to one doctor. Changing either date or the doctor, or running Today or ThisMonth,
 * starts LoadAsync without awaiting it. LoadAsync fetches the doctor list once, then the daily
 * rows and settlements for the current filter, and recomputes the totals from the rows.
 * SettleAsync needs the approve permission and a chosen doctor, settles that doctor for the range,
 * then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>Doctor share — earned by date/period, then Settle.</summary>
public partial class ClinicDoctorShareViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private ClinicDoctorDto? doctor;
    [ObservableProperty] private string payMode = "Cash";
    [ObservableProperty] private string? notes;

    [ObservableProperty] private decimal totalNet;
    [ObservableProperty] private decimal totalShare;
    [ObservableProperty] private decimal totalUnsettled;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public ObservableCollection<ClinicDoctorDto> Doctors { get; } = new();
    public ObservableCollection<ClinicDoctorDailyRowDto> Rows { get; } = new();
    public ObservableCollection<ClinicDoctorSettlementDto> Settlements { get; } = new();
    public IReadOnlyList<string> PayModes { get; } = new[] { "Cash", "Bank" };

    public ClinicDoctorShareViewModel(IClinicApiClient api, PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        // These assignments move the dates off their default, so each fires a change hook that
        // starts a load, in addition to the explicit call below.
        FromDate = DateTime.Today;
        ToDate = DateTime.Today;
        _ = LoadAsync();
    }

    /// <summary>Paying doctors is an approval action.</summary>
    public bool CanSettle => _permissions.CanApprove(PermissionModule.Clinic);

    partial void OnFromDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnToDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnDoctorChanged(ClinicDoctorDto? value) => _ = LoadAsync();

    /// <summary>
    /// The explicit LoadAsync reloads even when both dates already equal today, because then no
    /// change hook fires.
    /// </summary>
    [RelayCommand]
    private void Today() { FromDate = ToDate = DateTime.Today; _ = LoadAsync(); }

    [RelayCommand]
    private void ThisMonth()
    {
        // Day 1 of the current month, so a today on day 17 gives day 1 through day 17.
        FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = DateTime.Today;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            if (Doctors.Count == 0)
            {
                var doctors = await _api.GetDoctorsAsync(true);
                // Checked again after the await because an overlapping load may have filled the
                // list meanwhile, which would otherwise add every doctor twice.
                if (Doctors.Count == 0)
                    foreach (var d in doctors)
                        Doctors.Add(d);
            }

            // A null Doctor sends a null id, leaving the filter to the API.
            var rows = await _api.GetDoctorDailyAsync(FromDate, ToDate, Doctor?.Id);
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            // Totals come only from the rows just fetched, so they always match the grid.
            TotalNet = rows.Sum(r => r.ServiceNet);
            TotalShare = rows.Sum(r => r.ShareAmount);
            TotalUnsettled = rows.Sum(r => r.UnsettledAmount);

            var ss = await _api.GetSettlementsAsync(FromDate, ToDate, Doctor?.Id);
            Settlements.Clear();
            foreach (var s in ss) Settlements.Add(s);
        }
        catch (Exception ex)
        {
            // A failure keeps whatever each collection held before the failing step; a success
            // does not clear an earlier message.
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SettleAsync()
    {
        if (!CanSettle)
        {
            StatusMessage = "You don't have permission to pay doctors.";
            return;
        }
        if (Doctor is null)
        {
            StatusMessage = "Choose the doctor to pay.";
            return;
        }
        IsBusy = true;
        try
        {
            // UserId falls back to 0 when the session has none.
            var s = await _api.SettleDoctorAsync(
                Doctor.Id, FromDate, ToDate, PayMode,
                _session.UserId ?? 0, Notes);
            StatusMessage = $"Paid {s.Amount:N2} to {s.DoctorName} - voucher {s.SettlementNo}.";
            // Reloads so the new settlement and reduced unsettled amounts show; if this load
            // fails, its message replaces the paid message.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not pay: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the busy flag never stays set.
            IsBusy = false;
        }
    }
}
