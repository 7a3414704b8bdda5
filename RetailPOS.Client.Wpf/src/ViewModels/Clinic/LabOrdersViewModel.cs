using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views.Printing;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>The laboratory workbench: collect samples, enter results, verify the report, reopen it.
/// Entering results and verifying a report are two different rights, so one lab technician can enter
/// a run and a pathologist can verify it. Once verified the report is locked from editing; "Re-open"
/// takes a reason - never an edit, because the report someone already printed must not quietly change.</summary>
public partial class LabOrdersViewModel : ObservableObject
{
    private readonly ILabApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;
    private readonly LocalizationService? _loc;
    private readonly IA4InvoicePrintService? _print;
    private readonly ILabLabelPrinter? _labels;

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    [ObservableProperty] private LabOrderListItemDto? selectedOrder;

    /// <summary>
    /// The Can* flags are refreshed only when Order changes. A change of rights while an order is
    /// open shows up after the next load.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOrder), nameof(CanCollect), nameof(CanSaveResults), nameof(CanVerify),
        nameof(CanReopen), nameof(CanSend), nameof(IsVerified))]
    private LabOrderDetailDto? order;

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isReopenOpen;

    /// <summary>
    /// These strings are the same status texts that IsVerified, Open and the Can* flags compare
    /// against. "All" sends no status filter.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
        new[] { "All", "Ordered", "SampleCollected", "ResultsEntered", "Verified", "Cancelled" };

    public ObservableCollection<LabOrderListItemDto> Orders { get; } = new();
    public ObservableCollection<LabItemRowViewModel> Items { get; } = new();

    [ObservableProperty] private string statusFilter = "All";
    [ObservableProperty] private string search = string.Empty;
    [ObservableProperty] private bool printLabelOnCollect = true;
    [ObservableProperty] private string reopenReason = string.Empty;

    /// <summary>Shows the report in the same preview window a bill uses, so the operator gets one
    /// familiar way to glance at a report before handing it over or framing it - rather than a
    /// second PDF viewer that opens in whatever the machine associates with the file type.</summary>
    public Func<LabReportFileDto, string, Task> ShowReport { get; set; } = (file, title) =>
    {
        // Each PNG page becomes one preview page. The suggested file name is the report's name
        // without ".pdf".
        new A4PreviewWindow(file.Pages.Select(PngToBitmap).ToList(), title, file.FileName.Replace(".pdf", ""))
        {
            Owner = System.Windows.Application.Current?.MainWindow
        }.ShowDialog();
        return Task.CompletedTask;
    };

    public LabOrdersViewModel(ILabApiClient api, PermissionContext permissions, UserSessionService session,
        LocalizationService? loc = null, IA4InvoicePrintService? print = null, ILabLabelPrinter? labels = null)
    {
        _api = api;
        _permissions = permissions;
        _session = session;
        _loc = loc;
        _print = print;
        _labels = labels;
        // _api is already assigned, which matters because setting FromDate and ToDate runs their
        // change handlers, and each of those starts a list load.
        FromDate = DateTime.Today;
        ToDate = DateTime.Today;
        // This load is not awaited. LoadAsync catches its own errors and shows them on the status
        // line.
        LoadAsync();
    }

    private static System.Windows.Media.Imaging.BitmapSource PngToBitmap(byte[] png)
    {
        using var ms = new System.IO.MemoryStream(png);
        var bi = new System.Windows.Media.Imaging.BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole image now, because the stream is disposed as soon as this method
        // returns.
        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from a thread other than the one
        // that created it.
        bi.Freeze();
        return bi;
    }

    public bool HasOrder => Order is not null;

    public bool IsVerified => Order?.Status == "Verified";

    /// <summary>
    /// Results can be saved while the order is Ordered, SampleCollected or ResultsEntered.
    /// </summary>
    private bool Open => Order is not null && Order.Status is not ("Cancelled" or "Verified");

    /// <summary>Collecting a sample a second time, or verifying a report that needs more results,
    /// is refused by the server; the flag here only saves the trip and the message. Someone holding
    /// Edit or Add can do this much.</summary>
    public bool CanCollect => Order?.Status == "Ordered"
        && (_permissions.CanEdit(PermissionModule.Laboratory) || _permissions.CanAdd(PermissionModule.Laboratory));

    public bool CanSaveResults => Open
        && (_permissions.CanEdit(PermissionModule.Laboratory) || _permissions.CanAdd(PermissionModule.Laboratory));

    public bool CanVerify => Order?.Status == "ResultsEntered" && _permissions.CanApprove(PermissionModule.Laboratory);

    public bool CanReopen => IsVerified && _permissions.CanApprove(PermissionModule.Laboratory);

    public bool CanSend => IsVerified && _permissions.CanPrint(PermissionModule.Laboratory);

    private async Task LoadOrderAsync(int id)
    {
        try
        {
            Order = await _api.GetOrderAsync(id);
            Items.Clear();
            // Items is cleared first, so an order that comes back null leaves an empty grid rather
            // than the previous order's rows.
            if (Order is null) return;
            foreach (var i in Order.Items) Items.Add(new LabItemRowViewModel(i));
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // The open order's id is taken before the list is refilled, so the same order can be
            // selected again afterwards.
            var keep = Order?.Id;
            var rows = await _api.GetOrdersAsync(FromDate, ToDate, StatusFilter == "All" ? null : StatusFilter, Search);
            Orders.Clear();
            foreach (var r in rows) Orders.Add(r);
            // Choosing a different row instance runs OnSelectedOrderChanged, which reloads the
            // detail. If the order has dropped out of the filtered list, the current detail stays
            // on screen.
            if (keep is int id && Orders.FirstOrDefault(o => o.Id == id) is { } again && !ReferenceEquals(SelectedOrder, again))
                SelectedOrder = again;
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    [RelayCommand]
    private async Task FindAsync()
    {
        // An empty search just refreshes the list.
        if (string.IsNullOrWhiteSpace(Search)) { await LoadAsync(); return; }
        try
        {
            var found = await _api.FindOrderAsync(Search.Trim());
            if (found is null)
            {
                await LoadAsync();
                StatusMessage = "No lab order has that barcode or number.";
                return;
            }
            // An order found by barcode is shown even when it is outside the listed dates or
            // status. SelectedOrder is left unchanged.
            Order = found;
            Items.Clear();
            foreach (var i in found.Items) Items.Add(new LabItemRowViewModel(i));
            StatusMessage = null;
        }
        catch (Exception ex) { StatusMessage = "Could not load: " + ex.Message; }
    }

    /// <summary>
    /// Shows the order the server returns, then refreshes the list so its status column matches.
    /// The done message stays unless the refresh fails.
    /// </summary>
    private async Task ApplyAsync(Func<Task<LabOrderDetailDto>> action, string done)
    {
        IsBusy = true;
        try
        {
            var after = await action();
            Order = after;
            Items.Clear();
            foreach (var i in after.Items) Items.Add(new LabItemRowViewModel(i));
            StatusMessage = done;
            await LoadAsync();
        }
        catch (Exception ex) { StatusMessage = "Could not save: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CollectSampleAsync()
    {
        if (Order is null) return;
        if (!CanCollect)
        {
            StatusMessage = "You don't have permission to collect samples.";
            return;
        }
        // With no signed-in user id, 0 is sent.
        await ApplyAsync(() => _api.CollectSampleAsync(Order!.Id, _session.UserId.GetValueOrDefault()), "Sample collected.");
        if (PrintLabelOnCollect && Order is not null) await PrintLabelAsync();
    }

    /// <summary>Prints one sample label for the order. A label that fails to print is reported on
    /// the status line and the screen is left as it is.</summary>
    [RelayCommand]
    private async Task PrintLabelAsync()
    {
        if (Order is null || _labels is null) return;
        try
        {
            await _labels.PrintAsync(Order, 1);
        }
        catch (Exception ex)
        {
            StatusMessage = "Label not printed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveResultsAsync()
    {
        if (Order is null) return;
        if (!CanSaveResults)
        {
            StatusMessage = "You don't have permission to enter results, or the report is already verified.";
            return;
        }
        List<LabResultInputDto> inputs;
        // ToInput can throw for a row, and its message is shown. In that case nothing is sent, not
        // even the valid rows.
        try { inputs = Items.Select(i => i.ToInput()).ToList(); }
        catch (Exception ex) { StatusMessage = ex.Message; return; }
        await ApplyAsync(() => _api.SaveResultsAsync(Order!.Id, _session.UserId.GetValueOrDefault(), inputs), "Results saved.");
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        if (Order is null) return;
        if (!CanVerify)
        {
            StatusMessage = "Only a user with the Approve right can verify a report, and every test needs a result first.";
            return;
        }
        await ApplyAsync(() => _api.VerifyOrderAsync(Order!.Id, _session.UserId.GetValueOrDefault()), "Report verified and released.");
    }

    [RelayCommand]
    private void AskReopen()
    {
        if (!CanReopen) return;
        // The reason is cleared on every opening, so an earlier reason is never resubmitted.
        ReopenReason = string.Empty;
        IsReopenOpen = true;
    }

    [RelayCommand] private void DismissReopen() => IsReopenOpen = false;

    [RelayCommand]
    private async Task ConfirmReopenAsync()
    {
        if (Order is null) return;
        IsReopenOpen = false;
        await ApplyAsync(() => _api.ReopenOrderAsync(Order!.Id, _session.UserId.GetValueOrDefault(), ReopenReason),
            "Report re-opened - the change is recorded in the audit trail.");
    }

    private string L(string key, string fallback)
    {
        var s = _loc?[key];
        // The localizer hands back the key itself when nothing is found, so that counts as
        // missing. For example, L("UI.LabRptLabReport", "Laboratory Report") gives "Laboratory
        // Report" when no translation exists.
        return s is null || s == key ? fallback : s;
    }

    /// <summary>Every wording the printouts need, keyed by the words in ReportWordKeys, so the
    /// server does no translating of its own. A word with no translation is sent blank, so the server
    /// prints its own English word.</summary>
    private Dictionary<string, string> ReportWords()
        => ReportWordKeys.ToDictionary(k => k, k => L("UI.LabRpt" + k, string.Empty));

    /// <summary>The language codes the server renders a report in.</summary>
    private string Language => _loc?.CurrentLanguage switch
    {
        AppLanguage.Urdu => "ur",
        AppLanguage.Arabic => "ar",
        _ => "en",
    };

    /// <summary>The letterhead a printed bill from this till carries, read from the same settings
    /// the bills use. Empty fields where nothing is set or the settings cannot be read.</summary>
    private async Task<BillShopDto> ShopAsync()
    {
        // Any failure reading the settings is ignored, so the report still renders, only without a
        // letterhead.
        try { if (_print is not null) return await _print.GetBillShopAsync(); } catch { }
        return new BillShopDto("", "", "", "", "", "", "", "", "", "", null);
    }

    [RelayCommand]
    private async Task PreviewReportAsync()
    {
        if (Order is null) return;
        try
        {
            var file = await _api.RenderReportAsync(Order.Id, await ShopAsync(), Language, ReportWords());
            await ShowReport(file, L("UI.LabRptLabReport", "Laboratory Report") + " " + Order.OrderNo);
        }
        catch (Exception ex) { StatusMessage = "Could not show the report: " + ex.Message; }
    }

    [RelayCommand] private Task SendWhatsAppAsync() => SendAsync("WhatsApp");
    [RelayCommand] private Task SendSmsAsync() => SendAsync("Sms");

    private async Task SendAsync(string channel)
    {
        if (Order is null) return;
        if (!CanSend)
        {
            StatusMessage = "Only a verified report can be sent.";
            return;
        }
        var to = Order.Phone;
        if (string.IsNullOrWhiteSpace(to))
        {
            StatusMessage = "This patient has no phone number - add it in Patients first.";
            return;
        }
        try
        {
            var answer = await _api.SendReportAsync(Order.Id, channel, to, await ShopAsync(), Language, ReportWords());
            // A null answer means the report was sent. Any other answer is the reason it was not.
            StatusMessage = answer == null ? "Report sent." : "Not sent: " + answer;
            // The order is reloaded only after a successful send.
            if (answer == null) await LoadOrderAsync(Order.Id);
        }
        catch (Exception ex) { StatusMessage = "Not sent: " + ex.Message; }
    }

    /// <summary>
    /// This handler and the two below it are not awaited. LoadAsync reports its own errors.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => LoadAsync();

    partial void OnToDateChanged(DateTime value) => LoadAsync();

    partial void OnStatusFilterChanged(string value) => LoadAsync();

    /// <summary>
    /// When the selection is cleared, the last order shown stays on screen. LoadOrderAsync catches
    /// its errors, so this async void handler never throws.
    /// </summary>
    async partial void OnSelectedOrderChanged(LabOrderListItemDto? value)
    {
        if (value is null) return;
        await LoadOrderAsync(value.Id);
    }

    /// <summary>
    /// Each key is looked up as "UI.LabRpt" + key but sent under the bare key. For example,
    /// "LabPatient" is looked up as "UI.LabRptLabPatient".
    /// </summary>
    public static readonly string[] ReportWordKeys =
    {
        "LabReport", "LabNotVerified", "LabPatient", "LabOrderNo", "LabMrn", "LabSampleId", "LabAgeGender",
        "LabCollected", "LabReferrer", "LabReported", "LabMale", "LabFemale", "LabYears", "LabTest", "LabResult",
        "LabFlag", "LabUnit", "LabRange", "LabRemarks", "LabFlagKey", "LabVerifiedBy", "LabSignature",
        "LabDisclaimer", "LabPage",
    };
}
