/*
 * Drives a CSV product import in two steps. PreviewAsync reads the chosen file, has the import API
 * parse and validate it, and shows one row per result; ImportAsync sends the rows marked valid
 * back to the API to commit. Both run through RunExclusiveAsync, so they queue one after the other
 * and report failures in StatusMessage. The counts are raised by hand after each change to
 * PreviewRows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Products;

/// <summary>
/// Product import from a CSV file: pick the file, preview every row as the import service
/// validates it, then commit the valid rows. The template button saves the columns the parser
/// expects.
/// </summary>
public partial class ProductImportViewModel : ObservableObject
{
    private readonly IProductImportApiClient _api;
    private readonly PermissionContext _permissions;
    /// <summary>One operation at a time: a commit never overlaps a preview.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ObservableCollection<ProductImportPreviewRow> PreviewRows { get; } = new();

    [ObservableProperty] private string? filePath;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// These are computed on each read, and changes to PreviewRows do not raise them, so
    /// NotifyCounts must follow every change to the rows.
    /// </summary>
    public int ValidCount => PreviewRows.Count(r => r.IsValid);
    public int ErrorCount => PreviewRows.Count(r => r.IsError);
    public string SummaryText => $"{PreviewRows.Count} row(s): {ValidCount} valid, {ErrorCount} with errors";

    public ProductImportViewModel(IProductImportApiClient api, PermissionContext permissions)
    {
        _api = api;
        _permissions = permissions;
    }

    /// <summary>
    /// A second call waits for the first to finish rather than being dropped; any exception becomes
    /// the status text, and IsBusy is cleared either way.
    /// </summary>
    private async Task RunExclusiveAsync(Func<Task> work)
    {
        await _gate.WaitAsync();
        IsBusy = true;
        try { await work(); }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }
    }

    /// <summary>Asks for the CSV file and previews it.</summary>
    [RelayCommand]
    private Task BrowseAsync()
    {
        var dialog = new OpenFileDialog { Filter = "CSV files|*.csv|All files|*.*" };
        // Cancelling the dialog keeps the previous file and its preview.
        if (dialog.ShowDialog() != true) return Task.CompletedTask;
        FilePath = dialog.FileName;
        // PreviewAsync takes the gate itself, so Browse does not hold it while calling.
        return PreviewAsync();
    }

    [RelayCommand]
    private Task PreviewAsync() => RunExclusiveAsync(async () =>
    {
        // The old preview is cleared before the file is checked, so a missing file never leaves
        // the previous file's rows on screen.
        PreviewRows.Clear();
        NotifyCounts();
        if (string.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
        {
            StatusMessage = "Choose a CSV file to import.";
            return;
        }

        var csv = await File.ReadAllTextAsync(FilePath);
        foreach (var row in await _api.ParseAndValidateAsync(csv))
            PreviewRows.Add(new ProductImportPreviewRow(row));
        NotifyCounts();
        StatusMessage = SummaryText;
    });

    /// <summary>Imports the rows that passed validation; rows with errors stay behind.</summary>
    [RelayCommand]
    private Task ImportAsync() => RunExclusiveAsync(async () =>
    {
        if (!_permissions.CanAdd(PermissionModule.Products))
        {
            StatusMessage = "You don't have permission to add products.";
            return;
        }

        // Only the parsed rows behind valid previews are sent; rows with errors are left out
        // rather than failing the whole commit.
        var rows = PreviewRows.Where(r => r.IsValid).Select(r => r.Dto.Row).ToList();
        if (rows.Count == 0)
        {
            StatusMessage = "No valid rows to import.";
            return;
        }

        var result = await _api.CommitAsync(rows);
        StatusMessage = $"Imported {result.Imported}, failed {result.Failed}."
                        + (result.FailureMessages.Count > 0 ? " " + string.Join("; ", result.FailureMessages) : "");
        // The preview is emptied after the commit, so the same rows cannot be imported a second
        // time without a fresh preview.
        PreviewRows.Clear();
        NotifyCounts();
    });

    /// <summary>Saves the template CSV with the expected columns.</summary>
    [RelayCommand]
    private void SaveTemplate()
    {
        var dialog = new SaveFileDialog { Filter = "CSV files|*.csv", FileName = "products-template.csv" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, _api.BuildTemplateCsv());
        StatusMessage = "Template saved to " + dialog.FileName;
    }

    private void NotifyCounts()
    {
        OnPropertyChanged(nameof(ValidCount));
        OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(SummaryText));
    }
}
