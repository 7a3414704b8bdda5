/*
 * Lists the migration modules, turns a chosen Excel or CSV file into a server-side preview, and
 * imports that preview's ready rows; for historical modules it also browses and removes imported
 * history. Preview, import and report share one state: the bytes read at preview time
 * (_fileContent) and the preview built from them (_preview). Any change to the module, the file or
 * an import option clears the preview, so an import needs a fresh preview made with the current
 * options. The history half reloads its lists when the record kind changes and uses a version
 * counter to drop invoice-line replies that arrive late.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// The Import Data window (Administration > Data Migration) and the in-module
/// versions of it: Tools > Data Migration and Tools > Historical Data.
/// </summary>
public partial class DataMigrationViewModel : ObservableObject
{
    /// <summary>
    /// These strings are both the keys and the visible titles of the history kinds, because
    /// HistoryKindOption uses its key as its title. HistoryIsSales and ShowsHistoryInvoices compare
    /// against them directly.
    /// </summary>
    private sealed class HistoryKindItems
    {
        public const string Sales = "Sales invoices";
        public const string Purchases = "Purchase invoices";
        public const string Ledger = "Ledger lines";
    }

    private readonly IDataMigrationApiClient _api;
    private readonly PermissionContext _permissions;

    // The file that was read last, and its preview - the import and the
    // report need them.
    private MigrationPreviewDto _preview;
    /// <summary>
    /// Filled by ParsePreviewAsync and sent unchanged by ImportValidRowsAsync, so edits made to the
    /// file on disk after the preview do not reach the import.
    /// </summary>
    private byte[] _fileContent;

    /// <summary>
    /// A single-module migration page sees only its own record's rights.
    /// </summary>
    protected virtual PermissionModule Right => PermissionModule.DataMigration;

    /// <summary>
    /// False inside Tools: each record has its own page there.
    /// </summary>
    public bool ShowsModuleList { get; }

    /// <summary>
    /// Shows every module whose BusinessType is null or equals the current business type. With no
    /// businessMode, the right-hand side is null, so only modules with a null BusinessType are
    /// listed.
    /// </summary>
    public DataMigrationViewModel(IDataMigrationApiClient api, PermissionContext permissions,
        BusinessModeContext? businessMode = null)
        : this(api, permissions, businessMode, null)
    {
    }

    /// <summary>
    /// Derived single-module pages pass onlyModule. That picks the one module with that key
    /// regardless of business type and hides the module list.
    /// </summary>
    protected DataMigrationViewModel(IDataMigrationApiClient api, PermissionContext permissions,
        BusinessModeContext? businessMode, string? onlyModule)
    {
        _api = api;
        _permissions = permissions;
        ShowsModuleList = onlyModule is null;
        // Example: with a current type of Retail, modules tagged Retail or untagged are kept and
        // one tagged Restaurant is dropped; with onlyModule "balances", only the "balances" module
        // is kept.
        foreach (var module in api.GetModules().Where(m =>
                     onlyModule is not null ? m.Key == onlyModule : m.BusinessType is null || m.BusinessType == businessMode?.CurrentType.ToString()))
            Modules.Add(module);
        SelectedModule = Modules.FirstOrDefault();
        // Assigning the first kind runs OnSelectedHistoryKindChanged, which starts an unawaited
        // history load while the view model is still being built.
        SelectedHistoryKind = HistoryKinds[0];
    }

    public ObservableCollection<MigrationModuleDto> Modules { get; } = new();

    [ObservableProperty]
    private MigrationModuleDto? selectedModule;

    [ObservableProperty]
    private string? selectedFilePath;

    [ObservableProperty]
    private bool updateExisting;

    [ObservableProperty]
    private bool allowUnmatched;

    [ObservableProperty]
    private DateTime? exportFrom;

    [ObservableProperty]
    private DateTime? exportTo;

    public ObservableCollection<MigrationPreviewRow> PreviewRows { get; } = new();

    [ObservableProperty]
    private bool problemsOnly;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isError;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool hasPreview;

    [ObservableProperty]
    private string? ignoredColumnsText;

    /// <summary>
    /// These computed properties read SelectedModule, so OnSelectedModuleChanged raises their
    /// change notifications by hand.
    /// </summary>
    public bool SupportsUpdate => SelectedModule?.SupportsUpdate == true;

    public bool HasAllowUnmatched => SelectedModule?.AllowUnmatchedLabel is not null;

    public string? AllowUnmatchedLabel => SelectedModule?.AllowUnmatchedLabel;

    public bool HasDateFilter => SelectedModule?.HasDateFilter == true;

    public bool IsHistorical => SelectedModule?.IsHistorical == true;

    /// <summary>
    /// Only the "products" and "balances" module keys use the opening date; every other key returns
    /// false.
    /// </summary>
    public bool UsesOpeningDate => SelectedModule?.Key is "products" or "balances";

    [ObservableProperty]
    private DateTime openingDate = DateTime.Today;

    /// <summary>
    /// Export-only columns are left out and required ones get " *". For example, a required Name
    /// and an optional Price give "Name *,  Price".
    /// </summary>
    public string ColumnsText => SelectedModule is null
        ? string.Empty
        : string.Join(",  ", SelectedModule.Columns.Where(c => !c.ExportOnly).Select(c => c.Required ? c.Name + " *" : c.Name));

    /// <summary>
    /// ReadyCount and SummaryText read _preview, so ClearPreview and ParsePreviewAsync raise them
    /// whenever _preview is replaced.
    /// </summary>
    public int ReadyCount => _preview?.ReadyCount ?? 0;

    public string SummaryText => _preview is null
        ? string.Empty
        : $"{_preview.Rows.Count} row(s) read - {_preview.ReadyCount} ready to import ({_preview.WarningCount} with a warning), {_preview.SkipCount} skipped, {_preview.ErrorCount} need fixing.";

    /// <summary>
    /// Preview, file and options belong to one module, so switching modules resets all of them
    /// before the module-dependent properties are re-raised.
    /// </summary>
    partial void OnSelectedModuleChanged(MigrationModuleDto? value)
    {
        ClearPreview();
        SelectedFilePath = null;
        _fileContent = null;
        StatusMessage = null;
        UpdateExisting = false;
        AllowUnmatched = false;
        OnPropertyChanged(nameof(SupportsUpdate));
        OnPropertyChanged(nameof(HasAllowUnmatched));
        OnPropertyChanged(nameof(AllowUnmatchedLabel));
        OnPropertyChanged(nameof(HasDateFilter));
        OnPropertyChanged(nameof(IsHistorical));
        OnPropertyChanged(nameof(UsesOpeningDate));
        OnPropertyChanged(nameof(ColumnsText));
    }

    /// <summary>
    /// The options are sent to the server preview, so changing one discards that preview, and the
    /// import stays blocked until the user previews again.
    /// </summary>
    partial void OnUpdateExistingChanged(bool value) => ClearPreview();

    partial void OnAllowUnmatchedChanged(bool value) => ClearPreview();

    partial void OnOpeningDateChanged(DateTime value) => ClearPreview();

    /// <summary>
    /// The problems-only filter only changes which rows are shown, so it refills the list from the
    /// stored preview without calling the server.
    /// </summary>
    partial void OnProblemsOnlyChanged(bool value) => FillRows();

    private void ClearPreview()
    {
        _preview = null;
        HasPreview = false;
        IgnoredColumnsText = null;
        PreviewRows.Clear();
        OnPropertyChanged(nameof(ReadyCount));
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// Builds fresh row wrappers from _preview on every call. With ProblemsOnly set, only rows with
    /// NeedsLook are kept; with no preview the list stays empty.
    /// </summary>
    private void FillRows()
    {
        PreviewRows.Clear();
        if (_preview is null) return;
        foreach (var item in _preview.Rows.Select(r => new MigrationPreviewRow(r)).Where(r => !ProblemsOnly || r.NeedsLook))
            PreviewRows.Add(item);
    }

    /// <summary>
    /// A flag is sent as true only when the module supports it. For example, UpdateExisting true
    /// with SupportsUpdate false sends false.
    /// </summary>
    private MigrationOptionsDto Options() => new(
        UpdateExisting && SupportsUpdate,
        AllowUnmatched && HasAllowUnmatched,
        OpeningDate);

    private void Show(string message, bool error)
    {
        StatusMessage = message;
        IsError = error;
    }

    private static bool Ask(string text, string caption) =>
        AppDialog.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Keeps only letters, digits and spaces. For example, "Stock / Balances" becomes "Stock
    /// Balances", with two spaces where the slash was.
    /// </summary>
    private static string SafeName(string title) =>
        new(title.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());

    /// <summary>
    /// Asks where to save a file, and returns the path, or null on Cancel.
    /// </summary>
    private static string? AskSavePath(string title, string name)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = "Excel workbook|*.xlsx", FileName = name };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Builds the template synchronously on the UI thread, with no permission check and no busy
    /// flag.
    /// </summary>
    [RelayCommand]
    private void DownloadTemplate()
    {
        if (SelectedModule is null) return;
        var path = AskSavePath("Save import template", "QuadeLia-" + SafeName(SelectedModule.Title) + "-Template.xlsx");
        if (path is null) return;
        try
        {
            File.WriteAllBytes(path, _api.BuildTemplate(SelectedModule.Key));
            Show("Template saved to " + path + ".", false);
        }
        catch (Exception ex)
        {
            Show("Could not save the file: " + ex.Message, true);
        }
    }

    /// <summary>
    /// The export permission is checked before the save dialog opens, so a user without the right
    /// is never asked for a path.
    /// </summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (SelectedModule is null) return;
        if (!_permissions.CanExport(Right)) { Show("You don't have permission to export this data.", true); return; }
        var path = AskSavePath("Export current data", $"QuadeLia-{SafeName(SelectedModule.Title)}-{DateTime.Today:yyyy-MM-dd}.xlsx");
        if (path is null) return;

        IsBusy = true;
        try
        {
            var module = SelectedModule.Key;
            // The date range is only sent for modules with a date filter; otherwise any dates left
            // in the pickers are ignored.
            var from = HasDateFilter ? ExportFrom : null;
            var to = HasDateFilter ? ExportTo : null;
            // The key and dates are copied into locals first, so the background work does not read
            // view-model properties off the UI thread.
            var content = await Task.Run(() => _api.ExportAsync(module, from, to));
            await File.WriteAllBytesAsync(path, content);
            Show("Exported to " + path + ".", false);
        }
        catch (Exception ex)
        {
            Show("Could not export: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog { Title = "Select a file to import", Filter = "Excel or CSV|*.xlsx;*.csv|All Files|*.*" };
        // Cancel leaves the current file, bytes and preview untouched; picking a file drops the
        // old bytes and preview together.
        if (dialog.ShowDialog() != true) return;
        SelectedFilePath = dialog.FileName;
        _fileContent = null;
        StatusMessage = null;
        ClearPreview();
    }

    [RelayCommand]
    private async Task ParsePreviewAsync()
    {
        if (SelectedModule is null) return;
        if (string.IsNullOrWhiteSpace(SelectedFilePath)) { Show("Choose a file first.", true); return; }
        IsBusy = true;
        StatusMessage = null;
        // The preview is cleared before the read, so a read or server failure leaves no stale
        // preview that ImportValidRowsAsync could act on.
        ClearPreview();
        try
        {
            _fileContent = await File.ReadAllBytesAsync(SelectedFilePath);
            var module = SelectedModule.Key;
            var fileName = Path.GetFileName(SelectedFilePath);
            var content = _fileContent;
            var options = Options();
            var preview = await Task.Run(() => _api.PreviewAsync(module, fileName, content, options));

            // When the whole file is rejected, _preview stays null, so import and report remain
            // unavailable while the problems are shown.
            if (preview.FileProblems.Count > 0)
            {
                Show(string.Join(" ", preview.FileProblems), true);
                return;
            }
            _preview = preview;
            // A file with no data rows still stores its preview, but HasPreview stays false and
            // ReadyCount is 0, so an import attempt reports that there is nothing to import.
            HasPreview = preview.Rows.Count > 0;
            FillRows();
            IgnoredColumnsText = preview.IgnoredColumns.Count == 0
                ? null
                : "Columns not used: " + string.Join(", ", preview.IgnoredColumns);
            OnPropertyChanged(nameof(ReadyCount));
            OnPropertyChanged(nameof(SummaryText));
            if (preview.Rows.Count == 0)
                Show("No data rows found in this file - check it has a heading row plus at least one row below it.", true);
        }
        catch (Exception ex)
        {
            Show("Could not read this file: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ImportValidRowsAsync()
    {
        // Returns silently unless a module, a preview and the previewed bytes are all present.
        if (SelectedModule is null || _preview is null || _fileContent is null) return;
        if (!_permissions.CanAdd(Right)) { Show("You don't have permission to import data.", true); return; }
        if (_preview.ReadyCount == 0)
        {
            Show("Nothing to import - fix the errors above (or add valid rows) and preview again.", true);
            return;
        }
        if (!Ask($"Import {_preview.ReadyCount} row(s) into {SelectedModule.Title}?\n\nTake a backup first (Backup Center): only imported history can be removed again afterwards.",
                 "Import Data"))
            return;

        IsBusy = true;
        try
        {
            var module = SelectedModule.Key;
            var fileName = Path.GetFileName(SelectedFilePath);
            var content = _fileContent;
            var options = Options();
            // Progress is created on the UI thread, so its reports post back there and Show can
            // update bound properties safely.
            var progress = new Progress<MigrationProgressDto>(p => Show($"Importing {p.Done} of {p.Total}...", false));
            var result = await Task.Run(() => _api.CommitAsync(module, fileName, content, options, progress: progress));
            // For example, 5 created, 2 updated, 1 skipped and 0 failed reads "Imported 5 new,
            // updated 2, skipped 1, not imported 0." It is shown as an error only when Failed is
            // above zero.
            var summary = $"Imported {result.Created} new, updated {result.Updated}, skipped {result.Skipped}, not imported {result.Failed}.";
            Show(result.FailureMessages.Count == 0
                    ? summary
                    : summary + " " + string.Join(" | ", result.FailureMessages),
                result.Failed > 0);

            // The file and preview are forgotten only when something was written. If nothing was
            // created or updated, they stay so the user can retry; for historical modules the
            // lists are reloaded so the new batch appears.
            if (result.Created + result.Updated > 0)
            {
                ClearPreview();
                SelectedFilePath = null;
                _fileContent = null;
                if (IsHistorical) await LoadHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            Show("Import failed: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SaveReport()
    {
        // The report is built from the last preview, not from the import result, so it needs a
        // preview and cannot run after a successful import has cleared it.
        if (_preview is null || SelectedModule is null) return;
        var path = AskSavePath("Save import report", SafeName(SelectedModule.Title) + "-Import-Report.xlsx");
        if (path is null) return;
        try
        {
            File.WriteAllBytes(path, _api.BuildReport(_preview));
            Show("Report saved to " + path + ".", false);
        }
        catch (Exception ex)
        {
            Show("Could not save the file: " + ex.Message, true);
        }
    }

    public IReadOnlyList<HistoryKindOption> HistoryKinds { get; } =
    [
        new(HistoryKindItems.Sales),
        new(HistoryKindItems.Purchases),
        new(HistoryKindItems.Ledger),
    ];

    [ObservableProperty]
    private HistoryKindOption selectedHistoryKind;

    public ObservableCollection<HistoricalInvoiceDto> HistoryInvoices { get; } = new();

    public ObservableCollection<HistoricalInvoiceLineDto> HistoryLines { get; } = new();

    public ObservableCollection<HistoricalLedgerEntryDto> HistoryLedger { get; } = new();

    [ObservableProperty]
    private DateTime? historyFrom;

    [ObservableProperty]
    private DateTime? historyTo;

    [ObservableProperty]
    private string? historySearch;

    [ObservableProperty]
    private HistoricalInvoiceDto? selectedHistoryInvoice;

    [ObservableProperty]
    private HistoricalBatchDto? selectedBatch;

    [ObservableProperty]
    private string? historyMessage;

    /// <summary>
    /// Purchase invoices give false here. The flag only matters for invoice searches and line
    /// loads, since ledger searches do not pass it.
    /// </summary>
    private bool HistoryIsSales => SelectedHistoryKind?.Key == HistoryKindItems.Sales;

    /// <summary>
    /// True when the history list shows invoices (and their lines) - false when
    /// it shows ledger lines instead.
    /// </summary>
    public bool ShowsHistoryInvoices => SelectedHistoryKind?.Key != HistoryKindItems.Ledger;

    public bool ShowsHistoryLedger => !ShowsHistoryInvoices;

    partial void OnSelectedHistoryKindChanged(HistoryKindOption value)
    {
        OnPropertyChanged(nameof(ShowsHistoryInvoices));
        OnPropertyChanged(nameof(ShowsHistoryLedger));
        // Changing the kind empties and refills the lists. The task is not awaited, because
        // LoadHistoryAsync catches its own errors into HistoryMessage.
        _ = LoadHistoryAsync();
    }

    partial void OnSelectedHistoryInvoiceChanged(HistoricalInvoiceDto? value) => _ = LoadHistoryLinesAsync(value);

    /// <summary>
    /// Counts line-load requests. LoadHistoryLinesAsync and LoadHistoryAsync both bump it, so a
    /// reply that finishes after a newer request is thrown away.
    /// </summary>
    private int _historyLinesVersion;

    private async Task LoadHistoryLinesAsync(HistoricalInvoiceDto? invoice)
    {
        var version = ++_historyLinesVersion;
        HistoryLines.Clear();
        if (invoice is null) return;
        try
        {
            var lines = await _api.GetHistoricalInvoiceLinesAsync(HistoryIsSales, invoice.Id);
            // For example, selecting invoice A takes version 1 and then invoice B takes version 2;
            // when A's lines arrive, 1 is not 2, so they are not added under B.
            if (version != _historyLinesVersion) return;
            foreach (var line in lines) HistoryLines.Add(line);
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not load the history: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        try
        {
            HistoryInvoices.Clear();
            HistoryLedger.Clear();
            // The invoice list is being replaced, so any line load still pending for an old
            // invoice is invalidated here.
            _historyLinesVersion++;
            HistoryLines.Clear();
            if (ShowsHistoryLedger)
            {
                foreach (var entry in await _api.SearchHistoricalLedgerAsync(HistoryFrom, HistoryTo, HistorySearch))
                    HistoryLedger.Add(entry);
            }
            else
            {
                foreach (var invoice in await _api.SearchHistoricalInvoicesAsync(HistoryIsSales, HistoryFrom, HistoryTo, HistorySearch))
                    HistoryInvoices.Add(invoice);
            }
            // Batches are refetched on every load, whichever record kind is shown.
            HistoryBatches.Clear();
            foreach (var batch in await _api.GetHistoricalBatchesAsync()) HistoryBatches.Add(batch);
            HistoryMessage = null;
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not load the history: " + ex.Message;
        }
    }

    public ObservableCollection<HistoricalBatchDto> HistoryBatches { get; } = new();

    [RelayCommand]
    private async Task DeleteBatchAsync()
    {
        if (SelectedBatch is null) return;
        // Permission and confirmation failures are reported in HistoryMessage, not StatusMessage,
        // because this runs on the history page.
        if (!_permissions.CanDelete(Right))
        {
            HistoryMessage = "You don't have permission to remove imported history.";
            return;
        }
        if (!Ask($"Remove import {SelectedBatch.BatchNo} ({SelectedBatch.Records} record(s))?\n\nThis takes out only that imported history. Stock, balances and the accounts do not change.",
                 "Remove Import"))
            return;
        try
        {
            var removed = await _api.DeleteHistoricalBatchAsync(SelectedBatch.BatchNo);
            await LoadHistoryAsync();
            // Set after the reload because a successful LoadHistoryAsync clears HistoryMessage,
            // which would otherwise wipe this count.
            HistoryMessage = $"Removed {removed} record(s).";
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not remove this import: " + ex.Message;
        }
    }
}
