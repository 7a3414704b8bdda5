using System.Collections.ObjectModel;
using System.IO;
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
/// Backs the Data Migration page. Exports the current data to Excel, imports new data from Excel or CSV
/// after a preview, and lists the imported history with a way to remove an imported batch.
/// <para>
/// The server does all the real work: it parses the file, checks it, previews it, imports it and
/// builds the reports. This screen's job is to let the owner pick a module, choose the files, show
/// the preview, run the import, and show the imported history.
/// </para>
/// </summary>
public partial class DataMigrationViewModel : ObservableObject
{
    private readonly IDataMigrationApiClient _api;
    private readonly PermissionContext _permissions;

    /// <summary>The last preview, so we can build the report from it and know whether anything is ready.</summary>
    private MigrationPreviewDto? _preview;

    /// <summary>The file we previewed, so "Import the rows that are fine" doesn't mean picking the same file again.</summary>
    private byte[]? _fileContent;

    /// <summary>The module the owner picked.</summary>
    [ObservableProperty]
    private MigrationModuleDto? selectedModule;

    /// <summary>The file chosen on the Import tab.</summary>
    [ObservableProperty]
    private string? selectedFilePath;

    /// <summary>Whether to change what's already there for a row that looks alike.</summary>
    [ObservableProperty]
    private bool updateExisting;

    /// <summary>Whether to add a customer, supplier or item a sale or purchase names that doesn't exist yet.</summary>
    [ObservableProperty]
    private bool allowUnmatched;

    /// <summary>
    /// The date stock and the yearly balances are taken as of. Defaults to today.
    /// </summary>
    [ObservableProperty]
    private DateTime openingDate = DateTime.Today;

    /// <summary>The export date range - left empty, the export takes everything.</summary>
    [ObservableProperty]
    private DateTime? exportFrom;

    [ObservableProperty]
    private DateTime? exportTo;

    /// <summary>On the preview, show only the rows that aren't going to work.</summary>
    [ObservableProperty]
    private bool problemsOnly;

    /// <summary>What the box under the buttons says after the last action - the outcome, or what's wrong.</summary>
    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isError;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>True once a preview has at least one row to show.</summary>
    [ObservableProperty]
    private bool hasPreview;

    /// <summary>The file's columns that the module doesn't read, or null when there are none.</summary>
    [ObservableProperty]
    private string? ignoredColumnsText;

    /// <summary>Which imported history is listed - sales invoices, purchase invoices or ledger lines.</summary>
    [ObservableProperty]
    private HistoryKindOption? selectedHistoryKind;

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

    /// <summary>What the history box says after the last history action.</summary>
    [ObservableProperty]
    private string? historyMessage;

    /// <summary>One module per card.</summary>
    public ObservableCollection<MigrationModuleDto> Modules { get; } = new();

    /// <summary>The rows under the summary box, one per row in the file.</summary>
    public ObservableCollection<MigrationPreviewRow> PreviewRows { get; } = new();

    /// <summary>The kinds of imported history that can be listed.</summary>
    public IReadOnlyList<HistoryKindOption> HistoryKinds { get; } = new HistoryKindOption[]
    {
        new("Sales invoices"),
        new("Purchase invoices"),
        new("Ledger lines")
    };

    public ObservableCollection<HistoricalInvoiceDto> HistoryInvoices { get; } = new();

    public ObservableCollection<HistoricalInvoiceLineDto> HistoryLines { get; } = new();

    public ObservableCollection<HistoricalLedgerEntryDto> HistoryLedger { get; } = new();

    public ObservableCollection<HistoricalBatchDto> HistoryBatches { get; } = new();

    public DataMigrationViewModel(IDataMigrationApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;

        foreach (var module in api.GetModules())
        {
            Modules.Add(module);
        }

        SelectedModule = Modules.FirstOrDefault();
        SelectedHistoryKind = HistoryKinds[0];
    }

    /// <summary>True for a module where a row that looks alike can be changed rather than skipped.</summary>
    public bool SupportsUpdate => SelectedModule?.SupportsUpdate ?? false;

    /// <summary>True for a module where an unmatched name means "create a new record".</summary>
    public bool HasAllowUnmatched => SelectedModule?.AllowUnmatchedLabel is not null;

