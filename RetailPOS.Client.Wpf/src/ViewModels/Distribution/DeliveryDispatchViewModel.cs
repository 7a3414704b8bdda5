using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Distribution;

/// <summary>
/// Backs the Delivery Dispatch screen (<c>DeliveryDispatchWindow.xaml</c>).
/// Manager-facing view: assign a pending distribution order to a free driver
/// from a dropdown, see active deliveries, and mark a delivery Failed.
///
/// Also exposes the A4 delivery note for distribution invoices
/// through <see cref="IA4InvoicePrintService"/>.
/// </summary>
public partial class DeliveryDispatchViewModel : ObservableObject
{
    private readonly IDeliveryApiClient _deliveryApi;
    private readonly PermissionContext _permissions;
    // Optional so existing code/tests that construct this view
    // model without an A4 print service still work - the delivery note
    // button is simply inert in that case.
    private readonly IA4InvoicePrintService? _a4Print;

    public ObservableCollection<DeliveryDriverOptionDto> Drivers { get; } = new();
    public ObservableCollection<PendingDeliveryRowViewModel> PendingDeliveries { get; } = new();
    public ObservableCollection<DeliveryResultDto> ActiveDeliveries { get; } = new();

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int shakeSignal;

    [ObservableProperty] private bool isFailPromptOpen;
    [ObservableProperty] private string failReasonInput = string.Empty;
    private int? _pendingFailDeliveryId;

    public DeliveryDispatchViewModel(
        IDeliveryApiClient deliveryApi,
        PermissionContext permissions,
        IA4InvoicePrintService? a4Print = null)
    {
        _deliveryApi = deliveryApi;
        _permissions = permissions;
        _a4Print = a4Print;
        // Fire-and-forget: the constructor cannot await, so the first load runs in the background
        // and any exception it throws is not observed here.
        _ = LoadAsync();
    }

    /// <summary>
    /// Shows the delivery note for the row's invoice.
    /// Accepts either a <see cref="PendingDeliveryRowViewModel"/> or a
    /// <see cref="DeliveryResultDto"/>, so it can be bound from both the
    /// pending and active grids with one shared command. No-op for a
    /// row with no invoice, so a misclick stays harmless.
    /// </summary>
    [RelayCommand]
    private async Task PrintDeliveryNoteAsync(object? row)
    {
        // A row of any other type, or null, maps to 0, which the guard below treats as "nothing to
        // print".
        int invoiceId = row switch
        {
            PendingDeliveryRowViewModel pending => pending.Order.SalesInvoiceId,
            DeliveryResultDto result            => result.SalesInvoiceId,
            _                                   => 0
        };
        // Skipped both when there is no invoice and when no A4 print service was supplied, so the
        // button does nothing rather than throwing.
        if (invoiceId == 0 || _a4Print == null) return;
        try
        {
            await _a4Print.ShowDeliveryNoteAsync(invoiceId);
        }
        catch (Exception ex)
        {
            // Print errors are shown in the status line instead of propagating out of the command.
            StatusMessage = "The delivery note could not be printed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // LoadAsync sets IsBusy false in its own finally, so when called from Assign or
        // ConfirmFail it clears the caller's busy flag before that caller's finally runs.
        IsBusy = true;
        try
        {
            var drivers = await _deliveryApi.GetDriversAsync();
            Drivers.Clear();
            foreach (var driver in drivers) Drivers.Add(driver);

            // The three lists are fetched one after another; if a later call throws, the earlier
            // collections already hold fresh data while the rest keep their old contents.
            var pending = await _deliveryApi.GetPendingDeliveriesAsync();
            PendingDeliveries.Clear();
            foreach (var order in pending) PendingDeliveries.Add(new PendingDeliveryRowViewModel(order));

            var active = await _deliveryApi.GetActiveDeliveriesAsync();
            ActiveDeliveries.Clear();
            foreach (var delivery in active) ActiveDeliveries.Add(delivery);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AssignAsync(PendingDeliveryRowViewModel row)
    {
        // Permission is checked before the driver selection, so a user without edit rights gets no
        // shake, only the message.
        if (!_permissions.CanEdit(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to assign deliveries.";
            return;
        }

        if (row.SelectedDriver is null)
        {
            StatusMessage = "Pick a driver first.";
            // Incremented rather than set so every rejection changes the value and the view can
            // react again.
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            await _deliveryApi.AssignDeliveryAsync(row.Order.SalesInvoiceId, row.SelectedDriver.Id);
            StatusMessage = $"Assigned {row.Order.InvoiceNo} to {row.SelectedDriver.Name}.";
            // Reloaded so the assigned order leaves the pending grid and appears among active
            // deliveries.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Assignment failed: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenFailPrompt(DeliveryResultDto delivery)
    {
        // Remembers which delivery the prompt belongs to, since ConfirmFail takes no argument.
        _pendingFailDeliveryId = delivery.Id;
        FailReasonInput = string.Empty;
        IsFailPromptOpen = true;
    }

    [RelayCommand]
    private void CancelFailPrompt()
    {
        IsFailPromptOpen = false;
        _pendingFailDeliveryId = null;
    }

    [RelayCommand]
    private async Task ConfirmFailAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.Distribution))
        {
            StatusMessage = "You don't have permission to update deliveries.";
            return;
        }
        // Returns silently when no prompt was opened or it was cancelled.
        if (_pendingFailDeliveryId == null) return;
        // Whitespace-only reasons count as empty; the text is sent as typed, without trimming.
        if (string.IsNullOrWhiteSpace(FailReasonInput))
        {
            StatusMessage = "A reason is required to mark a delivery as failed.";
            ShakeSignal++;
            return;
        }

        IsBusy = true;
        try
        {
            await _deliveryApi.MarkFailedAsync(_pendingFailDeliveryId.Value, FailReasonInput);
            // The prompt stays open on failure so the reason can be corrected and retried.
            IsFailPromptOpen = false;
            _pendingFailDeliveryId = null;
            StatusMessage = "Delivery marked as failed.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to update: " + ex.Message;
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
