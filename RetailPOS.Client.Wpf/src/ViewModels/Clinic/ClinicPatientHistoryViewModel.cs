/*
 * Backs a WPF screen that finds a clinic patient, shows their history and reopens its documents.
 * The constructor starts a patient search when Doctor desk view permission holds, and every change
 * to the search text runs the search again. Picking a result loads the history through the
 * clinical API and refills the four history lists. The commands render a lab report or
 * prescription with shop details, language and localized report words and pass the pages to
 * ShowPages, or hand an invoice to the print service. Any failure is shown in StatusMessage
 * instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// The patient's whole clinical history — visits, prescriptions, orders,
/// vitals — in one screen.
/// Every document can be opened again from here, including the invoice the
/// patient took home.
/// </summary>
public partial class ClinicPatientHistoryViewModel : ObservableObject
{
    private readonly IClinicalApiClient _api;
    private readonly IClinicApiClient _clinic;
    private readonly ILabApiClient _lab;
    private readonly PermissionContext _permissions;
    /// <summary>Language and report words for the rendered documents.</summary>
    private readonly LocalizationService? _loc;
    /// <summary>
    /// Optional; when it is absent OpenInvoice does nothing, and the render commands still pass it
    /// on to ShopAsync.
    /// </summary>
    private readonly IA4InvoicePrintService? _print;

    /// <summary>Shows the rendered pages (can be replaced).</summary>
    public Func<IReadOnlyList<byte[]>, string, string, Task> ShowPages { get; set; }
        = ClinicDocuments.ShowPages;

    public ObservableCollection<ClinicPatientDto> PatientResults { get; } = new();
    public ObservableCollection<ClinicVisitDto> Visits { get; } = new();
    public ObservableCollection<RxListItemDto> Prescriptions { get; } = new();
    public ObservableCollection<LabOrderListItemDto> LabOrders { get; } = new();
    public ObservableCollection<ClinicVitalsDto> Vitals { get; } = new();

    [ObservableProperty] private string patientSearch = string.Empty;
    /// <summary>
    /// The row picked from PatientResults, while Patient holds the record the history call returned
    /// for it.
    /// </summary>
    [ObservableProperty] private ClinicPatientDto? selected;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPatient))]
    private ClinicPatientDto? patient;
    [ObservableProperty] private string? statusMessage;

    public ClinicPatientHistoryViewModel(
        IClinicalApiClient api, IClinicApiClient clinic, ILabApiClient lab,
        PermissionContext permissions, LocalizationService? loc = null,
        IA4InvoicePrintService? print = null)
    {
        _api = api;
        _clinic = clinic;
        _lab = lab;
        _permissions = permissions;
        _loc = loc;
        _print = print;
        // The constructor cannot await, so the search runs unawaited; SearchAsync catches its own
        // exceptions into StatusMessage.
        if (CanView) _ = SearchAsync();
        else StatusMessage = "You don't have permission to open patient history.";
    }

    /// <summary>Gated on the Doctor desk permission.</summary>
    public bool CanView =>
        _permissions.CanView(PermissionModule.DoctorDesk);

    public bool HasPatient => Patient != null;

    private async Task SearchAsync()
    {
        try
        {
            // The list is cleared only after the call returns, so a failed search leaves the
            // previous results on screen.
            var rows = await _clinic.SearchPatientsAsync(PatientSearch, 40, true);
            PatientResults.Clear();
            foreach (var p in rows) PatientResults.Add(p);
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    partial void OnPatientSearchChanged(string value)
    {
        // Each change starts a new search without waiting for one already running.
        if (CanView) _ = SearchAsync();
    }

    partial void OnSelectedChanged(ClinicPatientDto? value)
    {
        // Clearing the selection (null) keeps the history already shown.
        if (value != null) _ = LoadHistoryAsync(value.Id);
    }

    private async Task LoadHistoryAsync(int patientId)
    {
        // Checked here too, so choosing a patient cannot load history without the permission.
        if (!CanView) { StatusMessage = "You don't have permission to open patient history."; return; }
        try
        {
            var history = await _api.GetPatientHistoryAsync(patientId);
            // On failure nothing below runs, so the previous patient's lists and header stay and
            // only the status shows the error.
            Patient = history.Patient;
            Fill(Visits, history.Visits);
            Fill(Prescriptions, history.Prescriptions);
            Fill(LabOrders, history.LabOrders);
            Fill(Vitals, history.Vitals);
            // The status is cleared only after every list has been refilled.
            StatusMessage = null;
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Replaces the contents but keeps the same collection instance, so bindings to the public
    /// properties stay valid.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows)
    {
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    // ---- viewing the documents again -------------------------------------

    /// <summary>An old lab report, reopened from the history.</summary>
    [RelayCommand]
    private async Task OpenLabReportAsync(LabOrderListItemDto? order)
    {
        // A null argument, such as a command fired with no row, returns without a message.
        if (order == null) return;
        try
        {
            var shop = await ClinicDocuments.ShopAsync(_print);
            var file = await _lab.RenderReportAsync(order.Id, shop, ClinicDocuments.Language(_loc),
                ClinicDocuments.Words(_loc,
                    "LabRpt", LabOrdersViewModel.ReportWordKeys));
            // The title is the localized label, or the English fallback, followed by the order
            // number, which is also passed as the third argument.
            await ShowPages(
                file.Pages, (_loc?["UI.LabRptLabReport"] ?? "Laboratory Report") + " " + order.OrderNo,
                order.OrderNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the report: " + ex.Message; }
    }

    /// <summary>An old prescription, reopened from the history.</summary>
    [RelayCommand]
    private async Task OpenPrescriptionAsync(RxListItemDto? rx)
    {
        if (rx == null) return;
        try
        {
            var shop = await ClinicDocuments.ShopAsync(_print);
            var file = await _api.RenderPrescriptionAsync(rx.Id, shop, ClinicDocuments.Language(_loc),
                ClinicDocuments.Words(_loc,
                    "RxRpt", ClinicPrescriptionsViewModel.WordKeys));
            await ShowPages(file.Pages,
                (_loc?["UI.RxRptRxTitle"] ?? "Prescription") + " " + rx.RxNo, rx.RxNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the prescription: " + ex.Message; }
    }

    /// <summary>The invoice the patient took home, shown from its stored copy.</summary>
    [RelayCommand]
    private async Task OpenInvoiceAsync(ClinicVisitDto? visit)
    {
        // Without a print service or a visit this returns silently and sets no status.
        if (visit == null || _print == null) return;
        try { await _print.ShowSalesInvoiceAsync(visit.SalesInvoiceId); }
        catch (Exception ex) { StatusMessage = "Could not print: " + ex.Message; }
    }
}
