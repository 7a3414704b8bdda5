/*
 * Builds a monthly report package. The owner picks a month and year, which default to last month.
 * GenerateAsync fetches the PDF bytes from the API and keeps them in GeneratedPdf. SaveAs then
 * writes that same byte array to disk, or SendViaWhatsAppAsync passes it to the backend with a
 * phone number. Each command checks its own permission and inputs first and reports results and
 * errors through StatusMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Owner-facing monthly report package export: pick a month + year, generate the consolidated
/// PDF via the API, then either save it locally or send it straight to the owner's WhatsApp
/// through the backend.
/// </summary>
public partial class MonthlyReportPackageViewModel : ObservableObject
{
    private readonly IMonthlyReportPackageApiClient _packageApi;
    private readonly IWhatsAppApiClient _whatsAppApi;
    private readonly PermissionContext _permissions;

    [ObservableProperty] private int year;
    [ObservableProperty] private int month;
    [ObservableProperty] private byte[]? generatedPdf;
    [ObservableProperty] private string recipientPhoneNumber = string.Empty;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public MonthlyReportPackageViewModel(
        IMonthlyReportPackageApiClient packageApi,
        IWhatsAppApiClient whatsAppApi,
        PermissionContext permissions)
    {
        _packageApi = packageApi;
        _whatsAppApi = whatsAppApi;
        _permissions = permissions;

        // AddMonths rolls across the year boundary, so in January this selects December of the
        // previous year.
        var lastMonth = DateTime.Today.AddMonths(-1);
        Year = lastMonth.Year;
        Month = lastMonth.Month;
    }

    /// <summary>
    /// True only for a non-null, non-empty array. It has no notification of its own, so
    /// OnGeneratedPdfChanged raises it.
    /// </summary>
    public bool HasGeneratedPdf => GeneratedPdf is { Length: > 0 };

    partial void OnGeneratedPdfChanged(byte[]? value) => OnPropertyChanged(nameof(HasGeneratedPdf));

    [RelayCommand]
    private async Task GenerateAsync()
    {
        if (!_permissions.CanView(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to generate this report.";
            return;
        }
        if (Month is < 1 or > 12)
        {
            StatusMessage = "Month must be between 1 and 12.";
            return;
        }
        // Rejects out-of-range input before calling the API, which receives the year and month as
        // entered.
        if (Year is < 2000 or > 2100)
        {
            StatusMessage = "Enter a valid year.";
            return;
        }

        IsBusy = true;
        try
        {
            GeneratedPdf = await _packageApi.GenerateMonthlyPackageAsync(Year, Month);
            // Integer division truncates, so a 1,500-byte file reports 1 KB and anything under
            // 1,024 bytes reports 0 KB.
            StatusMessage = $"Report package generated - {GeneratedPdf.Length / 1024} KB.";
        }
        catch (Exception ex)
        {
            // On failure, any previously generated PDF stays in GeneratedPdf, because the
            // assignment happens only on success.
            StatusMessage = "Could not generate report: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SaveAs()
    {
        if (GeneratedPdf is null) return;
        // D2 pads the month, so month 3 appears as "03" in the suggested file name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = $"Monthly Report {Year}-{Month:D2}.pdf",
        };
        // A cancelled dialog returns without changing the status.
        if (dlg.ShowDialog() != true) return;
        try
        {
            File.WriteAllBytes(dlg.FileName, GeneratedPdf);
            StatusMessage = "Saved to " + dlg.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the file: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SendViaWhatsAppAsync()
    {
        // Sending needs export permission, which is separate from the view permission that
        // generation checks.
        if (!_permissions.CanExport(PermissionModule.Reports))
        {
            StatusMessage = "You don't have permission to send this report.";
            return;
        }
        if (GeneratedPdf is null)
        {
            StatusMessage = "Generate the report first.";
            return;
        }
        // Checked again because Month can be edited after generating, and the caption's DateTime
        // constructor throws for a month outside 1 to 12.
        if (Month is < 1 or > 12)
        {
            StatusMessage = "Month must be between 1 and 12.";
            return;
        }
        if (string.IsNullOrWhiteSpace(RecipientPhoneNumber))
        {
            StatusMessage = "Enter the owner's WhatsApp number (with country code) first.";
            return;
        }

        IsBusy = true;
        try
        {
            var filename = $"Monthly-Report-{Year}-{Month:D2}.pdf";
            var caption = $"Monthly Business Report - {new DateTime(Year, Month, 1):MMMM yyyy}";
            // The number is trimmed of surrounding whitespace, and the stored bytes are sent
            // unchanged.
            var notice = await _whatsAppApi.SendDocumentAsync(RecipientPhoneNumber.Trim(), GeneratedPdf, filename, caption);
            // Shows the backend's text as is when it is not null, and a generic success message
            // otherwise.
            StatusMessage = notice ?? "Sent successfully via WhatsApp.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not send via WhatsApp: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
