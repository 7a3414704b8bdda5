/*
 * Backs the sales history screen: it searches invoices by date range and text, loads the selected
 * invoice's detail, reprints its receipt, voids it after a reason prompt, and texts the bill to
 * the customer. Every operation that calls an API (the constructor's first search, detail loads,
 * search, reprint, void and SMS) runs through RunExclusiveAsync, so no two of them ever run at the
 * same time. Selecting a row queues a detail load, and that load refreshes CanVoidSelectedInvoice.
 * Outcomes are shown through StatusMessage, and rejections also bump ShakeSignal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports
{
    /// <summary>
    /// Sales History: search a date range + invoice number/customer, open an invoice to see its
    /// lines/payments, and reprint the receipt using the same <see cref="IReceiptPrinter"/> the POS
    /// screen uses (so reprints match the original receipt).
    /// </summary>
    public partial class SalesHistoryViewModel : ObservableObject
    {
        private readonly ISalesApiClient _salesApi;
        private readonly IReceiptPrinter _receiptPrinter;
        private readonly PermissionContext _permissions;
        private readonly UserSessionService _session;
        private readonly ICustomerApiClient _customerApi;
        private readonly ISmsApiClient _smsApi;
        /// <summary>
        /// A semaphore with one slot and a maximum of one, so at most one gated operation holds it
        /// at a time and the others wait in WaitAsync.
        /// </summary>
        private readonly SemaphoreSlim _dbGate = new(1, 1);

        [ObservableProperty] private DateTime fromDate;
        [ObservableProperty] private DateTime toDate;
        [ObservableProperty] private string? searchText;

        public ObservableCollection<SalesInvoiceListItemDto> Results { get; } = new();

        [ObservableProperty] private SalesInvoiceListItemDto? selectedInvoice;
        [ObservableProperty] private SalesInvoiceResultDto? selectedInvoiceDetail;
        [ObservableProperty] private string? statusMessage;
        [ObservableProperty] private bool isBusy;
        /// <summary>
        /// Only ever incremented, so each rejection yields a new value and raises a property
        /// change, even when the same message repeats.
        /// </summary>
        [ObservableProperty] private int shakeSignal;

        // --- Void a sale (R5-t2) ---
        /// <summary>True while the inline "Enter a reason to void" prompt is showing.</summary>
        [ObservableProperty] private bool isVoidPromptOpen;
        /// <summary>
        /// Cleared each time the prompt opens, so a reason typed for an earlier invoice is not
        /// reused.
        /// </summary>
        [ObservableProperty] private string voidReasonInput = string.Empty;

        public SalesHistoryViewModel(ISalesApiClient salesApi, IReceiptPrinter receiptPrinter, PermissionContext permissions, UserSessionService session, ICustomerApiClient customerApi, ISmsApiClient smsApi)
        {
            _salesApi = salesApi;
            _receiptPrinter = receiptPrinter;
            _customerApi = customerApi;
            _smsApi = smsApi;
            _permissions = permissions;
            _session = session;
            // Both dates default to today, and an equal From and To passes the date check in
            // SearchCoreAsync.
            FromDate = DateTime.Today;
            ToDate = DateTime.Today;
            // Fire-and-forget initial search; SearchCoreAsync catches its own API failures and
            // reports them through StatusMessage.
            _ = RunExclusiveAsync(SearchCoreAsync);
        }

        /// <summary>
        /// Releases the gate in finally so a throwing operation cannot leave it held. The gate is
        /// not reentrant: calling this from inside a gated operation would wait forever, which is
        /// why ConfirmVoidCoreAsync calls SearchCoreAsync directly.
        /// </summary>
        private async Task RunExclusiveAsync(Func<Task> operation)
        {
            await _dbGate.WaitAsync();
            try { await operation(); }
            finally { _dbGate.Release(); }
        }

        /// <summary>A void is only meaningful for an invoice that wasn't already voided, and voiding needs
        /// "manager-level" permission (delete rights on Sales).</summary>
        public bool CanVoidSelectedInvoice
            => SelectedInvoiceDetail is not null
               && SelectedInvoiceDetail.Status == "Completed"
               && _permissions.CanDelete(PermissionModule.Sales);

        /// <summary>
        /// Runs on every selection change, including a change to null, and the load waits behind
        /// any operation already holding the gate.
        /// </summary>
        partial void OnSelectedInvoiceChanged(SalesInvoiceListItemDto? value)
        {
            _ = RunExclusiveAsync(LoadDetailAsync);
        }

        private async Task LoadDetailAsync()
        {
            try
            {
                // Reads SelectedInvoice when the load actually runs rather than when it was
                // queued, so after quick successive clicks each queued load fetches the latest
                // selection.
                SelectedInvoiceDetail = SelectedInvoice is null ? null : await _salesApi.GetByIdAsync(SelectedInvoice.Id);
            }
            catch (Exception ex)
            {
                SelectedInvoiceDetail = null;
                StatusMessage = $"Failed to load invoice detail: {ex.Message}";
            }
            finally
            {
                // Placed in finally so the void availability is re-evaluated after a success, a
                // cleared selection or a failure alike.
                OnPropertyChanged(nameof(CanVoidSelectedInvoice));
            }
        }

        [RelayCommand]
        private Task SearchAsync() => RunExclusiveAsync(SearchCoreAsync);

        private async Task SearchCoreAsync()
        {
            // Both early exits clear Results so rows from an earlier search are not left on screen
            // next to the message.
            if (!_permissions.CanView(PermissionModule.SalesHistory))
            {
                StatusMessage = "You don't have permission to view sales history.";
                Results.Clear();
                return;
            }
            // With From on the 10th and To on the 9th, no request is sent and the grid is emptied.
            if (FromDate > ToDate)
            {
                StatusMessage = "'From' date is after 'To' date - swap them to see results.";
                Results.Clear();
                return;
            }

            IsBusy = true;
            try
            {
                // Whitespace-only search text is sent as null, so only the date range filters.
                var found = await _salesApi.SearchInvoicesAsync(FromDate, ToDate, string.IsNullOrWhiteSpace(SearchText) ? null : SearchText);
                Results.Clear();
                foreach (var inv in found) Results.Add(inv);
                // The extra note appears only when exactly 500 rows come back: 500 gives "500
                // invoice(s) found. (showing the first 500 ...)", while 499 gives just the count.
                StatusMessage = found.Count == 0 ? "No invoices found for this search." : $"{found.Count} invoice(s) found." + (found.Count == 500 ? " (showing the first 500 - narrow your date range for a complete list)" : "");
            }
            catch (Exception ex)
            {
                Results.Clear();
                StatusMessage = $"Search failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private Task ReprintAsync() => RunExclusiveAsync(ReprintCoreAsync);

        private async Task ReprintCoreAsync()
        {
            // Reprint checks print rights on SalesHistory, whereas SendSmsCoreAsync checks print
            // rights on Sales.
            if (!_permissions.CanPrint(PermissionModule.SalesHistory))
            {
                StatusMessage = "You don't have permission to reprint receipts.";
                return;
            }
            if (SelectedInvoiceDetail is null)
            {
                StatusMessage = "Select an invoice first.";
                return;
            }

            var invoice = SelectedInvoiceDetail;
            // A voided invoice must not be reprinted as if it were still a valid, paid receipt.
            if (invoice.Status != "Completed")
            {
                // Reached for any Status other than the exact string Completed.
                StatusMessage = "This invoice was voided - it can't be reprinted as a valid receipt.";
                return;
            }
            // Maps the loaded detail field by field into the printer's receipt model. PaymentParts
            // stays null when the invoice has none, because of the null-conditional select.
            var data = new ReceiptData(
                InvoiceNo: invoice.InvoiceNo,
                InvoiceDate: invoice.InvoiceDate,
                CustomerName: invoice.CustomerName,
                Lines: invoice.Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal, l.BatchNo, l.ExpiryDate)).ToList(),
                SubTotal: invoice.SubTotal,
                Discount: invoice.DiscountAmount,
                Tax: invoice.TaxAmount,
                NetTotal: invoice.NetTotal,
                AmountPaid: invoice.AmountPaid,
                Change: invoice.ChangeGiven,
                PaymentMode: invoice.PaymentMode,
                SalesInvoiceId: invoice.Id,
                PaymentParts: invoice.PaymentParts?.Select(p => new ReceiptPaymentPart(p.Mode, p.Amount)).ToList());

            try
            {
                // Printer exceptions are caught below and reported as a status message instead of
                // escaping the gated operation.
                await _receiptPrinter.PrintReceiptAsync(data);
                StatusMessage = $"Reprinted {invoice.InvoiceNo}.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Reprint failed: {ex.Message}";
            }
        }

        [RelayCommand]
        private void OpenVoidPrompt()
        {
            // The message is chosen in order: no detail, then a non-Completed status, then missing
            // rights. For example, a Completed invoice viewed by a user without Sales delete
            // rights gets the manager message.
            if (!CanVoidSelectedInvoice)
            {
                // Not voidable for the usual reason — nudge the operator, same shake feedback as other gated actions.
                StatusMessage = SelectedInvoiceDetail is null
                    ? "Select an invoice first."
                    : SelectedInvoiceDetail.Status != "Completed"
                        ? $"Only a Completed sale can be voided — this one is {SelectedInvoiceDetail.Status}."
                        : "Voiding a sale needs a manager (someone with delete rights on Sales).";
                ShakeSignal++;
                return;
            }
            VoidReasonInput = string.Empty;
            IsVoidPromptOpen = true;
        }

        [RelayCommand]
        private void CancelVoidPrompt() => IsVoidPromptOpen = false;

        [RelayCommand]
        private Task ConfirmVoidAsync() => RunExclusiveAsync(ConfirmVoidCoreAsync);

        private async Task ConfirmVoidCoreAsync()
        {
            // Returns silently without a message when no invoice is loaded.
            if (SelectedInvoiceDetail is null) return;
            // A reason made only of whitespace is treated the same as an empty one.
            if (string.IsNullOrWhiteSpace(VoidReasonInput))
            {
                StatusMessage = "A reason is required to void this sale.";
                ShakeSignal++;
                return;
            }

            IsBusy = true;
            try
            {
                // When the session has no user id, GetValueOrDefault passes the default value of
                // that id type.
                var voided = await _salesApi.VoidInvoiceAsync(SelectedInvoiceDetail.Id, _session.UserId.GetValueOrDefault(), VoidReasonInput);
                // The invoice returned by the API replaces the detail, so its Status, and
                // therefore CanVoidSelectedInvoice, reflect the result of the void.
                SelectedInvoiceDetail = voided;
                IsVoidPromptOpen = false;
                StatusMessage = $"Voided {voided.InvoiceNo}.";
                // SearchCoreAsync is awaited directly because this method already holds the gate.
                // It reruns with the current dates and text, and its own status text replaces the
                // "Voided" message.
                OnPropertyChanged(nameof(CanVoidSelectedInvoice));
                // Refresh the results grid so its Status column shows Voided without a manual Search.
                await SearchCoreAsync();
            }
            catch (Exception ex)
            {
                // Not reached by a failed refresh search, since SearchCoreAsync catches its own
                // exceptions.
                StatusMessage = $"Void failed: {ex.Message}";
                ShakeSignal++;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sends the selected invoice's receipt to that invoice's own customer's saved phone number as an SMS — the
        /// staff's way of sending a customer their bill after the fact (e.g. they walked away without one, or lost it).
        /// Builds the one-line bill summary with <see cref="SmsMessageComposer.SalesBill"/> on the client before
        /// sending it once. Needs Sales CanPrint rights and a phone number on the customer record.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private Task SendSmsAsync() => RunExclusiveAsync(SendSmsCoreAsync);

        private async Task SendSmsCoreAsync()
        {
            // Uses Sales print rights, not the SalesHistory rights that reprinting uses.
            if (!_permissions.CanPrint(PermissionModule.Sales))
            {
                StatusMessage = "You don't have permission to send SMS receipts.";
                ShakeSignal++;
                return;
            }
            if (SelectedInvoiceDetail is null)
            {
                StatusMessage = "Select an invoice first.";
                ShakeSignal++;
                return;
            }

            IsBusy = true;
            try
            {
                // Fetch the customer at action time, not every time an invoice is selected.
                var customer = await _customerApi.GetByIdAsync(SelectedInvoiceDetail.CustomerId);
                // A missing customer and a blank phone both stop here; the return runs the
                // finally, so IsBusy is still reset.
                if (string.IsNullOrWhiteSpace(customer?.Phone))
                {
                    StatusMessage = $"{SelectedInvoiceDetail.CustomerName} has no phone number on file.";
                    ShakeSignal++;
                    return;
                }

                // The sender label comes from the shop's SMS settings, same source the composer expects.
                var settings = await _smsApi.GetSettingsAsync();
                // Captured once so the composed message and the success text use the same invoice.
                var invoice = SelectedInvoiceDetail;
                // A null settings result falls back to an empty sender label rather than failing.
                var message = SmsMessageComposer.SalesBill(
                    settings?.SenderLabel ?? string.Empty,
                    invoice.CustomerName, invoice.InvoiceNo, invoice.InvoiceDate, invoice.Lines.Count,
                    invoice.NetTotal, invoice.DiscountAmount, invoice.TaxAmount);

                // The null-forgiving operators rest on the phone check above. A null result means
                // success, and any other string is shown to the user as the error.
                var error = await _smsApi.SendTextMessageAsync(customer!.Phone!, message);
                if (error is not null)
                {
                    StatusMessage = error;
                    ShakeSignal++;
                }
                else
                {
                    StatusMessage = $"SMS sent to {invoice.CustomerName}.";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to send SMS: {ex.Message}";
                ShakeSignal++;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
