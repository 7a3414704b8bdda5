/*
 * Lists prescriptions whose refills are due within DaysAhead days and sends reminders to the
 * selected patient. A reminder builds a text from the row and the business-name setting. It sends
 * the text by SMS or WhatsApp and, only when the send reports no error, records the reminder and
 * reloads. All failures end up in StatusMessage rather than propagating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Pharmacy;

/// <summary>Patients whose medicines are due for refill, with a WhatsApp reminder per patient.</summary>
public partial class RefillsDueViewModel : ObservableObject
{
    private readonly IPharmacyApiClient _api;
    private readonly IWhatsAppApiClient _whatsApp;
    private readonly ISmsApiClient _sms;
    private readonly ISystemSettingsApiClient _settings;

    public ObservableCollection<RefillDueDto> Rows { get; } = new();

    /// <summary>
    /// Size of the look-ahead window in days that is passed to the refills query.
    /// </summary>
    [ObservableProperty] private int daysAhead = 7;
    [ObservableProperty] private RefillDueDto? selectedRow;
    [ObservableProperty] private string? statusMessage;

    public RefillsDueViewModel(IPharmacyApiClient api, IWhatsAppApiClient whatsApp,
        ISmsApiClient sms, ISystemSettingsApiClient settings)
    {
        _api = api;
        _whatsApp = whatsApp;
        _sms = sms;
        _settings = settings;
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The list is cleared before the await, so it stays empty while loading and after a
            // failed request.
            Rows.Clear();
            foreach (var r in await _api.GetRefillsDueAsync(DaysAhead)) Rows.Add(r);

            // A null status clears any earlier message when rows were found.
            StatusMessage = Rows.Count == 0 ? "No refills due in this window." : null;
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Send the selected patient a reminder on WhatsApp or SMS and record it.</summary>
    [RelayCommand]
    private async Task RemindAsync(string? channel)
    {
        // Copied once so that a selection change during the awaits below does not switch patients
        // partway through.
        var row = SelectedRow;
        if (row == null)
        {
            StatusMessage = "Select a patient first.";
            return;
        }
        if (string.IsNullOrWhiteSpace(row.Phone))
        {
            StatusMessage = row.PatientName + " has no phone number on the prescription.";
            return;
        }

        try
        {
            // Falls back to "QuadeLia" when the setting returns null.
            var business = await _settings.GetValueAsync("General.BusinessName") ?? "QuadeLia";
            // dd-MMM prints day and short month with no year, for example 05-Mar, formatted in the
            // current culture.
            var text = $"Dear {row.PatientName}, your medicines ({row.Medicines}) are due for refill on " +
                       $"{row.NextRefillDue:dd-MMM}. - {business}";

            // Only the exact string "Sms" picks SMS; any other value, including null, sends by
            // WhatsApp.
            string? sendError = channel == "Sms"
                ? await _sms.SendTextMessageAsync(row.Phone, text)
                : await _whatsApp.SendTextMessageAsync(row.Phone, text);

            // The send clients report failure as a returned message and success as null.
            if (sendError != null)
            {
                StatusMessage = sendError;
                return;
            }

            // Recorded only after a successful send, so a failed send leaves the prescription
            // without a reminder mark.
            await _api.MarkReminderSentAsync(row.PrescriptionId);
            StatusMessage = "Reminder sent to " + row.PatientName + ".";
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }
}
