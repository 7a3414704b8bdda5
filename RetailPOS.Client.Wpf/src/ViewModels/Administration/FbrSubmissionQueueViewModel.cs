/*
 * Shows the invoices FBR has not yet accepted and lets the user resubmit one. LoadAsync is bound
 * as a command and is also started by the constructor without being awaited. It replaces the
 * contents of Items with the API's pending and failed list. RetryAsync checks the edit permission,
 * asks the API to resubmit a single item, reloads the list and then reports the outcome in
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class FbrSubmissionQueueViewModel : ObservableObject
{
    private readonly IFbrApiClient _fbrApi;
    private readonly PermissionContext _permissions;

    public ObservableCollection<FbrSubmissionQueueItemDto> Items { get; } = new();

    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;

    public FbrSubmissionQueueViewModel(IFbrApiClient fbrApi, PermissionContext permissions)
    {
        _fbrApi = fbrApi;
        _permissions = permissions;
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var items = await _fbrApi.GetPendingAndFailedAsync();
            // Items is cleared and refilled in place rather than replaced, so the grid bound to it
            // keeps its binding. Because this only runs after the fetch succeeds, a failed load
            // leaves the previous rows showing.
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            // Setting null on a non-empty list clears any earlier error or retry message.
            StatusMessage = items.Count == 0
                ? "Nothing pending - every invoice has been reported to FBR successfully."
                : null;
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Could not load the FBR submission queue: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RetryAsync(FbrSubmissionQueueItemDto item)
    {
        if (!_permissions.CanEdit(PermissionModule.SystemSettings))
        {
            StatusMessage = "You don't have permission to retry FBR submissions.";
            return;
        }

        IsBusy = true;
        try
        {
            // A non-null return is FBR's invoice number and means the retry succeeded; null means
            // the resubmission failed again.
            var invoiceNo = await _fbrApi.RetrySubmissionAsync(item.Id);
            // The reload sets IsBusy false in its own finally, so the screen is briefly not busy
            // before this method's finally runs. It runs before the outcome is shown, because it
            // writes its own status message.
            await LoadAsync();
            StatusMessage = invoiceNo is not null
                ? $"Invoice {item.InvoiceNo} reported successfully - FBR invoice number {invoiceNo}."
                : "Invoice " + item.InvoiceNo + " still failed. Check the error message and try again.";
        }
        catch (System.Exception ex)
        {
            StatusMessage = "Retry for invoice " + item.InvoiceNo + " failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
