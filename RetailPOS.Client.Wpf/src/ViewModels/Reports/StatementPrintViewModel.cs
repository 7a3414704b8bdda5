/*
 * Builds a print preview for one statement kind over a date range. RefreshAsync loads the shop
 * name once, then fetches print data for the selected pattern through the caller's exclusive-run
 * delegate and stores it in _data. RenderPreview combines that data with a request built from the
 * current layout, text direction and labels, and turns the result into page images. Print and Save
 * PDF reuse the same data and request, and do nothing until a refresh has loaded data. A pattern
 * change starts a new fetch; a layout change only re-renders.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Print preview of one statement over a period: the server flattens the tree into the chosen
/// pattern, the preview shows its rendered pages, and Print / Save PDF hand on the same layout.
/// </summary>
public partial class StatementPrintViewModel : ObservableObject
{
    private readonly IFinancialReportApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly LocalizationService _loc;
    /// <summary>
    /// The caller supplies this wrapper. RefreshAsync passes it the fetch as a delegate and awaits
    /// the task it returns.
    /// </summary>
    private readonly Func<Func<Task>, Task> _runExclusive;
    /// <summary>
    /// Null until the first successful fetch, and render, print and save all return early while it
    /// is null. A fetch that throws leaves the previous data in place.
    /// </summary>
    private StatementPrintDataDto? _data;
    private string? _shopName;

    public StatementPrintViewModel(
        StatementKind kind, IFinancialReportApiClient api, ISystemSettingsApiClient settings,
        LocalizationService loc, DateTime fromDate, DateTime toDate,
        Func<Func<Task>, Task> runExclusive, int scopeId = 0)
    {
        Kind = kind;
        _api = api;
        _settings = settings;
        _loc = loc;
        FromDate = fromDate;
        ToDate = toDate;
        _runExclusive = runExclusive;
        // Defaults to 0 and is passed to the server unchanged on every fetch.
        ScopeId = scopeId;
    }

    public StatementKind Kind { get; }
    public DateTime FromDate { get; }
    public DateTime ToDate { get; }
    public int ScopeId { get; }
    public string Title => StatementLabels.Title(_loc, Kind);

    public IReadOnlyList<StatementPrintPattern> Patterns { get; } = Enum.GetValues<StatementPrintPattern>();
    public IReadOnlyList<StatementPrintLayout> Layouts { get; } = Enum.GetValues<StatementPrintLayout>();

    [ObservableProperty] private StatementPrintPattern selectedPattern = StatementPrintPattern.WithAccounts;
    [ObservableProperty] private StatementPrintLayout selectedLayout = StatementPrintLayout.TopBottom;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? statusMessage;

    /// <summary>The rendered pages of the preview, one image a page.</summary>
    public ObservableCollection<BitmapSource> Pages { get; } = [];

    // A new pattern changes what the server sends; a new layout only re-renders the same data.
    partial void OnSelectedPatternChanged(StatementPrintPattern value) => _ = RefreshAsync();
    /// <summary>
    /// Before the first fetch, RenderPreview returns at once, so a layout change then has no
    /// visible effect.
    /// </summary>
    partial void OnSelectedLayoutChanged(StatementPrintLayout value) => RenderPreview();

    /// <summary>Fetches the print data for the chosen pattern and renders the preview.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Reset in finally, so the busy flag clears even when the fetch throws.
        IsBusy = true;
        try
        {
            // Both branches below set a string, so the settings lookup runs at most once for each
            // view model, even when it fails.
            if (_shopName is null)
            {
                try { _shopName = await _settings.GetValueAsync("General.BusinessName") ?? string.Empty; }
                catch { _shopName = string.Empty; /* the statement prints without a shop name */ }
            }
            // The pattern is captured before the await, so this fetch keeps the value it started
            // with. A later change fires its own refresh.
            var pattern = SelectedPattern;
            await _runExclusive(async () =>
                _data = await _api.GetStatementPrintDataAsync(Kind, FromDate, ToDate, pattern, ScopeId));
            // Reached only after a successful fetch. A throwing fetch skips it and keeps the old
            // pages.
            RenderPreview();
        }
        catch (Exception ex)
        {
            // Only a later successful render or print clears this message.
            StatusMessage = "Failed to load report: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Built fresh on each call from the current layout, direction, shop name and labels, so
    /// preview, print and PDF all follow the choices in effect at that moment.
    /// </summary>
    private StatementPrintRequestDto Request()
    {
        var request = new StatementPrintRequestDto
        {
            ShopName = _shopName ?? string.Empty,
            RightToLeft = _loc.IsRightToLeft,
            Layout = SelectedLayout
        };
        // If AllKeys also contains "Title", the loop below overwrites this entry.
        request.Labels["Title"] = Title;
        foreach (var key in StatementLabels.AllKeys)
            request.Labels[key] = StatementLabels.Caption(_loc, key, key);
        return request;
    }

    private void RenderPreview()
    {
        if (_data is null) return;
        try
        {
            // The collection is cleared first, so a render that throws partway keeps only the
            // pages added before the failure.
            Pages.Clear();
            foreach (var png in _api.RenderStatementPreview(_data, Request()))
            {
                using var stream = new MemoryStream(png);
                // OnLoad decodes the whole image while the stream is still open, so the using
                // block can dispose the stream straight after.
                var page = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Frozen bitmaps are read-only and can be used from any thread.
                page.Freeze();
                Pages.Add(page);
            }
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to render the preview: " + ex.Message;
        }
    }

    /// <summary>
    /// Gives Title-yyyyMMdd-yyyyMMdd, with '/', '\', ':' and '&amp;' turned into hyphens; for
    /// example, a title "A/B" starts the name "A-B-".
    /// </summary>
    private string FileBase() => $"{Title}-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}"
        .Replace('/', '-').Replace('\\', '-').Replace(':', '-').Replace('&', '-');

    /// <summary>Opens the statement PDF in the system's viewer, from which it prints.</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        if (_data is null) return;
        try
        {
            // The path is fixed for each title and period, so printing the same statement again
            // overwrites the earlier file.
            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports", FileBase() + ".pdf");
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, _api.RenderStatementPdf(_data, Request()));
            // Shell execution opens the PDF with the default application for .pdf files rather
            // than trying to run the file itself.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Printing failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks for a target file first. A cancelled dialog returns without touching the status.
    /// </summary>
    [RelayCommand]
    private async Task SavePdfAsync()
    {
        if (_data is null) return;
        var dialog = new SaveFileDialog { Filter = "PDF Document (*.pdf)|*.pdf", FileName = FileBase() + ".pdf" };
        // ShowDialog returns a nullable bool, and both false and null count as cancel.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Rendered from the same data and current request as the preview, so the file matches
            // the chosen layout.
            await File.WriteAllBytesAsync(dialog.FileName, _api.RenderStatementPdf(_data, Request()));
            StatusMessage = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the file: " + ex.Message;
        }
    }
}
