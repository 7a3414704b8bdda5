/*
 * Drives a billing screen that turns a party, a period and an editable bill design into rendered
 * bill pages, issued bills and exported files. Changes to the scope, the picked party, the dates
 * or the period preset drop the cached preview. Preview, Issue and the output commands call
 * Request, which snapshots the design through ToDefinition, then render the returned document
 * through the API client. Load copies a design into the bound collections and index properties and
 * ToDefinition reads them back, so the two must stay in step. Every command that awaits the API
 * client runs through RunExclusiveAsync, one at a time, so nested work calls the Core methods
 * directly. The constructor loads a starting template, then InitializeAsync fills customers,
 * picks, designs, the default design, shop details and the Bills list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Views.Printing;
using RetailPOS.Client.Wpf.Views.Products;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Bills for customers - a document that lists what was sold to a customer, a head account with
/// its sub-accounts, or a customer group over a period, and what they owe against it.
///
/// The bill is laid out by a bill design - which columns, on which rows, grouped how, in what
/// language, with what header and footer lines - and a shop can keep several, each with a
/// revision history that can bring an earlier one back. Designs can also be written to and read
/// from a file. The default design opens on start.
///
/// Bills can be previewed, issued, printed, saved as PDF, or exported to Excel and CSV; a bill
/// run issues one bill per ticked customer for the period, and the Bills list shows, reopens,
/// prints and cancels what was issued.
/// </summary>
public partial class BillingViewModel : ObservableObject
{
    /// <summary>The permission module the bill actions are checked against.</summary>
    private const PermissionModule Module = PermissionModule.CustomerBills;

    /// <summary>On-screen render quality. Printing re-renders at PrintDpi.</summary>
    private const int PreviewDpi = 110;
    private const int PrintDpi = 200;

    private readonly IBillingApiClient _api;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly BusinessModeContext _mode;
    /// <summary>
    /// Optional, and only used at start-up to fetch the shop details for bills; without it, bills
    /// get the empty fallback from Shop.
    /// </summary>
    private readonly IA4InvoicePrintService? _print;
    /// <summary>
    /// Column, field, category, template and placeholder vocabulary, fetched once and synchronously
    /// in the constructor; Load, RefreshColumnFit and the placeholder line all look keys up in it.
    /// </summary>
    private readonly BillingCatalogDto _catalog;

    /// <summary>The shop's details printed on bills, read once at start-up.</summary>
    private BillShopDto? _shop;

    /// <summary>One Issue/Preview/Print/save/export/cancel/new-design at a time. Two at once
    /// would interleave their server calls. Reads are gated too, for a smoother busy indicator.</summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Every active customer, shown to the customer picker through the filtered CustomersView.
    /// </summary>
    public ObservableCollection<BillCustomerDto> Customers { get; } = [];
    /// <summary>
    /// Only the active customers that report sub-accounts, for the head-account picker.
    /// </summary>
    public ObservableCollection<BillCustomerDto> HeadAccounts { get; } = [];
    public ObservableCollection<BillGroupDto> Groups { get; } = [];
    /// <summary>
    /// Rebuilt by RefreshAccounts on every scope, head or group change; Party reads each item's
    /// Include flag to build the exclusion list.
    /// </summary>
    public ObservableCollection<BillAccountItem> Accounts { get; } = [];

    private List<BillCustomerDto> _customers = [];  // the active customers, for the account lists

    [ObservableProperty] private int selectedTab;       // 0 is the bill preview
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool statusIsSuccess;
    /// <summary>
    /// Set and cleared only by RunExclusiveAsync, around each gated operation.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Only messages beginning with one of these prefixes count as success. The last clause groups
    /// as StartsWith("Bill ") &amp;&amp; (ends with issued or cancelled), because &amp;&amp; binds
    /// tighter than ||. So "Design deleted." and "Design opened - save it to keep it." show as
    /// success, while permission refusals and exception messages show as success only if their text
    /// happens to start with a listed prefix.
    /// </summary>
    partial void OnStatusMessageChanged(string? value) =>
        StatusIsSuccess = value is not null && (value.StartsWith("Saved ") || value.StartsWith("Design ")
            || value.StartsWith("Default design") || value.StartsWith("Version ") || value.StartsWith("Bill run finished")
            || value.StartsWith("Bill ") && (value.EndsWith(" issued.") || value.EndsWith(" cancelled.")));

    // ------------------------------------------------------------- the bill's audience

    /// <summary>Customer, head account or customer group - the three scopes share one picker shape.</summary>
    [ObservableProperty] private int scopeIndex;  // 0 customer, 1 head, 2 group
    /// <summary>
    /// Recomputes the scope flags the view binds to, rebuilds the account list for the new scope
    /// (empty for a single customer) and drops the preview, since it was built for the previous
    /// audience.
    /// </summary>
    partial void OnScopeIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsCustomerScope));
        OnPropertyChanged(nameof(IsHeadScope));
        OnPropertyChanged(nameof(IsGroupScope));
        OnPropertyChanged(nameof(ShowsAccounts));
        RefreshAccounts();
        ClearPreview();
    }

    public bool IsCustomerScope => ScopeIndex == 0;
    public bool IsHeadScope => ScopeIndex == 1;
    public bool IsGroupScope => ScopeIndex == 2;
    /// <summary>
    /// The account list is shown for head and group scopes, where unticking an account keeps it out
    /// of the bill.
    /// </summary>
    public bool ShowsAccounts => !IsCustomerScope;

    [ObservableProperty] [NotNull] private string? customerSearch = string.Empty;
    /// <summary>
    /// Re-runs the CustomersView filter on every keystroke; the filter matches the name with
    /// culture-aware case folding or the code ordinally, both ignoring case.
    /// </summary>
    partial void OnCustomerSearchChanged(string? value) => CustomersView.Refresh();

    public ICollectionView CustomersView { get; }

    [ObservableProperty] private BillCustomerDto? selectedCustomer;
    /// <summary>
    /// A different customer makes the cached bill stale, so Print or Save after this rebuilds it.
    /// </summary>
    partial void OnSelectedCustomerChanged(BillCustomerDto? value) => ClearPreview();

    [ObservableProperty] private BillCustomerDto? selectedHead;
    /// <summary>
    /// The head decides which sub-accounts are listed, so the account list is rebuilt before the
    /// preview is dropped.
    /// </summary>
    partial void OnSelectedHeadChanged(BillCustomerDto? value) { RefreshAccounts(); ClearPreview(); }

    [ObservableProperty] private BillGroupDto? selectedGroup;
    partial void OnSelectedGroupChanged(BillGroupDto? value) { RefreshAccounts(); ClearPreview(); }

    /// <summary>The accounts the bill covers: a head account and its sub-accounts below it, or a
    /// group's members. Unticking one leaves it out of the bill.</summary>
    private void RefreshAccounts()
    {
        // Cleared first, so customer scope, or a head or group scope with nothing picked, leaves
        // the list empty.
        Accounts.Clear();
        if (IsHeadScope && SelectedHead is { } head)
        {
            // Active customers indexed by parent id; customers without a parent are left out,
            // since they cannot be anyone's sub-account.
            var children = _customers.Where(c => c.ParentCustomerId.HasValue).ToLookup(c => c.ParentCustomerId!.Value);
            // The head account goes first, then its descendants breadth-first.
            Accounts.Add(new BillAccountItem(head.Id, head.Code, head.Name, true));
            var pending = new Queue<int>(new[] { head.Id });
            // seen keeps a customer from being listed twice and ends the walk if parent links
            // loop, e.g. A under B and B under A.
            var seen = new HashSet<int> { head.Id };
            while (pending.Count > 0)
            {
                // Each level's children are listed by name; a lookup returns an empty sequence for
                // an id without children, so leaves need no check.
                foreach (var child in children[pending.Dequeue()].OrderBy(c => c.Name))
                {
                    if (!seen.Add(child.Id)) continue;
                    Accounts.Add(new BillAccountItem(child.Id, child.Code, child.Name, false));
                    pending.Enqueue(child.Id);
                }
            }
            return;
        }
        // Group members come in the order of the active customer list, unsorted; inactive members
        // never appear because _customers holds only active customers.
        if (IsGroupScope && SelectedGroup is { } group)
            foreach (var c in _customers.Where(c => c.GroupId == group.Id))
                Accounts.Add(new BillAccountItem(c.Id, c.Code, c.Name, false));
    }

    /// <summary>
    /// Turns the scope and selection into the party sent to the server, or returns null with a
    /// user-facing reason in problem. The cast relies on ScopeIndex 0, 1 and 2 matching BillScope
    /// Customer, HeadAccount and Group.
    /// </summary>
    private BillPartyDto? Party(out string? problem)
    {
        problem = null;
        // IDs of unticked accounts; empty when everything is ticked, and always empty in customer
        // scope, where the list itself is empty.
        var excluded = Accounts.Where(a => !a.Include).Select(a => a.Id).ToList();
        switch ((BillScope)ScopeIndex)
        {
            // Each case matches only when its picker has a value; a scope with nothing picked
            // falls through to the message below.
            case BillScope.Customer when SelectedCustomer is { } customer:
                // A single customer has no accounts to exclude, so both the group id and the
                // exclusions are null.
                return new BillPartyDto(BillScope.Customer, customer.Id, null, null);
            case BillScope.HeadAccount when SelectedHead is { } head:
                return new BillPartyDto(BillScope.HeadAccount, head.Id, null, excluded);
            case BillScope.Group when SelectedGroup is { } group:
                return new BillPartyDto(BillScope.Group, null, group.Id, excluded);
        }
        problem = (BillScope)ScopeIndex switch
        {
            BillScope.HeadAccount => "Choose the head account to bill.",
            BillScope.Group => "Choose the customer group to bill.",
            _ => "Choose the customer to bill."
        };
        return null;
    }

    /// <summary>
    /// Validates the party and the period and assembles everything the server needs; on failure it
    /// sets the status and returns null, so callers simply stop.
    /// </summary>
    private BillRequestDto? Request()
    {
        var party = Party(out var problem);
        if (party is null)
        {
            StatusMessage = problem;
            return null;
        }
        // Only the dates are compared, so a one-day period with equal from and to dates is
        // accepted.
        if (ToDate.Date < FromDate.Date)
        {
            StatusMessage = "The period ends before it starts.";
            return null;
        }
        // The design is snapshotted through ToDefinition, so edits made after this call do not
        // reach the request; _designId is null for an unsaved design.
        return new BillRequestDto(party, FromDate.Date, ToDate.Date, ToDefinition(), Shop, BusinessType, BillDate.Date, _designId, BillNotes);
    }

    // ------------------------------------------------------------------ the period

    [ObservableProperty] private int periodIndex = 1;
    /// <summary>
    /// A preset picked from the list applies its dates; when the date handlers themselves switch to
    /// Custom, _settingPeriod suppresses this so the typed dates are kept.
    /// </summary>
    partial void OnPeriodIndexChanged(int value) { if (!_settingPeriod) SetPeriod(value); }

    [ObservableProperty] private DateTime fromDate;
    [ObservableProperty] private DateTime toDate;
    /// <summary>
    /// Typing a date switches the preset to Custom (6). The flag is raised around that write so
    /// OnPeriodIndexChanged does not call SetPeriod, and the preview is dropped because the period
    /// changed.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) { if (!_settingPeriod) { _settingPeriod = true; PeriodIndex = 6; _settingPeriod = false; ClearPreview(); } }
    /// <summary>
    /// Same as the start date: any manual change makes the period Custom and drops the preview.
    /// </summary>
    partial void OnToDateChanged(DateTime value) { if (!_settingPeriod) { _settingPeriod = true; PeriodIndex = 6; _settingPeriod = false; ClearPreview(); } }

    /// <summary>The date the bill is issued on.</summary>
    [ObservableProperty] private DateTime billDate = DateTime.Today;

    /// <summary>A note that goes out with the bill.</summary>
    [ObservableProperty] private string? billNotes;

    /// <summary>"Bill total ... Paid ... Amount due ..." - the preview's bottom line.</summary>
    [ObservableProperty] private string? previewSummary;

    /// <summary>The number this bill carried when it was saved - reset when the inputs change.</summary>
    [ObservableProperty] private string? currentBillNo;

    // ------------------------------------------------------------------- the preview

    public ObservableCollection<BitmapSource> Pages { get; } = [];
    /// <summary>
    /// Notes that come back with the built bill, replaced on each Show.
    /// </summary>
    public ObservableCollection<string> Warnings { get; } = [];

    [ObservableProperty] private double zoom = 0.75;   // the preview opens at 75%, whatever paper

    /// <summary>
    /// Builds the bill on the server without issuing it and shows it with no bill id. If Request
    /// refuses, its own message stays in place.
    /// </summary>
    [RelayCommand] private Task PreviewAsync() => RunExclusiveAsync(async () =>
    {
        var request = Request();
        if (request is null) return;
        var document = await _api.BuildAsync(request);
        Show(document, null);
        StatusMessage = null;
    });

    /// <summary>
    /// The first issue call does not accept overlaps; the overlap exception lists the clashing
    /// bills, and only a Yes sends the same request again with overlaps accepted. Any other
    /// exception reaches RunExclusiveAsync and becomes the status message.
    /// </summary>
    [RelayCommand] private Task IssueAsync() => RunExclusiveAsync(async () =>
    {
        if (!CanIssue) { StatusMessage = "You don't have permission to issue bills."; return; }
        var request = Request();
        if (request is null) return;
        BillIssueResultDto result;
        try
        {
            result = await _api.IssueAsync(request);
        }
        catch (BillOverlapException overlap)
        {
            // Bills already issued cover some of this period: ask before issuing over them.
            var list = string.Join("\n", overlap.Overlaps.Select(o => $"{o.BillNo}   {o.PeriodFrom:dd-MM-yyyy} - {o.PeriodTo:dd-MM-yyyy}   {o.BilledTo}"));
            // Each overlap line shows the bill number, the period as dd-MM-yyyy and who was
            // billed; answering No or closing the dialog issues nothing.
            if (AppDialog.Show(string.Format(_loc["UI.Bill.OverlapAsk"], list), _loc["UI.Bill.IssueTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            result = await _api.IssueAsync(request, overlaps: true);
        }
        // The issued document and its id replace the preview, so Print and Save PDF then act on
        // the numbered bill.
        Show(result.Document, result.Id);
        StatusMessage = $"Bill {result.BillNo} issued.";
        // Called directly rather than through RefreshBillsAsync, because this code already holds
        // the gate and a second WaitAsync on it would never return.
        await LoadBillsCoreAsync();  // it is the newest bill, and the Bills list shows it at once
    });

    /// <summary>The bill on screen, or the one you are about to preview/print - built on demand,
    /// so you can go straight to Print without pressing Preview first.</summary>
    private BillDocumentDto? _current;
    /// <summary>
    /// Server id of the bill on screen; null for an unissued preview.
    /// </summary>
    private int? _currentBillId;
    /// <summary>
    /// File name without extension: the bill number, or "Bill " plus the billed party for an
    /// unnumbered preview, passed through SafeFileName.
    /// </summary>
    private string FileStem(BillDocumentDto bill) =>
        A4PreviewWindow.SafeFileName(string.IsNullOrWhiteSpace(bill.BillNo) ? $"Bill {bill.BilledTo}" : bill.BillNo);

    /// <summary>
    /// Returns the cached bill if one is on screen; otherwise it builds, shows and returns it. Show
    /// is what assigns _current, which is why _current is returned after Show. Null means Request
    /// refused and has already set the status.
    /// </summary>
    private async Task<BillDocumentDto?> CurrentOrBuildAsync()
    {
        if (_current is not null) return _current;
        var request = Request();
        if (request is null) return null;
        var bill = await _api.BuildAsync(request);
        Show(bill, null);
        return _current;
    }

    [RelayCommand] private Task PrintAsync() => RunExclusiveAsync(async () =>
    {
        var bill = await CurrentOrBuildAsync();
        // A null bill means Request has already explained why, so nothing is printed.
        if (bill is not null) PrintBill(bill);
    });

    /// <summary>
    /// Renders a fresh set of pages at PrintDpi rather than reusing the preview bitmaps, and shows
    /// them in a modal window owned by the main window.
    /// </summary>
    private void PrintBill(BillDocumentDto bill)
    {
        if (!CanPrint) { StatusMessage = "You don't have permission to print bills."; return; }
        var pages = _api.RenderPages(bill, PrintDpi).Select(ToBitmap).ToList();
        // Issued bills are titled by number and party; unnumbered previews use the document's own
        // title.
        var title = string.IsNullOrWhiteSpace(bill.BillNo) ? bill.Title : $"{bill.BillNo} - {bill.BilledTo}";
        new A4PreviewWindow(pages, title, FileStem(bill))
        {
            Owner = System.Windows.Application.Current?.MainWindow
        }.ShowDialog();
    }

    [RelayCommand] private Task SavePdfAsync() => RunExclusiveAsync(async () =>
    {
        var bill = await CurrentOrBuildAsync();
        if (bill is not null) SavePdf(bill);
    });

    /// <summary>
    /// Shared by the preview and the Bills list; cancelling the dialog leaves the status unchanged.
    /// </summary>
    private void SavePdf(BillDocumentDto bill)
    {
        if (!CanExport) { StatusMessage = "You don't have permission to export bills."; return; }
        var dialog = new SaveFileDialog { Filter = "PDF Document (*.pdf)|*.pdf", FileName = FileStem(bill) + ".pdf" };
        if (dialog.ShowDialog() != true) return;
        // The PDF is rendered only after a file name has been chosen.
        File.WriteAllBytes(dialog.FileName, _api.RenderPdf(bill));
        StatusMessage = $"Saved {Path.GetFileName(dialog.FileName)}.";
    }

    /// <summary>The bill as an Excel workbook.</summary>
    [RelayCommand] private Task ExportExcelAsync() => RunExclusiveAsync(async () =>
    {
        // Permission is checked before the bill is built, so a refused export makes no server
        // call.
        if (!CanExport) { StatusMessage = "You don't have permission to export bills."; return; }
        var bill = await CurrentOrBuildAsync();
        if (bill is null) return;
        var dialog = new SaveFileDialog { Filter = "Excel workbook|*.xlsx", FileName = FileStem(bill) + ".xlsx" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllBytes(dialog.FileName, _api.RenderXlsx(bill));
        StatusMessage = $"Saved {Path.GetFileName(dialog.FileName)}.";
    });

    [RelayCommand] private Task ExportCsvAsync() => RunExclusiveAsync(async () =>
    {
        if (!CanExport) { StatusMessage = "You don't have permission to export bills."; return; }
        var bill = await CurrentOrBuildAsync();
        if (bill is null) return;
        var dialog = new SaveFileDialog { Filter = "CSV Files|*.csv", FileName = FileStem(bill) + ".csv" };
        if (dialog.ShowDialog() != true) return;
        // UTF-8 with a byte-order mark, which spreadsheet programs use to recognise UTF-8 in a CSV
        // file.
        await File.WriteAllTextAsync(dialog.FileName, BillingFiles.ToCsv(bill), new UTF8Encoding(true));
        StatusMessage = $"Saved {Path.GetFileName(dialog.FileName)}.";
    });

    /// <summary>
    /// Zoom moves in steps of 0.1 and stays between 0.3 and 2.0; from the opening 0.75, three
    /// presses of Zoom In give 1.05.
    /// </summary>
    [RelayCommand] private void ZoomIn() => Zoom = Math.Min(2.0, Zoom + 0.1);
    [RelayCommand] private void ZoomOut() => Zoom = Math.Max(0.3, Zoom - 0.1);

    /// <summary>
    /// Decodes a PNG into a frozen bitmap. OnLoad makes EndInit read the whole stream, so the
    /// MemoryStream can be disposed when the method ends, and Freeze makes the image immutable so
    /// it can be bound without change tracking.
    /// </summary>
    private static BitmapSource ToBitmap(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Makes the given document the current bill: it is cached for Print and Save, its id is
    /// remembered (null for a preview), pages are rendered at PreviewDpi, and the warnings and
    /// summary are replaced.
    /// </summary>
    private void Show(BillDocumentDto bill, int? billId)
    {
        _current = bill;
        _currentBillId = billId;
        CurrentBillNo = string.IsNullOrWhiteSpace(bill.BillNo) ? null : bill.BillNo;
        Pages.Clear();
        foreach (var png in _api.RenderPages(bill, PreviewDpi)) Pages.Add(ToBitmap(png));
        Warnings.Clear();
        foreach (var warning in bill.Warnings) Warnings.Add(warning);
        var summary = bill.Summary;
        // Pages.Count is read after rendering, so the summary's page count matches the preview.
        // Amounts use N2 in the current culture, e.g. 1234.5 shows as 1,234.50 under en-US.
        PreviewSummary = string.Format(_loc["UI.Bill.PreviewSummary"], summary.Documents, summary.Charges.ToString("N2"),
            summary.ClosingBalance.ToString("N2"), summary.AmountDue.ToString("N2"), Pages.Count);
    }

    /// <summary>
    /// Forgets the cached bill, so the next output command rebuilds it from the current inputs.
    /// </summary>
    private void ClearPreview()
    {
        _current = null;
        _currentBillId = null;
        CurrentBillNo = null;
        Pages.Clear();
        Warnings.Clear();
        PreviewSummary = null;
    }

    // ----------------------------------------------------------------------- the design

    public ObservableCollection<BillTemplateItem> Templates { get; } = [];
    /// <summary>
    /// Saved designs from the server, reloaded after every save, delete and default change.
    /// </summary>
    public ObservableCollection<BillingDesignSummaryDto> Designs { get; } = [];
    /// <summary>
    /// Versions of the design being edited; empty while it is unsaved.
    /// </summary>
    public ObservableCollection<BillingDesignVersionDto> History { get; } = [];

    [ObservableProperty] [NotNull] private string? designName = string.Empty;

    /// <summary>The design being edited. Replaced wholesale on load and on open, since every control on
    /// the Layout tab reads and writes it.</summary>
    public BillingDefinition Definition { get; private set; } = new();

    /// <summary>
    /// Bound to the radio groups: Load sets each one from its enum value and ToDefinition casts it
    /// back, so each index is the enum's numeric value.
    /// </summary>
    [ObservableProperty] private int layoutIndex;
    [ObservableProperty] private int rowsIndex;
    [ObservableProperty] private int groupIndex;
    [ObservableProperty] private int sortIndex;
    [ObservableProperty] private int languageIndex;
    [ObservableProperty] private int paperIndex;
    [ObservableProperty] private int orientationIndex;
    [ObservableProperty] private int amountDueIndex;
    [ObservableProperty] private BillingDesignSummaryDto? selectedDesign;
    [ObservableProperty] private BillTemplateItem? selectedTemplate;
    private int? _designId;  // null until the design is saved

    /// <summary>
    /// Layout and row level decide which columns fit, so the available list and the chosen columns'
    /// fit flags are recomputed.
    /// </summary>
    partial void OnLayoutIndexChanged(int value) => RefreshColumnFit();
    partial void OnRowsIndexChanged(int value) => RefreshColumnFit();

    /// <summary>One signature per line, up to four.</summary>
    [ObservableProperty] [NotNull] private string? signaturesText = string.Empty;

    /// <summary>
    /// Catalog columns that fit and are not yet chosen, rebuilt by RefreshColumnFit.
    /// </summary>
    public ObservableCollection<BillColumnItem> AvailableColumns { get; } = [];
    /// <summary>
    /// The bill's columns in print order; a column that no longer fits stays here with Fits false
    /// instead of being removed.
    /// </summary>
    public ObservableCollection<BillColumnItem> ChosenColumns { get; } = [];
    /// <summary>
    /// Every catalog field, with the switched-on ones first in design order.
    /// </summary>
    public ObservableCollection<BillFieldItem> PartyFields { get; } = [];
    public ObservableCollection<BillFieldItem> BillFields { get; } = [];
    /// <summary>
    /// Label and value lines; ToDefinition drops lines that are blank on both sides.
    /// </summary>
    public ObservableCollection<BillFactLine> HeaderFacts { get; } = [];
    public ObservableCollection<BillFactLine> FooterFacts { get; } = [];

    [ObservableProperty] private BillColumnItem? selectedAvailable;
    [ObservableProperty] private BillColumnItem? selectedChosen;

    /// <summary>
    /// AvailableColumns grouped by localized category for the column picker.
    /// </summary>
    public ICollectionView AvailableView { get; }

    /// <summary>The placeholders the designer can use, in one line - shown under the header and
    /// footer boxes so nobody has to look the vocabulary up.</summary>
    public string Placeholders { get; }

    // ------------------------------------------------ the product, category and warehouse picks

    public ObservableCollection<BillPickItem> Products { get; } = [];
    /// <summary>
    /// Filled by InitializeAsync; until then ApplyFilterPicks has nothing to tick.
    /// </summary>
    public ObservableCollection<BillPickItem> Categories { get; } = [];
    public ObservableCollection<BillPickItem> Warehouses { get; } = [];
    /// <summary>
    /// Built from the PaymentMode enum in the constructor, never from the server.
    /// </summary>
    public ObservableCollection<BillPickItem> PaymentModes { get; } = [];

    /// <summary>0 all products, 1 only the picked ones, 2 all except the picked ones.</summary>
    [ObservableProperty] private int productFilterIndex;

    [ObservableProperty] [NotNull] private string? productSearch = string.Empty;
    partial void OnProductSearchChanged(string? value) => ProductsView.Refresh();

    /// <summary>
    /// Products filtered by name, culture-aware and ignoring case.
    /// </summary>
    public ICollectionView ProductsView { get; }

    /// <summary>
    /// Layout 1 is the ledger layout, whose columns are chosen by their InLedger flag instead of by
    /// row level.
    /// </summary>
    private bool Ledger => LayoutIndex == 1;

    /// <summary>
    /// A column fits when it suits the layout (the ledger flag, or the selected row level) and
    /// applies to the current business type.
    /// </summary>
    private bool Fits(BillColumnDefDto c) =>
        (Ledger ? c.InLedger : c.Levels.Contains((BillRowLevel)RowsIndex)) && c.AppliesTo(BusinessType);

    /// <summary>
    /// Wraps a catalog column with its localized text and category caption; a category key missing
    /// from the catalog is shown as the raw key.
    /// </summary>
    private BillColumnItem Item(BillColumnDefDto def) =>
        new(def, Text(def.Text), _catalog.Categories.TryGetValue(def.Category, out var category) ? Text(category) : def.Category);

    /// <summary>
    /// Rebuilds the available list in catalog order, leaving out chosen keys compared
    /// case-insensitively, and re-flags each chosen column without moving it. After a switch to the
    /// ledger layout, for example, a chosen column without InLedger stays chosen with Fits false.
    /// </summary>
    private void RefreshColumnFit()
    {
        var chosen = ChosenColumns.Select(c => c.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        AvailableColumns.Clear();
        foreach (var def in _catalog.Columns.Where(c => Fits(c) && !chosen.Contains(c.Key)))
            AvailableColumns.Add(Item(def));
        foreach (var column in ChosenColumns) column.Fits = Fits(column.Def);
    }

    /// <summary>
    /// Copies a design into every bound property and list. The definition is cloned, so edits here
    /// never touch the template or DTO it came from; a null id marks it unsaved and a null name
    /// keeps the design's own name. Always returns true, and clears the preview because it was
    /// built from the previous design.
    /// </summary>
    public bool Load(BillingDefinition definition, int? id, string? name)
    {
        Definition = BillingFiles.Clone(definition);
        _designId = id;
        DesignName = name ?? Definition.Name;
        // Setting LayoutIndex and RowsIndex fires RefreshColumnFit against the old chosen columns,
        // which is why it runs again below once ChosenColumns is rebuilt.
        LayoutIndex = (int)Definition.Layout;
        RowsIndex = (int)Definition.Rows;
        GroupIndex = (int)Definition.GroupBy;
        SortIndex = (int)Definition.SortBy;
        LanguageIndex = (int)Definition.Page.Language;
        PaperIndex = (int)Definition.Page.Size;
        OrientationIndex = (int)Definition.Page.Orientation;
        AmountDueIndex = (int)Definition.AmountDue;
        SignaturesText = string.Join(Environment.NewLine, Definition.Signatures);
        ChosenColumns.Clear();
        // Stored columns are matched to the catalog case-insensitively; keys missing from the
        // catalog and repeated keys are dropped, and the stored Caption, CaptionAr and Width carry
        // over.
        foreach (var column in Definition.Columns)
        {
            var def = _catalog.Columns.FirstOrDefault(x => string.Equals(x.Key, column.Key, StringComparison.OrdinalIgnoreCase));
            if (def is null || ChosenColumns.Any(x => x.Key == def.Key)) continue;
            var item = Item(def);
            item.Caption = column.Caption;
            item.CaptionAr = column.CaptionAr;
            item.Width = column.Width;
            ChosenColumns.Add(item);
        }
        RefreshColumnFit();
        Fields(PartyFields, _catalog.PartyFields, Definition.PartyFields);
        Fields(BillFields, _catalog.BillFields, Definition.BillFields);
        HeaderFacts.Clear();
        foreach (var line in Definition.HeaderFacts) HeaderFacts.Add(line);
        FooterFacts.Clear();
        foreach (var line in Definition.FooterFacts) FooterFacts.Add(line);
        // On the constructor's first Load the pick lists are still empty, so nothing is ticked;
        // InitializeAsync applies the picks again after filling them.
        ApplyFilterPicks(Definition);
        OnPropertyChanged(nameof(Definition));
        ClearPreview();
        return true;

        // The switched-on fields first, in the design's order, then the rest switched off.
        void Fields(ObservableCollection<BillFieldItem> target, IEnumerable<BillFieldDefDto> all, List<string> on)
        {
            target.Clear();
            foreach (var key in on)
            {
                var field = all.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));
                // Unknown and repeated keys are skipped. With catalog [a, b] and a design holding
                // [b, b, x], the result is b switched on, then a switched off.
                if (field is not null && target.All(t => t.Key != field.Key))
                    target.Add(new BillFieldItem(field.Key, Text(field.Text), true));
            }
            foreach (var field in all.Where(l => target.All(t => t.Key != l.Key)))
                target.Add(new BillFieldItem(field.Key, Text(field.Text), false));
        }
    }

    /// <summary>
    /// Ticks the picks a design stores. An include list wins: if both ProductIds and
    /// ExcludedProductIds hold ids, mode 1 is chosen and the exclusions are not shown. Payment
    /// modes match the enum name case-insensitively.
    /// </summary>
    private void ApplyFilterPicks(BillingDefinition d)
    {
        var products = d.ProductIds.Count > 0 ? d.ProductIds : d.ExcludedProductIds;
        ProductFilterIndex = d.ProductIds.Count > 0 ? 1 : d.ExcludedProductIds.Count > 0 ? 2 : 0;
        foreach (var p in Products) p.Picked = products.Contains(p.Id);
        foreach (var c in Categories) c.Picked = d.CategoryIds.Contains(c.Id);
        foreach (var w in Warehouses) w.Picked = d.WarehouseIds.Contains(w.Id);
        foreach (var m in PaymentModes) m.Picked = d.PaymentModes.Contains(m.Key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the bound state back into a new definition. It starts from a clone of Definition, so
    /// settings this screen does not edit pass through unchanged.
    /// </summary>
    public BillingDefinition ToDefinition()
    {
        var d = BillingFiles.Clone(Definition);
        // A blank name keeps the loaded design's name; otherwise the trimmed name is used.
        d.Name = string.IsNullOrWhiteSpace(DesignName) ? d.Name : DesignName.Trim();
        d.Layout = (BillLayout)LayoutIndex;
        d.Rows = (BillRowLevel)RowsIndex;
        d.GroupBy = (BillGroupBy)GroupIndex;
        d.SortBy = (BillSortBy)SortIndex;
        d.Page.Language = (BillLanguage)LanguageIndex;
        d.Page.Size = (BillPaperSize)PaperIndex;
        d.Page.Orientation = (BillOrientation)OrientationIndex;
        d.AmountDue = (BillAmountDue)AmountDueIndex;
        // Split on '\n' and then trimmed, so Windows line endings lose their '\r'; blank lines are
        // dropped and only the first four are kept, e.g. "A\r\n\r\nB" gives [A, B].
        d.Signatures = SignaturesText.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Take(4).ToList();
        d.Columns = ChosenColumns.Select(c => c.ToColumn()).ToList();
        d.PartyFields = PartyFields.Where(f => f.IsOn).Select(f => f.Key).ToList();
        d.BillFields = BillFields.Where(f => f.IsOn).Select(f => f.Key).ToList();
        d.HeaderFacts = HeaderFacts.Where(f => !string.IsNullOrWhiteSpace(f.Label) || !string.IsNullOrWhiteSpace(f.Value)).ToList();
        d.FooterFacts = FooterFacts.Where(f => !string.IsNullOrWhiteSpace(f.Label) || !string.IsNullOrWhiteSpace(f.Value)).ToList();
        // Ticked products go to exactly one of the two lists, chosen by filter mode; in mode 0
        // both lists are empty even if products are still ticked.
        var picked = Products.Where(p => p.Picked).Select(p => p.Id).ToList();
        d.ProductIds = ProductFilterIndex == 1 ? picked : [];
        d.ExcludedProductIds = ProductFilterIndex == 2 ? picked : [];
        d.CategoryIds = Categories.Where(c => c.Picked).Select(c => c.Id).ToList();
        d.WarehouseIds = Warehouses.Where(w => w.Picked).Select(w => w.Id).ToList();
        d.PaymentModes = PaymentModes.Where(m => m.Picked).Select(m => m.Key).ToList();
        return d;
    }

    [RelayCommand]
    private void AddColumn(BillColumnItem? item)
    {
        // The command parameter wins; without one, the selected available column is moved. It goes
        // to the end of the print order and becomes the selection.
        item ??= SelectedAvailable;
        if (item is null) return;
        AvailableColumns.Remove(item);
        ChosenColumns.Add(item);
        item.Fits = Fits(item.Def);
        SelectedChosen = item;
    }

    [RelayCommand]
    private void RemoveColumn(BillColumnItem? item)
    {
        // Removing and then refreshing returns the column to the available list only if it still
        // fits.
        item ??= SelectedChosen;
        if (item is null) return;
        ChosenColumns.Remove(item);
        RefreshColumnFit();
    }

    [RelayCommand] private void MoveColumnUp(BillColumnItem? item) => Move(ChosenColumns, item ?? SelectedChosen, -1);
    [RelayCommand] private void MoveColumnDown(BillColumnItem? item) => Move(ChosenColumns, item ?? SelectedChosen, 1);
    [RelayCommand] private void MovePartyFieldUp(BillFieldItem? item) => Move(PartyFields, item, -1);
    [RelayCommand] private void MovePartyFieldDown(BillFieldItem? item) => Move(PartyFields, item, 1);
    [RelayCommand] private void MoveBillFieldUp(BillFieldItem? item) => Move(BillFields, item, -1);
    [RelayCommand] private void MoveBillFieldDown(BillFieldItem? item) => Move(BillFields, item, 1);

    /// <summary>
    /// Shifts an item by one place; an item not in the list (IndexOf gives -1) or a move past
    /// either end does nothing.
    /// </summary>
    private static void Move<T>(ObservableCollection<T> list, T? item, int by)
    {
        if (item is null) return;
        var from = list.IndexOf(item);
        var to = from + by;
        if (from < 0 || to < 0 || to >= list.Count) return;
        list.Move(from, to);
    }

    /// <summary>
    /// A new header line starts with a localized label and the customer-code placeholder, ready to
    /// edit.
    /// </summary>
    [RelayCommand]
    private void AddHeaderFact() =>
        HeaderFacts.Add(new BillFactLine { Label = _loc["UI.Bill.NewFactLabel"], Value = "{CustomerCode}" });

    [RelayCommand]
    private void RemoveHeaderFact(BillFactLine? line)
    {
        if (line is not null) HeaderFacts.Remove(line);
    }

    [RelayCommand]
    private void AddFooterFact() =>
        FooterFacts.Add(new BillFactLine { Label = _loc["UI.Bill.NewFactLabel"], Value = "{DueDate}" });

    [RelayCommand]
    private void RemoveFooterFact(BillFactLine? line)
    {
        if (line is not null) FooterFacts.Remove(line);
    }

    /// <summary>
    /// Loads a template as an unsaved design named after the template, so saving it creates a new
    /// design instead of overwriting one.
    /// </summary>
    [RelayCommand]
    private void UseTemplate(BillTemplateItem? template)
    {
        template ??= SelectedTemplate;
        if (template is null) return;
        Load(template.Dto.Definition, null, template.Name);
        StatusMessage = null;
    }

    /// <summary>
    /// Reloads the design list and keeps the selection by id; if the selected design is gone,
    /// SelectedDesign becomes null.
    /// </summary>
    private async Task RefreshDesignsCoreAsync()
    {
        var keep = SelectedDesign?.Id;
        Designs.Clear();
        foreach (var d in await _api.ListDesignsAsync()) Designs.Add(d);
        if (keep is int kept)
            SelectedDesign = Designs.FirstOrDefault(d => d.Id == kept);
    }

    /// <summary>
    /// Opens the design passed by the view, or else the selected one. A design that no longer
    /// exists throws, and RunExclusiveAsync shows the message.
    /// </summary>
    [RelayCommand] private Task OpenDesignAsync(BillingDesignSummaryDto? summary) => RunExclusiveAsync(async () =>
    {
        var target = summary ?? SelectedDesign;
        if (target is null) return;
        var design = await _api.GetDesignAsync(target.Id)
            ?? throw new InvalidOperationException("That bill design no longer exists - it may have been deleted.");
        Load(design.Definition, design.Id, design.Name);
        // History is loaded after Load has set _designId to this design.
        await LoadHistoryCoreAsync();
        StatusMessage = null;
    });

    /// <summary>
    /// Saving as new, or with a blank name, prompts for a name prefilled with the current one; an
    /// empty answer or a cancel stops here. A null id makes the server create a design; otherwise
    /// the current one is updated. The returned id becomes the edited design, and the list,
    /// selection and history are reloaded.
    /// </summary>
    private async Task SaveCoreAsync(bool asNew)
    {
        if (!CanSaveDesigns) { StatusMessage = "You don't have permission to save bill designs."; return; }
        var name = DesignName;
        if (asNew || string.IsNullOrWhiteSpace(name))
        {
            name = TextPromptWindow.Ask(System.Windows.Application.Current?.MainWindow,
                _loc["UI.Bill.SaveDesignTitle"], _loc["UI.Bill.DesignNamePrompt"], name) ?? "";
            if (name.Length == 0) return;  // cancelled
        }
        var id = await _api.SaveDesignAsync(asNew ? null : _designId, name, ToDefinition());
        _designId = id;
        DesignName = name;
        await RefreshDesignsCoreAsync();
        SelectedDesign = Designs.FirstOrDefault(d => d.Id == id);
        await LoadHistoryCoreAsync();
        StatusMessage = "Design saved.";
    }

    [RelayCommand] private Task SaveDesignAsync() => RunExclusiveAsync(() => SaveCoreAsync(false));
    [RelayCommand] private Task SaveDesignAsNewAsync() => RunExclusiveAsync(() => SaveCoreAsync(true));

    /// <summary>
    /// Asks before deleting the selected design. If it is the one being edited, the editor keeps
    /// its contents but becomes unsaved, so the next save creates a new design.
    /// </summary>
    [RelayCommand] private Task DeleteDesignAsync() => RunExclusiveAsync(async () =>
    {
        if (!CanDelete) { StatusMessage = "You don't have permission to delete bill designs."; return; }
        var design = SelectedDesign;
        if (design is null) return;
        if (AppDialog.Show(string.Format(_loc["UI.Bill.DeleteDesignAsk"], design.Name), _loc["UI.Bill.DeleteDesignTitle"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _api.DeleteDesignAsync(design.Id);
        if (_designId == design.Id) _designId = null;
        await RefreshDesignsCoreAsync();
        // History is cleared even when the deleted design was not the one being edited.
        History.Clear();
        StatusMessage = "Design deleted.";
    });

    [RelayCommand] private Task SetDefaultDesignAsync() => RunExclusiveAsync(async () =>
    {
        if (!CanSaveDesigns) { StatusMessage = "You don't have permission to save bill designs."; return; }
        var design = SelectedDesign;
        if (design is null) return;
        await _api.SetDefaultDesignAsync(design.Id);
        await RefreshDesignsCoreAsync();
        StatusMessage = "Default design changed.";
    });

    /// <summary>
    /// Empty for an unsaved design; otherwise the server's versions, in the order it returns them.
    /// </summary>
    private async Task LoadHistoryCoreAsync()
    {
        History.Clear();
        if (_designId is int id)
            foreach (var v in await _api.GetHistoryAsync(id)) History.Add(v);
    }

    /// <summary>Bring an earlier version of the design back.</summary>
    [RelayCommand] private Task RestoreVersionAsync(BillingDesignVersionDto? version) => RunExclusiveAsync(async () =>
    {
        // Needs a saved design. The server restores the version, then the design is read back and
        // loaded, which also clears the preview; if it cannot be read back, the editor keeps its
        // current contents.
        if (!CanSaveDesigns) { StatusMessage = "You don't have permission to save bill designs."; return; }
        if (version is null || _designId is not int id) return;
        await _api.RestoreVersionAsync(id, version.Version);
        var restored = await _api.GetDesignAsync(id);
        if (restored is not null) Load(restored.Definition, restored.Id, restored.Name);
        await LoadHistoryCoreAsync();
        StatusMessage = $"Version {version.Version} restored.";
    });

    // ------------------------------------------------------- design files (.bqbill)

    [RelayCommand] private void ExportDesignFile()
    {
        // Writes the current editor state, saved or not, as UTF-8 without a byte-order mark, named
        // after the sanitized design name.
        if (!CanExport) { StatusMessage = "You don't have permission to export bills."; return; }
        var dialog = new SaveFileDialog
        {
            Filter = "Bill design|*.bqbill", FileName = A4PreviewWindow.SafeFileName(DesignName) + ".bqbill"
        };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, BillingFiles.ToFile(ToDefinition()), new UTF8Encoding(false));
        StatusMessage = $"Saved {Path.GetFileName(dialog.FileName)}.";
    }

    /// <summary>
    /// Synchronous and not gated, because it makes no server call.
    /// </summary>
    [RelayCommand] private void ImportDesignFile()
    {
        // not gated on CanSave: loading a design is browsing - only SaveDesignAsync persists
        var dialog = new OpenFileDialog { Filter = "Bill design|*.bqbill" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A file that cannot be read or parsed leaves the editor unchanged and puts the error
            // in the status.
            var definition = BillingFiles.FromFile(File.ReadAllText(dialog.FileName));
            Load(definition, null, definition.Name);  // a file is not a saved design - save it to keep it
            StatusMessage = "Design opened - save it to keep it.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // ---------------------------------------------------------- the customer bills tab

    /// <summary>Each customer with something to bill between those dates gets their own bill.</summary>
    public ObservableCollection<BillRunItem> RunItems { get; } = [];

    /// <summary>
    /// Issued bills matching the list filter; reloaded after single issues, bill runs and
    /// cancellations.
    /// </summary>
    public ObservableCollection<BillListItem> Bills { get; } = [];

    /// <summary>Who is billed together - a head account takes its sub-accounts' sales too.</summary>
    [ObservableProperty] private bool runByHeadAccount = true;

    /// <summary>Limits the run to one customer group; none bills everybody.</summary>
    [ObservableProperty] private BillGroupDto? runGroup;

    /// <summary>Pass over a customer whose period already has a bill.</summary>
    [ObservableProperty] private bool runSkipBilled = true;

    /// <summary>Set while a preset writes the dates, so the date handlers don't switch to Custom.</summary>
    private bool _settingPeriod;
    /// <summary>
    /// Applies a preset: 0 this month to date, 1 last month, 2 this quarter to date, 3 last
    /// quarter, 4 this year to date, 5 last year; any other value keeps the dates (Custom). For a
    /// day in August the quarter starts at month ((8-1)/3)*3+1 = 7, so preset 2 runs from 1 July to
    /// today and preset 3 from 1 April to 30 June. In January, preset 1 moves back into December of
    /// the previous year.
    /// </summary>
    private void SetPeriod(int preset)
    {
        var today = DateTime.Today;
        var startOfMonth = new DateTime(today.Year, today.Month, 1);
        var startOfQuarter = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
        (DateTime from, DateTime to)? period = preset switch
        {
            0 => (startOfMonth, today),
            1 => (startOfMonth.AddMonths(-1), startOfMonth.AddDays(-1)),
            2 => (startOfQuarter, today),
            3 => (startOfQuarter.AddMonths(-3), startOfQuarter.AddDays(-1)),
            4 => (new DateTime(today.Year, 1, 1), today),
            5 => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
            _ => null  // Custom - pick the dates yourself
        };
        // The flag stays raised while PeriodIndex and both dates are written, so neither the index
        // handler nor the date handlers react to these writes.
        _settingPeriod = true;
        PeriodIndex = preset;
        if (period is { } p)
        {
            FromDate = p.from;
            ToDate = p.to;
        }
        _settingPeriod = false;
        ClearPreview();
    }

    /// <summary>
    /// Lists who has something to bill in the period, grouped by head account when RunByHeadAccount
    /// is set and limited to RunGroup if one is chosen. The old rows are cleared before the call,
    /// so a failure leaves the list empty.
    /// </summary>
    [RelayCommand] private Task LoadRunAsync() => RunExclusiveAsync(async () =>
    {
        RunItems.Clear();
        var candidates = await _api.GetRunCandidatesAsync(FromDate.Date, ToDate.Date, RunByHeadAccount, RunGroup?.Id);
        foreach (var c in candidates) RunItems.Add(new BillRunItem(c));
        StatusMessage = RunItems.Count == 0 ? "Nobody has anything to bill in this period." : null;
    });

    /// <summary>
    /// A bool parameter sets every row; without one it toggles: if every row is ticked all are
    /// unticked, otherwise all are ticked.
    /// </summary>
    [RelayCommand]
    private void RunSelectAll(object? on)
    {
        var value = on is bool b ? b : !RunItems.All(r => r.Include);
        foreach (var row in RunItems) row.Include = value;
    }

    [RelayCommand] private Task IssueRunAsync() => RunExclusiveAsync(async () =>
    {
        if (!CanIssue) { StatusMessage = "You don't have permission to issue bills."; return; }
        var picked = RunItems.Where(r => r.Include).ToList();
        if (picked.Count == 0) { StatusMessage = "Tick the customers to bill."; return; }
        // The folder prompt appears only with export permission; cancelling it still lets the run
        // go ahead, just without PDF files.
        var pdfFolder = CanExport
            ? new Microsoft.Win32.OpenFolderDialog { Title = _loc["UI.Bill.RunFolder"] } : null;
        string? folder = null;
        if (pdfFolder is not null && pdfFolder.ShowDialog() == true) folder = pdfFolder.FolderName;
        // Nothing is issued unless the count and the period are confirmed.
        if (AppDialog.Show(string.Format(_loc["UI.Bill.RunAsk"], picked.Count, FromDate, ToDate),
                _loc["UI.Bill.IssueTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // One design snapshot for the whole run, so every bill in it uses the same layout.
        var definition = ToDefinition();
        int issued = 0;
        int skipped = 0;
        int failed = 0;
        foreach (var item in picked)
        {
            var c = item.Dto;
            // A candidate with sub-accounts is billed as a head account, with all its sub-accounts
            // since no exclusions are passed; otherwise it is billed as a single customer.
            var party = RunByHeadAccount && c.SubAccounts > 0
                ? new BillPartyDto(BillScope.HeadAccount, c.CustomerId, null, null)
                : new BillPartyDto(BillScope.Customer, c.CustomerId, null, null);
            var request = new BillRequestDto(party, FromDate.Date, ToDate.Date, definition, Shop, BusinessType, BillDate.Date, _designId, BillNotes);
            try
            {
                // "Bill them all" must be safe to press twice - a customer whose period already
                // has a bill is passed over, not billed a second time.
                if (RunSkipBilled && (await _api.FindOverlapsAsync(request)).FirstOrDefault() is { } prior)
                {
                    item.Result = string.Format(_loc["UI.Bill.RunSkipped"], prior.BillNo);
                    skipped++;
                    continue;
                }
                // Overlaps are accepted without asking, since with RunSkipBilled off the user has
                // chosen to bill over existing bills.
                var result = await _api.IssueAsync(request, overlaps: true);
                if (folder is not null)
                    await File.WriteAllBytesAsync(Path.Combine(folder, A4PreviewWindow.SafeFileName(result.BillNo + " " + c.Name) + ".pdf"),
                        _api.RenderPdf(result.Document));
                item.Result = result.BillNo;
                issued++;
            }
            catch (Exception ex)
            {
                // The error text lands on the customer's own row and the run carries on with the
                // next one.
                item.Result = ex.Message;
                failed++;
            }
        }
        // Issued, skipped and failed, in that order; each ticked customer adds to exactly one of
        // the three.
        StatusMessage = string.Format(_loc["UI.Bill.RunDone"], issued, skipped, failed);
        await LoadBillsCoreAsync();  // so "Bills made so far" - the other tab - is already current
    });

    // --------------------------------------------------------- the list of made bills

    [ObservableProperty] private DateTime? billsFrom = DateTime.Today.AddMonths(-6);
    /// <summary>
    /// A null end date leaves the list open-ended; the start defaults to six months back.
    /// </summary>
    [ObservableProperty] private DateTime? billsTo;
    [ObservableProperty] [NotNull] private string? billsSearch = string.Empty;
    /// <summary>
    /// Option value -1 is the All entry prepended in the constructor; any other value is a
    /// BillPaymentState.
    /// </summary>
    [ObservableProperty] private BillingOption? billsState;
    [ObservableProperty] private BillListItem? selectedBill;
    [ObservableProperty] private string? billsTotals;

    [RelayCommand] private Task RefreshBillsAsync() => RunExclusiveAsync(LoadBillsCoreAsync);

    /// <summary>
    /// Loads bills for the filter, rebuilds the list and keeps the selection by id. The totals line
    /// counts only bills that are not cancelled: how many there are, their summed amount due and
    /// outstanding, and how many are overdue.
    /// </summary>
    private async Task LoadBillsCoreAsync()
    {
        // The All entry (-1), or no option at all, becomes a null state filter.
        var state = BillsState is { Value: >= 0 } option ? (BillPaymentState)option.Value : (BillPaymentState?)null;
        var bills = await _api.ListBillsAsync(new BillListFilterDto(BillsFrom, BillsTo,
            string.IsNullOrWhiteSpace(BillsSearch) ? null : BillsSearch, state));
        var keep = SelectedBill?.Dto.Id;
        Bills.Clear();
        // State and scope captions come from localization keys built from their enum names.
        foreach (var b in bills) Bills.Add(new BillListItem(b, _loc["BillState." + b.State], _loc["BillScope." + b.Scope]));
        if (keep is int id) SelectedBill = Bills.FirstOrDefault(b => b.Dto.Id == id);
        var live = bills.Where(b => b.State != BillPaymentState.Cancelled).ToList();
        BillsTotals = string.Format(_loc["UI.Bill.ListTotals"], live.Count, live.Sum(b => b.AmountDue).ToString("N2"),
            live.Sum(b => b.Outstanding).ToString("N2"), live.Count(b => b.State == BillPaymentState.Overdue));
    }

    /// <summary>The selected bill, fully loaded - the list carries no lines.</summary>
    private async Task<BillDocumentDto?> SelectedBillDocumentAsync()
    {
        // Fetches the full document for the selected row; with nothing selected it sets a message
        // and returns null, and a bill that no longer exists throws.
        if (SelectedBill is not { } item)
        {
            StatusMessage = "Choose a bill first.";
            return null;
        }
        var bill = await _api.GetBillAsync(item.Dto.Id) ?? throw new InvalidOperationException("That bill no longer exists.");
        // A bill stored without a logo borrows the shop's current one.
        if (bill.Shop.Logo is null && _shop?.Logo is { } logo && bill.Page is not null)
            bill.Shop = bill.Shop with { Logo = logo };
        return bill;
    }

    [RelayCommand] private Task OpenBillAsync() => RunExclusiveAsync(async () =>
    {
        var bill = await SelectedBillDocumentAsync();
        if (bill is null) return;
        // Shown with its id, so the preview counts as an issued bill, and the view switches to the
        // preview tab.
        Show(bill, SelectedBill!.Dto.Id);
        StatusMessage = null;
        SelectedTab = 0;
    });

    [RelayCommand] private Task PrintSelectedBillAsync() => RunExclusiveAsync(async () =>
    {
        var bill = await SelectedBillDocumentAsync();
        if (bill is not null) PrintBill(bill);
    });

    [RelayCommand] private Task SelectedBillPdfAsync() => RunExclusiveAsync(async () =>
    {
        var bill = await SelectedBillDocumentAsync();
        if (bill is not null) SavePdf(bill);
    });

    [RelayCommand] private Task CancelBillAsync() => RunExclusiveAsync(async () =>
    {
        // Cancellation uses the delete permission. An already cancelled bill is ignored without a
        // message, and a blank or cancelled reason prompt stops before any server call.
        if (!CanDelete) { StatusMessage = "You don't have permission to cancel bills."; return; }
        if (SelectedBill is not { } item) { StatusMessage = "Choose a bill first."; return; }
        if (item.Dto.State == BillPaymentState.Cancelled) return;
        var reason = TextPromptWindow.Ask(System.Windows.Application.Current?.MainWindow, _loc["UI.Bill.CancelTitle"],
            string.Format(_loc["UI.Bill.CancelPrompt"], item.Dto.BillNo), "");
        if (string.IsNullOrWhiteSpace(reason)) return;  // a cancellation always says why
        await _api.CancelBillAsync(item.Dto.Id, reason);
        await LoadBillsCoreAsync();
        // The bill number was captured before the reload, so the message still names the cancelled
        // bill after the list is rebuilt.
        StatusMessage = $"Bill {item.Dto.BillNo} cancelled.";
    });

    [RelayCommand]
    private void ExportBillsCsv()
    {
        if (!CanExport) { StatusMessage = "You don't have permission to export bills."; return; }
        var dialog = new SaveFileDialog { Filter = "CSV Files|*.csv", FileName = "Bills.csv" };
        if (dialog.ShowDialog() != true) return;
        var builder = new StringBuilder("Bill No,Bill date,Billed to,From,To,Due date,Amount due,Paid,Outstanding,Status\r\n");
        foreach (var b in Bills.Select(b => b.Dto))
            builder.Append(string.Join(",", b.BillNo, b.BillDate.ToString("yyyy-MM-dd"),
                $"\"{b.BilledTo.Replace("\"", "\"\"")}\"", b.PeriodFrom.ToString("yyyy-MM-dd"), b.PeriodTo.ToString("yyyy-MM-dd"),
                b.DueDate.ToString("yyyy-MM-dd"), b.AmountDue.ToString(CultureInfo.InvariantCulture),
                b.Paid.ToString(CultureInfo.InvariantCulture), b.Outstanding.ToString(CultureInfo.InvariantCulture), b.State)).Append("\r\n");
        File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
        StatusMessage = $"Saved {Path.GetFileName(dialog.FileName)}.";
    }

    /// <summary>
    /// Builds every option list, view and starting state synchronously, then starts InitializeAsync
    /// in the background. The catalog and templates come from synchronous API calls, so they are
    /// ready before the first Load.
    /// </summary>
    public BillingViewModel(IBillingApiClient api, PermissionContext permissions, LocalizationService loc,
        BusinessModeContext mode, IA4InvoicePrintService? print = null)
    {
        _api = api;
        _permissions = permissions;
        _loc = loc;
        _mode = mode;
        _print = print;
        _catalog = api.GetCatalog();
        ScopeOptions = Options<BillScope>("BillScope");
        // Period option indexes 0 to 6 line up with the SetPeriod presets, 6 being Custom.
        PeriodOptions = new[] { "ThisMonth", "LastMonth", "ThisQuarter", "LastQuarter", "ThisYear", "LastYear", "Custom" }
            .Select((k, i) => new BillingOption(i, loc[$"BillPeriod.{k}"])).ToList();
        LayoutOptions = Options<BillLayout>("BillLayout");
        RowOptions = Options<BillRowLevel>("BillRows");
        GroupOptions = Options<BillGroupBy>("BillGroup");
        SortOptions = Options<BillSortBy>("BillSort");
        LanguageOptions = Options<BillLanguage>("BillLang");
        PaperOptions = Options<BillPaperSize>("BillPaper");
        OrientationOptions = Options<BillOrientation>("BillOrient");
        AmountDueOptions = Options<BillAmountDue>("BillDue");
        FilterModeOptions = new[] { "All", "Only", "Except" }.Select((k, i) => new BillingOption(i, _loc[$"BillFilter.{k}"])).ToList();
        // The extra -1 entry lets the list filter ask for bills in any state.
        StateOptions = new[] { new BillingOption(-1, _loc["BillState.All"]) }.Concat(Options<BillPaymentState>("BillState")).ToList();
        // Each placeholder shows as {Key} followed by its localized text, separated by three
        // spaces.
        Placeholders = string.Join("   ", _catalog.Placeholders.Select(p => $"{{{p.Key}}} {Text(p.Text)}"));
        CustomersView = CollectionViewSource.GetDefaultView(Customers);
        CustomersView.Filter = o => o is BillCustomerDto c && (string.IsNullOrWhiteSpace(CustomerSearch)
            || c.Name.Contains(CustomerSearch, StringComparison.CurrentCultureIgnoreCase)
            || c.Code.Contains(CustomerSearch, StringComparison.OrdinalIgnoreCase));
        ProductsView = CollectionViewSource.GetDefaultView(Products);
        ProductsView.Filter = o => o is BillPickItem p && (string.IsNullOrWhiteSpace(ProductSearch)
            || p.Name.Contains(ProductSearch, StringComparison.CurrentCultureIgnoreCase));
        AvailableView = CollectionViewSource.GetDefaultView(AvailableColumns);
        AvailableView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BillColumnItem.Category)));
        // Only templates for the current business type are offered.
        foreach (var t in api.GetTemplates().Where(t => t.AppliesTo(BusinessType)))
            Templates.Add(new BillTemplateItem(t, Text(t.Name), Text(t.Description)));
        // Payment modes come from the enum, not the server. The id is 0 and the enum name is the
        // key that designs store; each value once, under its first name (the enum also holds aliases).
        foreach (var m in Enum.GetValues<PaymentMode>().Distinct().Select(v => v.ToString()))
            PaymentModes.Add(new BillPickItem(0, _loc["BillMode." + m], m));
        // Last month is the starting period; it is set before Load, so the first request already
        // has dates.
        SetPeriod(1);
        // Starts from the first template that names business types, or else the first template; if
        // no template applies to the current business type, First throws and construction fails.
        Load(BillingFiles.Clone((Templates.FirstOrDefault(t => t.Dto.BusinessTypes.Count > 0) ?? Templates.First()).Dto.Definition), null, null);
        // Not awaited: the constructor returns at once, any command pressed meanwhile waits on the
        // gate until start-up finishes, and a start-up error ends up in the status message.
        _ = RunExclusiveAsync(InitializeAsync);
    }

    /// <summary>
    /// Read on every use, so a change of business mode affects later column fits and requests.
    /// </summary>
    private string BusinessType => _mode.CurrentType.ToString();
    /// <summary>
    /// Urdu and Arabic get their own text; every other language gets English.
    /// </summary>
    private string Text(BillText t) => _loc.CurrentLanguage switch
    {
        AppLanguage.Urdu => t.Ur,
        AppLanguage.Arabic => t.Ar,
        _ => t.En
    };

    /// <summary>The enum choices for the radio groups, in the client's language.</summary>
    private IReadOnlyList<BillingOption> Options<T>(string prefix) where T : struct, Enum =>
        Enum.GetValues<T>().Select(v => new BillingOption(Convert.ToInt32(v), _loc[$"{prefix}.{v}"])).ToList();

    /// <summary>
    /// Issuing maps to the add permission, saving and restoring designs to edit, and both deleting
    /// designs and cancelling bills to delete.
    /// </summary>
    public bool CanIssue => _permissions.CanAdd(Module);
    public bool CanSaveDesigns => _permissions.CanEdit(Module);
    public bool CanDelete => _permissions.CanDelete(Module);
    public bool CanPrint => _permissions.CanPrint(Module);
    public bool CanExport => _permissions.CanExport(Module);

    // ------------------------------------------------ everything the pickers choose between

    public IReadOnlyList<BillingOption> ScopeOptions { get; }
    public IReadOnlyList<BillingOption> PeriodOptions { get; }
    public IReadOnlyList<BillingOption> LayoutOptions { get; }
    public IReadOnlyList<BillingOption> RowOptions { get; }
    public IReadOnlyList<BillingOption> GroupOptions { get; }
    public IReadOnlyList<BillingOption> SortOptions { get; }
    public IReadOnlyList<BillingOption> LanguageOptions { get; }
    public IReadOnlyList<BillingOption> PaperOptions { get; }
    public IReadOnlyList<BillingOption> OrientationOptions { get; }
    public IReadOnlyList<BillingOption> AmountDueOptions { get; }
    public IReadOnlyList<BillingOption> FilterModeOptions { get; }
    public IReadOnlyList<BillingOption> StateOptions { get; }

    // ----------------------------------------------------- only one server round-trip at a time

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Waits without blocking the UI thread. The semaphore admits one operation at a time and
        // is not reentrant, so an operation must call only the Core methods, never another gated
        // command.
        await _dbGate.WaitAsync();
        IsBusy = true;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            // Every failure, whether from the server, a file or a missing record, ends as the
            // status message instead of escaping to the command.
            StatusMessage = ex.Message;
        }
        finally
        {
            // Released in finally, so a failed operation does not leave the screen locked.
            IsBusy = false;
            _dbGate.Release();
        }
    }

    /// <summary>
    /// Fills the screen in dependency order: active customers (and from them the head accounts),
    /// groups, filter picks, the design list, then the default design, shop details and the Bills
    /// list.
    /// </summary>
    private async Task InitializeAsync()
    {
        var customers = await _api.GetCustomersAsync();
        _customers = customers.Where(c => c.IsActive).ToList();
        Customers.Clear();
        foreach (var c in _customers) Customers.Add(c);
        HeadAccounts.Clear();
        // Head accounts are the active customers that report sub-accounts.
        foreach (var c in _customers.Where(c => c.SubAccounts > 0)) HeadAccounts.Add(c);
        Groups.Clear();
        foreach (var g in await _api.GetGroupsAsync()) Groups.Add(g);

        var options = await _api.GetFilterOptionsAsync();
        Products.Clear();
        Categories.Clear();
        Warehouses.Clear();
        foreach (var p in options.Products) Products.Add(new BillPickItem(p.Id, p.Name));
        foreach (var cat in options.Categories) Categories.Add(new BillPickItem(cat.Id, cat.Name));
        foreach (var w in options.Warehouses) Warehouses.Add(new BillPickItem(w.Id, w.Name));
        await RefreshDesignsCoreAsync();
        var loaded = await _api.GetDefaultDesignAsync();  // the default design, if one is set
        // Load ticks the default design's picks; otherwise the starting template's picks are
        // applied again, now that products, categories and warehouses exist.
        if (loaded is not null) Load(loaded.Definition, loaded.Id, loaded.Name);
        else ApplyFilterPicks(Definition);
        // The shop's details for printing - missing is not an error, the bills go out without them.
        if (_print is not null) { try { _shop = await _print.GetBillShopAsync(); } catch { } }
        // Runs last, so the list and its totals appear once everything else is ready.
        await LoadBillsCoreAsync();
    }

    /// <summary>
    /// Without shop details, every request carries a BillShopDto whose text fields are empty,
    /// rather than null.
    /// </summary>
    private BillShopDto Shop => _shop ?? new BillShopDto("", "", "", "", "", "", "", "", "", "", null);
}
