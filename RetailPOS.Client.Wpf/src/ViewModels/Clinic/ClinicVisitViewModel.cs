using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// Clinic checkout: pick a patient (or add one), a doctor, the services performed, the payment
/// type (cash / bank / credit / cheque...), then bill. A credit bill goes against the patient's
/// panel. One screen, one sale - the visit is billed as a sales invoice.
public partial class ClinicVisitViewModel : ObservableObject
{
    private readonly IClinicApiClient _api;
    private readonly IShiftApiClient _shiftApi;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly ISalesApiClient? _salesApi;
    private readonly IReceiptPrinter? _receiptPrinter;
    private readonly IA4InvoicePrintService? _a4;
    /// <summary>
    /// Sent with every save attempt and replaced only after a save returns, so a retry after a
    /// failed save reuses the same key and a completed save never shares its key with the next
    /// bill.
    /// </summary>
    private string _requestKey = Guid.NewGuid().ToString("N");
    private bool _reloading;
    private System.Collections.Generic.List<ClinicServiceDto> _allServices = new();

    /// <summary>
    /// These strings are compared literally. "Credit" drives IsCredit, and each value is passed to
    /// BankChoice.SetMode.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> PaymentModes { get; } =
        new[] { "Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque", "Credit" };

    public System.Collections.Generic.IReadOnlyList<string> Genders { get; } = new[] { "Unspecified", "Male", "Female" };

    /// Which bank account receives a bank / card / Bank UPI payment - the bank list comes from the chart.
    public RetailPOS.Client.Wpf.ViewModels.Shared.BankAccountChoice BankChoice { get; } = new();
    private readonly IAccountingApiClient? _accountingApi;

    public ObservableCollection<ClinicPatientDto> PatientResults { get; } = new();
    public ObservableCollection<ClinicDoctorDto> Doctors { get; } = new();
    public ObservableCollection<ClinicOptionDto> Panels { get; } = new();
    public ObservableCollection<ClinicServiceDto> Services { get; } = new();
    public ObservableCollection<ClinicVisitLineRowViewModel> Lines { get; } = new();
    public ObservableCollection<ClinicVisitDto> Recent { get; } = new();

    [ObservableProperty]
    private string patientSearch = string.Empty;

