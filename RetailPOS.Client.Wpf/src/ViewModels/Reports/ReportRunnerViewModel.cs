using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using System.Threading;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Runs one report of the <see cref="ReportLibrary"/> and shows its table.
///
/// It is four things that are easy to conflate:
/// <list type="bullet">
/// <item>the <b>filter bar</b>, whose only job is to collect parameters -
/// every filter is optional and an empty box is not an error;</item>
/// <item>the <b>results grid</b>, built from the definition's columns,
/// so a column keeps its header and its alignment when a column is
/// added to the report;</item>
/// <item>the <b>totals strip</b> under the grid, which the server
/// computed on the full result set;</item>
/// <item><b>printing</b> - see <see cref="PdfAsync"/>. The table is laid
/// out like any other block, so a long report simply breaks across
/// pages.</item>
/// </list>
/// </summary>
public partial class ReportRunnerViewModel : ObservableObject
{
    private readonly IReportLibraryApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    /// <summary>
    /// Navigates to the Report Studio for the current report. Optional so
    /// the Reports screen still opens if the constructor is wired without
    /// one. Studio access is the separate
    /// <see cref="CanOpenInStudio"/> - with no router the command
    /// is simply not offered rather than throwing.
    /// </summary>
    private readonly RetailPOS.Client.Wpf.ViewModels.Shell.IShellNavigationService? _nav;

    /// <summary>
    /// One report at a time: loading lookups and running the report never
    /// overlap, so a second run waits for the first to finish.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ReportRunnerViewModel(IReportLibraryApiClient api, ISystemSettingsApiClient settings, PermissionContext permissions, LocalizationService loc, RetailPOS.Client.Wpf.ViewModels.Shell.IShellNavigationService? nav = null)
    {
        _api = api;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        _nav = nav;
    }

    /// <summary>
    /// Opens this report in the Report Studio - its quickest
    /// bars/pie/line/table view - carrying over the date range, since a
    /// pie over "Sales" is meaningless without knowing the period.
    /// </summary>
    public bool CanOpenInStudio => _nav != null && _permissions.CanView(RetailPOS.Domain.Enums.PermissionModule.ReportLibrary);

    [RelayCommand]
    private void OpenInStudio()
    {
        // This repeats the CanOpenInStudio check, because the command can still be invoked when
        // the router is missing or the permission is lacking.
        if (Definition == null || !CanOpenInStudio)
        {
            return;
        }
        var studio = _nav!.CreateInNewScope<ReportStudioViewModel>();
        _nav.ShowViewModel(studio, _loc["Nav.ReportStudio"]);
        // Calling with the "lib." prefix and the definition Id tells the Studio the source is a
        // library report. The dates are passed only when this report has a date range, otherwise
        // null. The start is not awaited, so navigation returns at once.
        _ = studio.StartFromSourceAsync("lib." + Definition.Id, ShowDateRange ? FromDate.Date : null, ShowDateRange ? ToDate.Date : null);
    }

    public ReportDefinitionDto? Definition { get; private set; }

    private bool Has(ReportFilterKind k) => Definition?.Filters.Contains(k) == true;

    public bool ShowDateRange => Has(ReportFilterKind.DateRange);
    public bool ShowAsOfDate => Has(ReportFilterKind.AsOfDate);
    public bool ShowCustomer => Has(ReportFilterKind.Customer);
    public bool ShowSupplier => Has(ReportFilterKind.Supplier);
    public bool ShowProduct => Has(ReportFilterKind.Product);
    public bool ShowCategory => Has(ReportFilterKind.Category);
    public bool ShowBrand => Has(ReportFilterKind.Brand);
    public bool ShowWarehouse => Has(ReportFilterKind.Warehouse);
    public bool ShowUser => Has(ReportFilterKind.User);
    public bool ShowEmployee => Has(ReportFilterKind.Employee);
    public bool ShowPaymentMode => Has(ReportFilterKind.PaymentMode);
    public bool ShowDays => Has(ReportFilterKind.Days);
    public bool ShowTopN => Has(ReportFilterKind.TopN);