    /// <summary>The caption for that option, or null when it doesn't apply.</summary>
    public string? AllowUnmatchedLabel => SelectedModule?.AllowUnmatchedLabel;

    /// <summary>True for the modules that can be exported for a period, so the date pickers are only shown there.</summary>
    public bool HasDateFilter => SelectedModule?.HasDateFilter ?? false;

    /// <summary>True for a module that brings in past history.</summary>
    public bool IsHistorical => SelectedModule?.IsHistorical ?? false;

    /// <summary>True for a module where the opening date applies - stock and the yearly balances.</summary>
    public bool UsesOpeningDate => SelectedModule?.Key is "products" or "balances";

    /// <summary>The columns this module's file has - the required ones marked - shown under the module's title while picking one.</summary>
    public string ColumnsText =>
        SelectedModule is null
            ? string.Empty
            : string.Join(",  ",
                SelectedModule.Columns.Where(c => !c.ExportOnly).Select(c => c.Required ? $"{c.Name} *" : c.Name));

    /// <summary>Rows that will save the moment Import is pressed - what the "import only the valid rows" button imports.</summary>
    public int ReadyCount => _preview?.ReadyCount ?? 0;

    /// <summary>What the summary says about the file chosen, or "" before there is one.</summary>
    public string SummaryText =>
        _preview is null
            ? string.Empty
            : $"{_preview.Rows.Count} row(s) read - {_preview.ReadyCount} ready to import " +
              $"({_preview.WarningCount} with a warning), {_preview.SkipCount} skipped, " +
              $"{_preview.ErrorCount} need fixing.";

    /// <summary>True when the history list shows sales invoices rather than purchase invoices.</summary>
    private bool HistoryIsSales => SelectedHistoryKind?.Key == "Sales invoices";

    /// <summary>True when the history list shows invoices.</summary>
    public bool ShowsHistoryInvoices => SelectedHistoryKind?.Key != "Ledger lines";

    /// <summary>True when the history list shows ledger lines.</summary>
    public bool ShowsHistoryLedger => !ShowsHistoryInvoices;

    // ---------- property changes ----------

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

    partial void OnUpdateExistingChanged(bool value) => ClearPreview();

    partial void OnAllowUnmatchedChanged(bool value) => ClearPreview();

    partial void OnOpeningDateChanged(DateTime value) => ClearPreview();

    partial void OnProblemsOnlyChanged(bool value) => FillRows();

    partial void OnSelectedHistoryKindChanged(HistoryKindOption? value)
    {
        OnPropertyChanged(nameof(ShowsHistoryInvoices));
        OnPropertyChanged(nameof(ShowsHistoryLedger));
        _ = LoadHistoryAsync();
    }

    partial void OnSelectedHistoryInvoiceChanged(HistoricalInvoiceDto? value)
    {
        _ = LoadHistoryLinesAsync(value);
    }

    // ---------- actions ----------