    [ObservableProperty]
    private string serviceSearch = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPatient))]
    private ClinicPatientDto? patient;

    [ObservableProperty]
    private ClinicDoctorDto? doctor;

    [ObservableProperty]
    private string? complaint;

    [ObservableProperty]
    private string? notes;

    [ObservableProperty]
    private decimal discountAmount;

    [ObservableProperty]
    private string paymentMode = "Cash";

    [ObservableProperty]
    private string? paymentReference;

    [ObservableProperty]
    private ClinicOptionDto? panel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredit))]
    private decimal netTotal;

    [ObservableProperty]
    private decimal subTotal;

    [ObservableProperty]
    private decimal taxAmount;

    [ObservableProperty]
    private bool printReceipt = true;

    [ObservableProperty]
    private int? openShiftId;

    [ObservableProperty]
    private ClinicVisitDto? lastVisit;

    [ObservableProperty]
    private ClinicVisitDto? selectedRecent;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    // --- Quick add patient (registration does this properly; this stops a walk-in stalling the desk).
    [ObservableProperty]
    private bool isQuickAddOpen;

    [ObservableProperty]
    private string quickName = string.Empty;

    [ObservableProperty]
    private int? quickAge;

    [ObservableProperty]
    private string quickGender = "Unspecified";

    [ObservableProperty]
    private string? quickPhone;

    // --- Cancel a recent visit (which cancels its invoice too).
    [ObservableProperty]
    private bool isCancelOpen;

    [ObservableProperty]
    private string cancelReason = string.Empty;

    public ClinicVisitViewModel(IClinicApiClient api, IShiftApiClient shiftApi, PermissionContext permissions,
        UserSessionService session, ISalesApiClient? salesApi = null, IReceiptPrinter? receiptPrinter = null,
        IA4InvoicePrintService? a4 = null, IAccountingApiClient? accountingApi = null)
    {
        _api = api;
        _shiftApi = shiftApi;
        _permissions = permissions;
        _session = session;
        _salesApi = salesApi;
        _receiptPrinter = receiptPrinter;
        _a4 = a4;
        _accountingApi = accountingApi;
        Lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (ClinicVisitLineRowViewModel line in e.NewItems)
                {
                    // Each new line's quantity, price or discount edit re-runs the preview. Clear
                    // raises a Reset with no NewItems, so only the refresh below runs then.
                    line.PropertyChanged += (_, _) => _ = RefreshTotalAsync();
                }
            }

            // This also runs on remove and clear. An empty list zeroes the totals without calling
            // the server.
            _ = RefreshTotalAsync();
        };

        _ = LoadAsync();
    }

    public bool HasPatient => Patient != null;

    public bool IsCredit => PaymentMode == "Credit";

    public bool CanBill => _permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.ClinicManagement);

    // Cancelling a visit voids an invoice - that's a delete, and the role's delete switch decides it.
    public bool CanCancel => _permissions.CanDelete(RetailPOS.Domain.Enums.PermissionModule.ClinicManagement);

    private decimal PriceFor(ClinicServiceDto service)
    {
        // On credit, the patient's panel may have its own rate for this service; otherwise the
        // house price.
        if (IsCredit && Panel?.Id is int panelId)
        {
            // The first rate for the chosen panel wins. For example, a house price of 1500 with a
            // panel rate of 1200 gives 1200 on credit to that panel and 1500 otherwise.
            ClinicPanelPriceDto? rate = service.PanelPrices.FirstOrDefault(p => p.PanelCustomerId == panelId);
            if (rate != null)
            {
                return rate.Price;
            }
        }

        return service.Price;
    }

    private void RepriceLines()
    {
        foreach (ClinicVisitLineRowViewModel line in Lines)
        {
            // A consultation line keeps the chosen doctor's fee unless a credit panel rate applies.
            bool doctorFee = line.Service.Category == "Consultation" && Doctor != null
                && !(IsCredit && line.Service.PanelPrices.Any(p => p.PanelCustomerId == Panel?.Id));
            line.UnitPrice = doctorFee ? Doctor!.ConsultationFee : PriceFor(line.Service);
        }
    }

    private void ApplyServiceFilter()
    {
        // An empty term matches every head. At most 60 heads are shown either way.
        string term = ServiceSearch?.Trim() ?? string.Empty;
        Services.Clear();
        foreach (ClinicServiceDto service in _allServices
            .Where(s => term.Length == 0
                || s.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || s.Category.Contains(term, StringComparison.OrdinalIgnoreCase)
                || s.Code.Contains(term, StringComparison.OrdinalIgnoreCase))
            .Take(60))
        {
            Services.Add(service);
        }
    }

    private async Task SearchPatientsAsync()
    {
        try
        {
            System.Collections.Generic.List<ClinicPatientDto> results
                = await _api.SearchPatientsAsync(PatientSearch, 30);
            PatientResults.Clear();
            foreach (ClinicPatientDto patient in results)
            {
                PatientResults.Add(patient);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
    }
    [RelayCommand]
    private async Task LoadAsync()
    {
        // The constructor starts a load and the Load command can start another. The flag drops the
        // overlapping call, and the finally block always releases it.
        if (_reloading)
        {
            return;
        }

        _reloading = true;
        try
        {
        try
        {
            OpenShiftId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
            // Bank / card / Bank UPI post to a bank account chosen from the chart - load the list.
            if (_accountingApi != null)
            {
                await BankChoice.LoadAsync(_accountingApi);
                // This runs after the bank list loads, so the choice matches the payment mode
                // already on screen.
                BankChoice.SetMode(PaymentMode);
            }
            // The id is captured before the list is rebuilt. If that doctor is no longer listed,
            // Doctor becomes null.
            int? keepDoctor = Doctor?.Id;
            System.Collections.Generic.List<ClinicDoctorDto> doctors = await _api.GetDoctorsAsync();
            Doctors.Clear();
            foreach (ClinicDoctorDto doc in doctors)
            {
                Doctors.Add(doc);
            }

            // A refresh keeps the chosen doctor if they are still on the list.
            Doctor = Doctors.FirstOrDefault(d => d.Id == keepDoctor);
            System.Collections.Generic.List<ClinicOptionDto> panels = await _api.GetPanelsAsync();
            Panels.Clear();
            foreach (ClinicOptionDto panel in panels)
            {
                Panels.Add(panel);
            }

            System.Collections.Generic.List<ClinicServiceDto> services = await _api.GetServicesAsync();
            _allServices = services;
            ApplyServiceFilter();
            await SearchPatientsAsync();
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load: " + ex.Message;
        }
        }
        finally
        {
            _reloading = false;
        }
    }

    private async Task LoadRecentAsync()
    {
        System.Collections.Generic.List<ClinicVisitDto> visits
            = await _api.GetVisitsAsync(DateTime.Today.AddDays(-1), DateTime.Today);
        Recent.Clear();
        foreach (ClinicVisitDto visit in visits.Take(100))
        {
            Recent.Add(visit);
        }
    }

    [RelayCommand]
    private void AddService(ClinicServiceDto? service)
    {
        if (service == null)
        {
            return;
        }

        // The same head twice just raises the quantity rather than adding a duplicate line.
        ClinicVisitLineRowViewModel? existing = Lines.FirstOrDefault(l => l.Service.Id == service.Id);
        if (existing != null)
        {
            // Raising the quantity fires the line's PropertyChanged, which refreshes the totals.
            existing.Quantity += 1;
            return;
        }

        // The price is fixed when the line is added. It changes later only through RepriceLines,
        // on a change of patient, panel or payment mode.
        Lines.Add(new ClinicVisitLineRowViewModel(service, PriceFor(service)));
    }

    /// Adds the chosen doctor's consultation fee as a line - the doctor's own rate, not the generic
    /// head's price.
    [RelayCommand]
    private async Task AddConsultationAsync()
    {
        // The chosen doctor's consultation fee is added as a service head, found by its 'Consultation'
        // category - so set that category on the service you want doctors' fees to use.
        if (Doctor == null)
        {
            StatusMessage = "Choose the doctor first.";
            return;
        }

        // This is the first head whose category is exactly "Consultation". The comparison is
        // ordinal and case-sensitive.
        ClinicServiceDto? service = _allServices.FirstOrDefault(s => s.Category == "Consultation");
        if (service == null)
        {
            try
            {
                // When no such head exists, one is created priced at this doctor's fee. The list
                // is then reloaded and searched again.
                await _api.SaveServiceAsync(new UpsertClinicServiceDto(0, null, "Consultation", "Consultation",
                    Doctor.ConsultationFee, null, true, true, null), _session.UserId ?? 0);
                _allServices = await _api.GetServicesAsync();
                service = _allServices.FirstOrDefault(s => s.Category == "Consultation");
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message;
                return;
            }

            if (service == null)
            {
                StatusMessage = "Add a service in the Consultation category first (Medical Clinic > Services).";
                return;
            }
        }

        ClinicVisitLineRowViewModel? existing = Lines.FirstOrDefault(l => l.Service.Id == service.Id);
        if (existing != null)
        {
            // Already on the bill - reprice it to the chosen doctor's fee instead of duplicating.
            existing.UnitPrice = Doctor.ConsultationFee;
            return;
        }

        // A panel rate beats the doctor's fee only on a credit bill whose panel has a rate for
        // this head. Otherwise the line takes the doctor's own fee.
        bool credit = IsCredit && service.PanelPrices.Any(p => p.PanelCustomerId == Panel?.Id);
        Lines.Add(new ClinicVisitLineRowViewModel(service, credit ? PriceFor(service) : Doctor.ConsultationFee));
    }

    [RelayCommand]
    private void RemoveLine(ClinicVisitLineRowViewModel? line)
    {
        if (line != null)
        {
            Lines.Remove(line);
        }
    }

    private System.Collections.Generic.IReadOnlyList<ClinicVisitLineInputDto> LineInputs()
        => Lines.Select(l => new ClinicVisitLineInputDto(l.Service.Id, l.Quantity, l.UnitPrice, l.DiscountPct))
            .ToList();

    // Keep the running total honest so the operator sees the bill before saving it. Recalculated
    // whenever a line, the quantity, the price or the discount changes.
    private async Task RefreshTotalAsync()
    {
        try
        {
            if (Lines.Count == 0)
            {
                NetTotal = SubTotal = TaxAmount = 0m;
                return;
            }

            // Totals come from the server preview, not from local arithmetic, so the screen shows
            // the same subtotal, tax and net that the save will use.
            ClinicVisitPreviewDto preview = await _api.PreviewVisitAsync(LineInputs(), DiscountAmount);
            SubTotal = preview.SubTotal;
            TaxAmount = preview.TaxAmount;
            NetTotal = preview.NetTotal;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    // --- Quick add patient ---------------------------------------------------

    [RelayCommand]
    private void OpenQuickAdd()
    {
        IsQuickAddOpen = true;
        QuickName = string.Empty;
        QuickAge = null;
        QuickGender = "Unspecified";
        QuickPhone = null;
    }

    [RelayCommand]
    private void CloseQuickAdd() => IsQuickAddOpen = false;

    [RelayCommand]
    private async Task SaveQuickPatientAsync()
    {
        if (!_permissions.CanAdd(RetailPOS.Domain.Enums.PermissionModule.ClinicPatients))
        {
            StatusMessage = "You don't have permission to add patients.";
            return;
        }

        try
        {
            int id = await _api.SavePatientAsync(
                new UpsertClinicPatientDto(0, QuickName, null, QuickAge, QuickGender, QuickPhone,
                    null, null, null, null, null, null, null, true));
            IsQuickAddOpen = false;
            // Pick the new patient straight onto the visit - the desk wants to come back to work.
            Patient = await _api.GetPatientAsync(id);
            StatusMessage = "Patient " + Patient?.Mrn + " added.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
    }

    // --- Open a till from here -----------------------------------------------

    // A visit bill is a sale, and sales need an open shift on the till - so a clinic PC that opens
    // no shift of its own (most clinic desks) says so here with a button instead of sending the
    // operator away to another screen.
    public bool NeedsShift => OpenShiftId == null;

    [RelayCommand]
    private async Task OpenShiftHereAsync()
    {
        try
        {
            int id = await _shiftApi.OpenShiftAsync(
                new OpenShiftRequestDto(_session.TerminalId, _session.UserId ?? 0, 0m));
            OpenShiftId = id;
            StatusMessage = "Shift opened.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open a shift: " + ex.Message;
        }
    }

    // --- Save ----------------------------------------------------------------

    [RelayCommand]
    private async Task SaveVisitAsync()
    {
        // The checks run in this order: permission, shift, patient, lines, then panel. The first
        // failure is the only message shown.
        if (!CanBill)
        {
            StatusMessage = "You don't have permission to bill visits.";
            return;
        }

        // A visit bill is a sale, so it needs an open shift.
        if (OpenShiftId is null)
        {
            StatusMessage = "No shift is open on this PC. Open a shift before billing - a visit bill is a real sale.";
            return;
        }

        if (Patient == null)
        {
            StatusMessage = "Choose the patient, or add a new one.";
            return;
        }

        if (Lines.Count == 0)
        {
            StatusMessage = "Add at least one service.";
            return;
        }

        if (IsCredit && Panel == null)
        {
            StatusMessage = "Choose the panel / credit account to bill.";
            return;
        }

        IsBusy = true;
        try
        {
            // A bank account id goes only with non-credit modes, and a panel id only with Credit.
            // A missing user id is sent as 0.
            ClinicVisitDto visit = await _api.CreateVisitAsync(new CreateClinicVisitDto(_requestKey,
                Patient.Id,
                Doctor?.Id,
                OpenShiftId.Value,
                _session.UserId ?? 0,
                Complaint,
                Notes,
                LineInputs(),
                DiscountAmount,
                PaymentMode,
                PaymentReference,
                IsCredit ? null : BankChoice.IdFor(PaymentMode),
                IsCredit ? Panel?.Id : null,
                _session.TerminalId,
                null));

            // A new attempt is a new visit - the last one has already committed.
            _requestKey = Guid.NewGuid().ToString("N");
            LastVisit = visit;
            StatusMessage = $"Visit {visit.VisitNo} billed - invoice {visit.InvoiceNo}.";
            // PrintReceiptAsync catches its own errors. A failed print still lets the bill clear
            // and the recent list reload.
            if (PrintReceipt)
            {
                await PrintReceiptAsync(visit);
            }

            // Clearing lines zeroes the totals. Resetting the discount and the search each fire
            // their own refresh. The payment mode, panel and doctor are kept.
            ClearForNextPatient();
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Back to a blank bill for the next patient, keeping the shift and the doctor the desk is on.
    private void ClearForNextPatient()
    {
        Lines.Clear();
        Patient = null;
        PaymentReference = Notes = Complaint = null;
        DiscountAmount = 0m;
        PatientSearch = string.Empty;
    }

    // The shared thermal-receipt template, fed the visit's sales invoice, with the patient's name
    // and MRN as the customer line.
    private async Task PrintReceiptAsync(ClinicVisitDto visit)
    {
        try
        {
            // With no printer or sales client, nothing prints and nothing is reported.
            if (_receiptPrinter is null || _salesApi is null)
            {
                return;
            }

            SalesInvoiceResultDto? invoice = await _salesApi.GetByIdAsync(visit.SalesInvoiceId);
            if (invoice is null)
            {
                return;
            }

            // Receipt lines are read back from the saved invoice, not from the screen lines, so
            // the receipt matches what was stored.
            System.Collections.Generic.List<ReceiptLine> lines = invoice.Lines
                .Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal))
                .ToList();
            await _receiptPrinter.PrintReceiptAsync(new ReceiptData(invoice.InvoiceNo, invoice.InvoiceDate,
                visit.PatientName + " (" + visit.Mrn + ")", lines, invoice.SubTotal, invoice.DiscountAmount,
                invoice.TaxAmount, invoice.NetTotal, invoice.AmountPaid, invoice.ChangeGiven,
                invoice.PaymentMode, invoice.Id,
                invoice.PaymentParts?.Select(p => new ReceiptPaymentPart(p.Mode, p.Amount)).ToList()));
        }
        catch (Exception ex)
        {
            // The error is appended so the "billed" message stays visible.
            StatusMessage += " (Receipt not printed: " + ex.Message + ")";
        }
    }

    // --- Reprint ------------------------------------------------------------

    // The thermal receipt for any visit in the recent list - walk-ins ask for their copy after
    // they've left, and that's when the visit is no longer the one on the screen.
    [RelayCommand]
    private async Task ReprintReceiptAsync(ClinicVisitDto? visit)
    {
        if (visit != null)
        {
            await PrintReceiptAsync(visit);
        }
    }

    [RelayCommand]
    private async Task PrintInvoiceAsync(ClinicVisitDto? visit)
    {
        if (visit == null || _a4 == null)
        {
            return;
        }

        try
        {
            await _a4.ShowSalesInvoiceAsync(visit.SalesInvoiceId);
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not print: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AskCancel(ClinicVisitDto? visit)
    {
        // Already-cancelled visits are ignored without a message. This relies on the exact status
        // text "Cancelled".
        if (visit == null || visit.Status == "Cancelled")
        {
            return;
        }

        if (!CanCancel)
        {
            StatusMessage = "You don't have permission to cancel visits.";
            return;
        }

        SelectedRecent = visit;
        CancelReason = string.Empty;
        IsCancelOpen = true;
    }

    [RelayCommand]
    private void DismissCancel() => IsCancelOpen = false;

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        if (SelectedRecent == null)
        {
            return;
        }

        try
        {
            ClinicVisitDto cancelled = await _api.CancelVisitAsync(SelectedRecent.Id,
                _session.UserId ?? 0, CancelReason);
            StatusMessage = "Visit " + cancelled.VisitNo + " cancelled - its invoice was voided.";
            IsCancelOpen = false;
            // The list is reloaded so the cancelled visit shows its new status.
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Cancel failed: " + ex.Message;
        }
    }

    // --- Change handlers that re-run the work above when a bound value changes --
    partial void OnPatientSearchChanged(string value) => _ = SearchPatientsAsync();

    partial void OnPatientChanged(ClinicPatientDto? value)
    {
        // A patient's panel is where a credit bill goes - so picking a patient on the panel switches
        // the bill to Credit + that panel; picking one off it leaves a plain Credit bill switching back to cash.
        if (value?.PanelCustomerId is int panelId
            && Panels.FirstOrDefault(p => p.Id == panelId) is { } panel)
        {
            Panel = panel;
            PaymentMode = "Credit";
        }
        else if (IsCredit && value != null && value.PanelCustomerId is null)
        {
            PaymentMode = "Cash";
        }

        // Setting Panel or PaymentMode above already reprices, so this can run more than once. It
        // is repeated so a change of patient alone still reprices.
        RepriceLines();
    }

    /// <summary>
    /// Choosing a doctor clears any earlier message, such as "Choose the doctor first."
    /// </summary>
    partial void OnDoctorChanged(ClinicDoctorDto? value) => StatusMessage = null!;

    partial void OnServiceSearchChanged(string value) => ApplyServiceFilter();

    partial void OnDiscountAmountChanged(decimal value) => _ = RefreshTotalAsync();

    partial void OnPaymentModeChanged(string value)
    {
        // IsCredit is derived from PaymentMode and would not refresh in bindings on its own.
        OnPropertyChanged(nameof(IsCredit));
        BankChoice.SetMode(value);
        // Switching to Credit with no panel falls back to the patient's panel. With no patient, or
        // a patient off any panel, Panel stays null and saving is blocked.
        if (value == "Credit" && Panel == null)
        {
            Panel = Panels.FirstOrDefault(p => p.Id == Patient?.PanelCustomerId);
        }

        RepriceLines();
    }

    partial void OnPanelChanged(ClinicOptionDto? value) => RepriceLines();

    /// <summary>
    /// NeedsShift is derived from OpenShiftId and needs its own notification.
    /// </summary>
    partial void OnOpenShiftIdChanged(int? value) => OnPropertyChanged(nameof(NeedsShift));
}