    // ── Filter sources ───────────────────────────────────────────────
    public ObservableCollection<ReportLookupItemDto> Customers { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Suppliers { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Products { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Categories { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Brands { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Warehouses { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Users { get; } = [];
    public ObservableCollection<ReportLookupItemDto> Employees { get; } = [];
    public ObservableCollection<ReportLookupItemDto> PaymentModes { get; } = [];

    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string question = string.Empty;
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private DateTime asOfDate = DateTime.Today;
    [ObservableProperty] private int days = 30;
    [ObservableProperty] private int topN = 50;
    [ObservableProperty] private ReportLookupItemDto? customer;
    [ObservableProperty] private ReportLookupItemDto? supplier;
    [ObservableProperty] private ReportLookupItemDto? product;
    [ObservableProperty] private ReportLookupItemDto? category;
    [ObservableProperty] private ReportLookupItemDto? brand;
    [ObservableProperty] private ReportLookupItemDto? warehouse;
    [ObservableProperty] private ReportLookupItemDto? user;
    [ObservableProperty] private ReportLookupItemDto? employee;
    [ObservableProperty] private ReportLookupItemDto? paymentMode;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private ReportResultDto? result;
    [ObservableProperty] private string rowCountText = string.Empty;

    public ObservableCollection<object[]> Rows { get; } = [];
    public ObservableCollection<ReportTotalItem> Totals { get; } = [];

    public event EventHandler? ResultChanged;

    /// <summary>
    /// Headers are keys into the string table rather than baked-in
    /// English, which is what lets the same definition serve Arabic
    /// and English shops.
    /// </summary>
    public string Header(ReportColumnDto column) => _loc["RptCol." + column.Key];

    /// <summary>
    /// A raw status or type value (<c>Received</c>, <c>SalesReturn</c>)
    /// made readable. Falls back to the raw value for anything without a
    /// key rather than showing nothing.
    /// </summary>
    public string ValueLabel(string value)
    {
        var key = "RptVal." + value;
        var label = _loc[key];
        // A missing key is recognized when the lookup hands back the key itself. In that case the
        // raw value is shown.
        return label == key ? value : label;
    }

    public async Task OpenAsync(ReportDefinitionDto definition)
    {
        Definition = definition;
        Title = _loc[definition.NameKey];
        Question = _loc[definition.QuestionKey];
        Days = definition.DefaultDays;
        TopN = definition.DefaultTopN;
        // Every public property whose name starts with "Show" is re-raised by reflection. A new
        // Show* filter flag is therefore refreshed for the new definition without being listed
        // here.
        foreach (var p in typeof(ReportRunnerViewModel).GetProperties().Where(p => p.Name.StartsWith("Show", StringComparison.Ordinal)))
        {
            OnPropertyChanged(p.Name);
        }

        PaymentModes.Clear();
        // Ids are positions in this list, and Parameters maps them back through PaymentModeNames.
        // Both lists must keep the same order and length.
        foreach (var (mode, i) in new[] { "Cash", "Card", "Bank", "Wallet", "Credit", "Split", "UpiQr", "Cheque" }.Select((m, i) => (m, i)))
        {
            PaymentModes.Add(new ReportLookupItemDto(i, ValueLabel(mode)));
        }

        // Lookups run in sequence, one await at a time, inside the gate.
        await RunExclusiveAsync(async () =>
        {
            try
            {
                await LoadLookupIfShownAsync(ReportFilterKind.Customer, Customers);
                await LoadLookupIfShownAsync(ReportFilterKind.Supplier, Suppliers);
                await LoadLookupIfShownAsync(ReportFilterKind.Product, Products);
                await LoadLookupIfShownAsync(ReportFilterKind.Category, Categories);
                await LoadLookupIfShownAsync(ReportFilterKind.Brand, Brands);
                await LoadLookupIfShownAsync(ReportFilterKind.Warehouse, Warehouses);
                await LoadLookupIfShownAsync(ReportFilterKind.User, Users);
                await LoadLookupIfShownAsync(ReportFilterKind.Employee, Employees);
            }
            catch (Exception ex)
            {
                // One failing lookup stops the ones after it. The message is shown, and the run
                // still goes ahead.
                StatusMessage = "Could not load: " + ex.Message;
            }
        });

        // The report runs outside the lambda above, after the gate has been released. The gate is
        // not reentrant, so calling RunAsync inside it would wait forever. The report also runs
        // when a lookup failed, because the filters are optional.
        await RunAsync();
    }

    private ReportParametersDto Parameters()
    {
        var p = new ReportParametersDto
        {
            FromDate = FromDate,
            ToDate = ToDate,
            AsOfDate = AsOfDate,
            Days = Days,
            TopN = TopN,
            CustomerId = Customer?.Id,
            SupplierId = Supplier?.Id,
            ProductId = Product?.Id,
            CategoryId = Category?.Id,
            BrandId = Brand?.Id,
            WarehouseId = Warehouse?.Id,
            UserId = User?.Id,
            EmployeeId = Employee?.Id,
            PaymentMode = PaymentMode is { Id: >= 0 } pm && pm.Id < PaymentModeNames.Length ? PaymentModeNames[pm.Id] : null,
        };
        return p;
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // WaitAsync queues callers, so a second run or lookup load starts only after the current
        // one releases. The release sits in finally so that an exception cannot leave the gate
        // closed.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        finally
        {
            _dbGate.Release();
        }
    }

    [RelayCommand]
    private Task RunAsync() => RunExclusiveAsync(async () =>
        {
            if (Definition == null)
            {
                return;
            }
            // View permission is checked for every run, including runs from presets and from
            // OpenAsync.
            if (!_permissions.CanView(Definition.Permission))
            {
                StatusMessage = "You don't have permission to view this report.";
                return;
            }
            // Surfaced before the round trip so the operator gets the
            // reversal explanation immediately instead of an empty grid.
            if (ShowDateRange && FromDate.Date > ToDate.Date)
            {
                StatusMessage = "'From' date is after 'To' date - swap them to see results.";
                return;
            }

            IsBusy = true;
            try
            {
                // Parameters carries every filter value, including those of hidden filters. Which
                // ones the report uses is left to the server.
                var result = await _api.RunAsync(Definition.Id, Parameters());
                Result = result;
                Rows.Clear();
                foreach (var row in result.Rows)
                {
                    Rows.Add(row);
                }

                Totals.Clear();
                for (var i = 0; i < result.Columns.Count; i++)
                {
                    // Totals is indexed in step with Columns, one slot per column. A null slot
                    // means that column has no total and gets no entry in the strip.
                    var total = result.Totals[i];
                    if (total != null)
                    {
                        Totals.Add(new ReportTotalItem(Header(result.Columns[i]), ReportFormat.Display(total, result.Columns[i].Kind)));
                    }
                }

                RowCountText = string.Format(_loc["UI.ReportRows"], result.Rows.Count);
                // A truncated result takes priority over the empty-result message.
                StatusMessage = result.Truncated
                    ? "Only the first rows are shown - narrow the filters to see the rest."
                    : (result.Rows.Count == 0 ? "Nothing to show for these filters." : null);
                // Listeners are raised only after Rows and Totals are filled, so they see a
                // complete result.
                ResultChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not run the report: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        });

    /// <summary>
    /// Every lookup filter back to empty. Dates, Days and TopN keep their
    /// current values.
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        Customer = null;
        Supplier = null;
        Product = null;
        Category = null;
        Brand = null;
        Warehouse = null;
        User = null;
        Employee = null;
        PaymentMode = null;
    }

    /// <summary>
    /// A one-tap date range, so the operator does not have to open two
    /// pickers for the periods that cover most questions.
    /// </summary>
    [RelayCommand]
    private async Task PresetAsync(string? preset)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        (FromDate, ToDate) = preset switch
        {
            "Today" => (today, today),
            "Yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "ThisWeek" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            "LastMonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "ThisYear" => (new DateTime(today.Year, 1, 1), today),
            _ => (monthStart, today),
        };
        await RunAsync();
    }

    private IReadOnlyList<string> Headers() => Result?.Columns.Select(Header).ToList() ?? [];

    private string FileBase()
        => $"{Title}-{DateTime.Now:yyyyMMdd-HHmm}"
            .Replace('/', '-').Replace('\\', '-').Replace(':', '-');

    /// <summary>
    /// CSV written on the client, of nothing but the currently filtered
    /// result. The server could build it, but "export what I am looking
    /// at" is a client fact.
    /// </summary>
    [RelayCommand]
    private void ExportCsv()
    {
        if (Definition == null || Result == null)
        {
            return;
        }
        // Export and print use their own permissions on the definition, separate from view.
        if (!_permissions.CanExport(Definition.Permission))
        {
            StatusMessage = "You don't have permission to export this report.";
            return;
        }

        var dialog = new SaveFileDialog { Filter = "CSV Files|*.csv", FileName = FileBase() + ".csv" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The BOM (the true argument) marks the file as UTF-8, so readers that check for it
            // decode non-Latin text such as Arabic labels correctly.
            File.WriteAllText(dialog.FileName, ReportCsv.Build(Result, Headers(), _loc["UI.ReportTotal"], ValueLabel), new System.Text.UTF8Encoding(true));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The printable form. Label translations are prepared here because
    /// the PDF is rendered without the client's table of strings; the
    /// keys resolve against the same <c>RptCol.*</c> / <c>RptVal.*</c>
    /// entries the grid uses, so the print cannot fall out of step with
    /// the screen.
    /// </summary>
    private async Task<byte[]?> PdfAsync()
    {
        if (Definition == null || Result == null)
        {
            return null;
        }
        if (!_permissions.CanPrint(Definition.Permission))
        {
            StatusMessage = "You don't have permission to print this report.";
            return null;
        }

        // A configured shop name only, never the license's company: a
        // report need not appear to come from the licensee.
        string? shop = null;
        // The shop name is optional on the page. If reading the setting fails, the PDF is still
        // produced without it.
        try { shop = await _settings.GetValueAsync("General.BusinessName"); } catch { }

        var request = new ReportPrintRequestDto
        {
            Title = Title,
            Subtitle = FilterLine(),
            ShopName = shop,
            Headers = Headers(),
            TotalLabel = _loc["UI.ReportTotal"],
            PrintedLabel = _loc["UI.ReportPrinted"],
            PageLabel = _loc["UI.ReportPage"],
            RightToLeft = _loc.IsRightToLeft,
            ValueLabels = Result.Columns
                .Select((c, i) => (c, i))
                .Where(x => x.c.Kind == ReportColumnKind.Status)
                .SelectMany(x => Result.Rows.Select(r => r[x.i] as string))
                .Where(v => v != null)
                .Distinct()
                .ToDictionary(v => v!, v => ValueLabel(v!)),
        };

        // The PDF is built from the result already on screen, not from a new run, so it matches
        // the grid.
        return _api.RenderPdf(Result, request);
    }

    private string FilterLine()
    {
        var parts = new List<string>();
        if (ShowDateRange)
        {
            parts.Add($"{_loc["Common.From"]} {FromDate:dd-MMM-yyyy} {_loc["Common.To"]} {ToDate:dd-MMM-yyyy}");
        }
        if (ShowAsOfDate)
        {
            parts.Add($"{_loc["RptFlt.AsOfDate"]} {AsOfDate:dd-MMM-yyyy}");
        }
        void Add(string key, ReportLookupItemDto? item)
        {
            if (item != null) parts.Add(_loc[key] + ": " + item.Name);
        }
        Add("RptFlt.Customer", Customer);
        Add("RptFlt.Supplier", Supplier);
        Add("RptFlt.Product", Product);
        Add("RptFlt.Category", Category);
        Add("RptFlt.Brand", Brand);
        Add("RptFlt.Warehouse", Warehouse);
        Add("RptFlt.User", User);
        Add("RptFlt.Employee", Employee);
        Add("RptFlt.PaymentMode", PaymentMode);
        if (ShowDays) parts.Add($"{_loc["RptFlt.Days"]}: {Days}");
        if (ShowTopN) parts.Add($"{_loc["RptFlt.TopN"]}: {TopN}");
        return string.Join("  |  ", parts);
    }

    /// <summary>
    /// Renders and opens the PDF so the operator's own reader prints it.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            var pdf = await PdfAsync();
            if (pdf == null)
            {
                return;
            }

            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports", FileBase() + ".pdf");
            // The subfolder under the temp path may not exist yet. CreateDirectory does nothing if
            // it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, pdf);
            // UseShellExecute makes the operating system open the file with the reader registered
            // for .pdf. Without it, starting a .pdf path directly fails.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // A successful print clears any earlier message, for example one from a failed run.
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Printing failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the PDF where the operator chooses, for sending rather than
    /// printing.
    /// </summary>
    [RelayCommand]
    private async Task SavePdfAsync()
    {
        try
        {
            var pdf = await PdfAsync();
            if (pdf == null)
            {
                return;
            }
            var dialog = new SaveFileDialog
            {
                Filter = "PDF Document (*.pdf)|*.pdf",
                FileName = FileBase() + ".pdf",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            StatusMessage = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the file: " + ex.Message;
        }
    }

    private async Task LoadLookupIfShownAsync(ReportFilterKind kind, ObservableCollection<ReportLookupItemDto> target)
    {
        // Filters the definition does not show are never fetched.
        if (!Has(kind))
        {
            return;
        }
        // The list is cleared before refilling, so opening another report does not duplicate
        // items. A failure here propagates to OpenAsync, and the remaining lookups stay as they
        // were.
        target.Clear();
        foreach (var item in await _api.GetLookupAsync(kind))
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The payment modes in the same order as <see cref="PaymentModes"/>:
    /// the picker hands an index back, the parameters carry the name.
    /// </summary>
    private static readonly string[] PaymentModeNames =
        ["Cash", "Card", "Bank", "Wallet", "Credit", "Split", "UpiQr", "Cheque"];
}