    /// <summary>Forgets the last preview - its rows shown, the count toward Import, and the Report button - because the file or a setting has just changed.</summary>
    private void ClearPreview()
    {
        _preview = null;
        HasPreview = false;
        IgnoredColumnsText = null;
        PreviewRows.Clear();
        OnPropertyChanged(nameof(ReadyCount));
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>Fills the list from the last preview - all of it, or only the rows that need a look.</summary>
    private void FillRows()
    {
        PreviewRows.Clear();

        if (_preview is null)
        {
            return;
        }

        var rows = _preview.Rows.Select(r => new MigrationPreviewRow(r)).AsEnumerable();

        if (ProblemsOnly)
        {
            rows = rows.Where(r => r.NeedsLook);
        }

        foreach (var row in rows)
        {
            PreviewRows.Add(row);
        }
    }

    /// <summary>The options the server checks - with "update changes what's there" only where a module can be updated.</summary>
    private MigrationOptionsDto Options() =>
        new(UpdateExisting && SupportsUpdate, AllowUnmatched && HasAllowUnmatched, OpeningDate);

    /// <summary>Puts a message under the buttons, in red when it says something went wrong.</summary>
    private void Show(string message, bool error)
    {
        StatusMessage = message;
        IsError = error;
    }

    /// <summary>A Yes/No question over the app's own dialog box.</summary>
    private static bool Ask(string text, string caption) =>
        AppDialog.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>A title as a file name - letters, digits and spaces only, so "Products list" is one file and not a path.</summary>
    private static string SafeName(string title) => new string(title.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());

    /// <summary>The operating system's own save box for the workbook the screen is about to make.</summary>
    private static string? AskSavePath(string title, string name)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = "Excel workbook|*.xlsx", FileName = name };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>The empty file with the right headings for the selected module.</summary>
    [RelayCommand]
    private void DownloadTemplate()
    {
        if (SelectedModule is null)
        {
            return;
        }

        var path = AskSavePath("Save import template", "QuadeLia-" + SafeName(SelectedModule.Title) + "-Template.xlsx");

        if (path is null)
        {
            return;                               // the owner cancelled - nothing was written
        }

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

    /// <summary>Builds the Excel file from the current data and writes it where the owner chose - restricted to the module's date range where that has one.</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        if (SelectedModule is null)
        {
            return;
        }

        if (!_permissions.CanExport(PermissionModule.DataMigration))
        {
            Show("You don't have permission to export this data.", true);
            return;
        }

        var path = AskSavePath("Export current data", $"QuadeLia-{SafeName(SelectedModule.Title)}-{DateTime.Today:yyyy-MM-dd}.xlsx");

        if (path is null)
        {
            return;                               // the owner cancelled - nothing was written
        }

        IsBusy = true;

        try
        {
            var content = await _api.ExportAsync(
                SelectedModule.Key, HasDateFilter ? ExportFrom : null, HasDateFilter ? ExportTo : null);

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

    /// <summary>Opens the operating system's own file picker, to choose a file to import.</summary>
    [RelayCommand]
    private void BrowseFile()
    {
        var dialog = new OpenFileDialog { Title = "Select a file to import", Filter = "Excel or CSV|*.xlsx;*.csv|All Files|*.*" };

        if (dialog.ShowDialog() != true)
        {
            return;                               // cancelled - keep whatever was chosen before
        }

        SelectedFilePath = dialog.FileName;
        _fileContent = null;                      // the new file hasn't been read yet
        StatusMessage = null;                     // a message about the old file is not about this one
        ClearPreview();                          // the preview on screen was for the old file
    }

    /// <summary>Reads the chosen file and shows what would happen to each row - nothing in the database changes yet.</summary>
    [RelayCommand]
    private async Task ParsePreviewAsync()
    {
        if (SelectedModule is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedFilePath))
        {
            Show("Choose a file first.", true);
            return;
        }

        IsBusy = true;
        StatusMessage = null;
        ClearPreview();                           // the previous run's rows and Import count would mix two runs together

        try
        {
            _fileContent = await File.ReadAllBytesAsync(SelectedFilePath);

            var result = await _api.PreviewAsync(
                SelectedModule.Key, Path.GetFileName(SelectedFilePath), _fileContent, Options());

            if (result.FileProblems.Count > 0)
            {
                Show(string.Join(" ", result.FileProblems), true);
                return;                           // nothing worth listing when the file itself is the problem
            }

            _preview = result;
            HasPreview = result.Rows.Count > 0;
            FillRows();
            IgnoredColumnsText = result.IgnoredColumns.Count == 0
                ? null
                : "Columns not used: " + string.Join(", ", result.IgnoredColumns);

            OnPropertyChanged(nameof(ReadyCount));
            OnPropertyChanged(nameof(SummaryText));

            if (result.Rows.Count == 0)
            {
                Show("No data rows found in this file - check it has a heading row plus at least one row below it.", true);
            }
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

    /// <summary>Imports the rows that check out - when not even one does, there's nothing to import.</summary>
    [RelayCommand]
    private async Task ImportValidRowsAsync()
    {
        if (SelectedModule is null || _preview is null || _fileContent is null)
        {
            return;
        }

        if (!_permissions.CanAdd(PermissionModule.DataMigration))
        {
            Show("You don't have permission to import data.", true);
            return;
        }

        if (_preview.ReadyCount == 0)
        {
            Show("Nothing to import - fix the errors above (or add valid rows) and preview again.", true);
            return;
        }

        // Importing changes the database for real - say so, since the rest of this screen doesn't.
        if (!Ask($"Import {_preview.ReadyCount} row(s) into {SelectedModule.Title}?\n\n" +
                 "Take a backup first (Backup Center): only imported history can be removed again afterwards.",
                 "Import Data"))
        {
            return;
        }

        IsBusy = true;

        try
        {
            var result = await _api.CommitAsync(
                SelectedModule.Key, Path.GetFileName(SelectedFilePath!), _fileContent, Options());

            var text = $"Imported {result.Created} new, updated {result.Updated}, skipped {result.Skipped}, not imported {result.Failed}.";

            Show(result.FailureMessages.Count == 0
                ? text
                : text + " " + string.Join(" | ", result.FailureMessages),
                result.Failed > 0);

            if (result.Created + result.Updated > 0)
            {
                // The file is in - preview it again before importing it twice by mistake.
                ClearPreview();
                SelectedFilePath = null;
                _fileContent = null;

                if (IsHistorical)
                {
                    await LoadHistoryAsync();
                }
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

    /// <summary>Saves the Excel report for the last preview.</summary>
    [RelayCommand]
    private void SaveReport()
    {
        if (_preview is null || SelectedModule is null)
        {
            return;
        }

        var path = AskSavePath("Save import report", SafeName(SelectedModule.Title) + "-Import-Report.xlsx");

        if (path is null)
        {
            return;                               // the owner cancelled - don't write anything
        }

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

    // ---------- imported history ----------

    /// <summary>Lists the lines of the chosen imported invoice.</summary>
    private async Task LoadHistoryLinesAsync(HistoricalInvoiceDto? invoice)
    {
        HistoryLines.Clear();

        if (invoice is null)
        {
            return;
        }

        try
        {
            var lines = await _api.GetHistoricalInvoiceLinesAsync(HistoryIsSales, invoice.Id);

            if (!ReferenceEquals(invoice, SelectedHistoryInvoice))
            {
                return;                           // another invoice was chosen while these lines were loading
            }

            foreach (var line in lines)
            {
                HistoryLines.Add(line);
            }
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not load the history: " + ex.Message;
        }
    }

    /// <summary>Lists the imported invoices or ledger lines for the chosen period and search, and the import batches.</summary>
    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        try
        {
            HistoryInvoices.Clear();
            HistoryLedger.Clear();
            HistoryLines.Clear();

            if (ShowsHistoryLedger)
            {
                foreach (var entry in await _api.SearchHistoricalLedgerAsync(HistoryFrom, HistoryTo, HistorySearch))
                {
                    HistoryLedger.Add(entry);
                }
            }
            else
            {
                foreach (var invoice in await _api.SearchHistoricalInvoicesAsync(HistoryIsSales, HistoryFrom, HistoryTo, HistorySearch))
                {
                    HistoryInvoices.Add(invoice);
                }
            }

            HistoryBatches.Clear();

            foreach (var batch in await _api.GetHistoricalBatchesAsync())
            {
                HistoryBatches.Add(batch);
            }

            HistoryMessage = null;
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not load the history: " + ex.Message;
        }
    }

    /// <summary>Removes the chosen import batch's history, after asking.</summary>
    [RelayCommand]
    private async Task DeleteBatchAsync()
    {
        if (SelectedBatch is null)
        {
            return;
        }

        if (!_permissions.CanDelete(PermissionModule.DataMigration))
        {
            HistoryMessage = "You don't have permission to remove imported history.";
            return;
        }

        if (!Ask($"Remove import {SelectedBatch.BatchNo} ({SelectedBatch.Records} record(s))?\n\n" +
                 "This takes out only that imported history. Stock, balances and the accounts do not change.",
                 "Remove Import"))
        {
            return;
        }

        try
        {
            var removed = await _api.DeleteHistoricalBatchAsync(SelectedBatch.BatchNo);
            await LoadHistoryAsync();
            HistoryMessage = $"Removed {removed} record(s).";
        }
        catch (Exception ex)
        {
            HistoryMessage = "Could not remove this import: " + ex.Message;
        }
    }
}
