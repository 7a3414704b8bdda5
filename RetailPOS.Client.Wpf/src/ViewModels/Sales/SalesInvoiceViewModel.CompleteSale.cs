/*
 * Finishes a checkout by running a chain of guard checks, then a stock check on each cart line,
 * then building a CreateSalesInvoiceDto from the cart and either completing a held order or
 * creating a new invoice. Once the server returns the saved invoice, each follow-up step runs
 * inside its own try block. These steps are prescription dispensing, quotation conversion, thermal
 * and A4 printing, and the WhatsApp/SMS receipt, and their failures become warnings appended to
 * the status line. Validation failures set StatusMessage and increment ShakeSignal. On success the
 * view model is reset through StartNewInvoice before two background refreshes are started.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Completes the sale: validates the cart, checks stock, submits the invoice, prints,
    /// sends the receipt message and resets for the next customer.
    /// </summary>
    private async Task CompleteSaleCoreAsync()
    {
        // Guards run in this order and each returns before IsBusy is set, so an early exit here
        // never toggles the busy flag; quotation mode skips every later check and saves a
        // quotation instead.
        if (BlockedWhileViewing()) return;
        if (Layout.IsCustomizing) return;
        if (IsQuotationMode) { await SaveQuotationCoreAsync(); return; }
        // Every failed guard increments ShakeSignal rather than setting it, so two identical
        // failures in a row still produce a changed value.
        if (!_permissions.CanAdd(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to process sales.";
            ShakeSignal++;
            return;
        }
        // Checked up front because the DTO later reads OpenShiftId.Value.
        if (OpenShiftId is null)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before processing sales.";
            ShakeSignal++;
            return;
        }
        if (CartLines.Count == 0)
        {
            StatusMessage = "Cart is empty.";
            ShakeSignal++;
            return;
        }
        // Checked up front because SelectedCustomer.Id, and later its Name for the receipt and
        // message, are read without null checks.
        if (SelectedCustomer is null)
        {
            StatusMessage = "Select a customer (or Walk-In Customer) before completing the sale.";
            ShakeSignal++;
            return;
        }

        // IsBusy is raised only after every guard passes, and the finally block clears it on every
        // exit from the try, including the stock and split-payment returns.
        IsBusy = true;
        try
        {
            // Stock-sufficiency pre-flight: every line is checked against its batch or warehouse stock.
            // The Automation.SkipRetailStockSufficiencyCheck setting lets a short sale through anyway.
            {
                var problems = new List<string>();
                foreach (var line in CartLines)
                {
                    // Batch-tracked lines are compared against that batch's stock; other lines are
                    // compared against product stock in the selected warehouse, falling back to
                    // warehouse id 1. Stock is fetched one awaited call per line.
                    decimal available;
                    if (line.ProductBatchId is { } batchId)
                    {
                        available = await _warehouseApi.GetBatchStockAsync(batchId);
                    }
                    else
                    {
                        available = await _warehouseApi.GetCurrentStockAsync(line.ProductId, SelectedWarehouse?.Id ?? 1);
                    }
                    // Example: a line with Qty 3 and 2.5 available adds "Name: selling 3.00 but
                    // only 2.50 available".
                    if (line.Qty > available)
                        problems.Add($"{line.ProductName}: selling {line.Qty:N2} but only {available:N2} available");
                }
                if (problems.Count > 0)
                {
                    // The setting is read only when there is a shortfall; the sale proceeds only
                    // if the value parses as true, so a missing, blank or unparseable value blocks
                    // it.
                    var skipStockCheck = await _settingsApi.GetValueAsync("Automation.SkipRetailStockSufficiencyCheck");
                    if (!(bool.TryParse(skipStockCheck, out var skip) && skip))
                    {
                        StatusMessage = "Not enough stock - " + string.Join("; ", problems)
                            + ". Adjust the quantity or remove the item before completing this sale.";
                        ShakeSignal++;
                        return;
                    }
                }
            }

            // Split payments must still add up to the net total; otherwise the cashier is asked for the parts again.
            if (PaymentMode == "Split" && !SplitPaymentText.StillFits(NetTotal, _splitParts, true)
                && !AskSplitParts())
                return;

            // The user id falls back to 1 when the session has none. IsB2B is sent only when the
            // switch is shown. PaymentParts is sent only for Split mode, and MoneyAccountId is
            // resolved from the payment mode.
            var dto = new CreateSalesInvoiceDto(
                SelectedCustomer.Id,
                SelectedWarehouse?.Id ?? 1,
                OpenShiftId.Value,
                _session.UserId ?? 1,
                PriceType: "Retail Price",
                DiscountAmount: OverallDiscountAmount,
                PaymentMode: PaymentMode,
                AmountPaid: CashReceived,
                Notes: Notes,
                Lines: CartLines.Select(l => new SalesInvoiceLineInputDto(
                    l.ProductId, l.ProductBatchId, l.Qty, l.UnitId, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
                IsB2B: ShowB2BSwitch ? IsB2B : null,
                PaymentParts: PaymentMode == "Split" ? _splitParts : null,
                MoneyAccountId: BankChoice.IdFor(PaymentMode));

            // Resuming a held order completes that parked invoice instead of opening a second one.
            var result = _resumingHeldInvoiceId is { } heldId
                ? await _salesApi.CompleteHeldOrderAsync(heldId, dto)
                : await _salesApi.CreateInvoiceAsync(dto);

            // Prescription linked to this sale: mark each flagged line dispensed. Best-effort —
            // the sale itself already succeeded.
            if (_linkedPrescriptionLines.Count > 0)
            {
                // Each line has its own try, so one failed dispense does not stop the remaining
                // lines; every call links to the saved invoice's Id.
                foreach (var (lineId, qty) in _linkedPrescriptionLines)
                {
                    try
                    {
                        await _prescriptionApi.MarkLineDispensedAsync(
                            new DispensePrescriptionLineDto(lineId, qty), result.Id);
                    }
                    catch { }
                }
            }

            // Recorded immediately after the save, before printing and messaging, so it holds the
            // new invoice even when later steps only warn.
            LastCompletedInvoiceId = result.Id;

            // Invoice from a quotation: mark the quotation converted. Best-effort -- the invoice
            // itself already saved by this point.
            if (_sourceQuotationId is int quotationId && _quotationApi is not null)
            {
                try { await _quotationApi.MarkConvertedAsync(quotationId, result.Id); }
                catch { }
                // Cleared whether MarkConvertedAsync succeeded or threw, so the next sale cannot
                // mark the same quotation again.
                _sourceQuotationId = null;
            }

            // Collects print failures; the thermal warning comes first and the A4 warning is
            // appended after a space.
            string? printWarnings = null;
            if (PrintOnPayThermal)
            {
                try
                {
                    // The receipt is built from the server's result rather than the cart, so
                    // totals, change, payment parts and batch details match what was saved; only
                    // the customer name comes from SelectedCustomer.
                    var printData = new ReceiptData(
                        result.InvoiceNo,
                        result.InvoiceDate,
                        SelectedCustomer.Name,
                        result.Lines.Select(l => new ReceiptLine(l.ProductName, l.Qty, l.UnitPrice, l.LineTotal,
                            l.BatchNo, l.ExpiryDate)).ToList(),
                        result.SubTotal,
                        result.DiscountAmount,
                        result.TaxAmount,
                        result.NetTotal,
                        result.AmountPaid,
                        result.ChangeGiven,
                        result.PaymentMode,
                        result.Id,
                        result.PaymentParts?.Select(p => new ReceiptPaymentPart(p.Mode, p.Amount)).ToList());
                    await _receiptPrinter.PrintReceiptAsync(printData);
                }
                catch (Exception ex)
                {
                    printWarnings = $"Receipt didn't print: {ex.Message}";
                }
            }
            if (PrintOnPayA4)
            {
                try
                {
                    await _a4Print.PrintSalesInvoiceAsync(result.Id);
                }
                catch (Exception ex)
                {
                    // Example: when both printers fail, the text reads "Receipt didn't print: X A4
                    // invoice didn't print: Y".
                    printWarnings = (printWarnings is null ? "" : printWarnings + " ")
                        + $"A4 invoice didn't print: {ex.Message}";
                }
            }

            // Auto thank-you message to the customer's mobile over WhatsApp and/or SMS.
            string? sendWarnings = null;
            // Runs only when at least one channel is switched on and the phone is not blank.
            if ((SendWhatsAppReceipt || SendSmsReceipt) && !string.IsNullOrWhiteSpace(CustomerPhoneForReceipt))
            {
                try
                {
                    // All three settings are fetched before either send, so an exception from any
                    // of them skips both channels and lands in the catch below.
                    var receiptTemplate = await _settingsApi.GetValueAsync("Sms.ReceiptTemplate");
                    var businessName = await _settingsApi.GetValueAsync("General.BusinessName");
                    var smsSettings = await _smsApi.GetSettingsAsync();
                    // A blank template or business name falls back to built-in defaults, and the
                    // sender label becomes empty when no SMS settings are returned.
                    if (string.IsNullOrWhiteSpace(receiptTemplate))
                        receiptTemplate = "{BusinessName}\nInvoice: {InvoiceNo}\nDate: {Date}\nAmount: {Amount}\nThank you for your purchase!";
                    if (string.IsNullOrWhiteSpace(businessName))
                        businessName = "QuadeLia Store";
                    var senderLabel = smsSettings?.SenderLabel ?? string.Empty;

                    // The date is formatted as dd MMM yyyy and the amount as the currency symbol
                    // plus NetTotal with two decimals and group separators.
                    var message = ReceiptMessageTemplate.Apply(receiptTemplate, new ReceiptMessageValues(
                        businessName, senderLabel, result.InvoiceNo,
                        result.InvoiceDate.ToString("dd MMM yyyy"),
                        $"{CurrencyDisplay.Symbol} {result.NetTotal:N2}", SelectedCustomer.Name));
                    if (SendWhatsAppReceipt)
                    {
                        // The send methods return an error string on failure; a null return counts
                        // as sent. An SMS error is appended after any WhatsApp warning with
                        // "Also,".
                        var waError = await _whatsAppApi.SendTextMessageAsync(CustomerPhoneForReceipt, message);
                        if (waError is not null) sendWarnings = "WhatsApp receipt not sent: " + waError;
                    }
                    if (SendSmsReceipt)
                    {
                        var smsError = await _smsApi.SendTextMessageAsync(CustomerPhoneForReceipt, message);
                        if (smsError is not null)
                            sendWarnings = sendWarnings is null ? "SMS receipt not sent: " + smsError : sendWarnings + " Also, SMS receipt not sent: " + smsError;
                    }
                }
                catch (Exception ex)
                {
                    // The invoice is already saved, so a failure here is a warning like the print
                    // ones, never a failed sale.
                    sendWarnings = (sendWarnings is null ? "" : sendWarnings + " ")
                        + $"Receipt message not sent: {ex.Message}";
                }
            }

            // Each non-null warning gets a leading space, so the tail follows the closing period
            // of the success sentence.
            var tail = (printWarnings is null ? "" : " " + printWarnings)
                     + (sendWarnings is null ? "" : " " + sendWarnings);
            // The change shown is the server's ChangeGiven, not a locally computed value.
            StatusMessage = $"Sale completed — Invoice {result.InvoiceNo}. Change due: {CurrencyDisplay.Symbol} {result.ChangeGiven:N2}.{tail}";

            // Reset for the next customer.
            StartNewInvoice();

            // Background refreshes -- neither one gates the cashier's return to the cart.
            _ = RunExclusiveAsync(LoadTodaySummaryAsync);
            // Both tasks are discarded and start only after StartNewInvoice has reset the screen.
            _ = RunExclusiveAsync(RefreshNextInvoiceNoAsync);
        }
        catch (Exception ex)
        {
            // Surface the innermost message (the database detail) rather than the outer wrapper's.
            var realMessage = ex.InnerException?.InnerException?.Message
                              ?? ex.InnerException?.Message
                              ?? ex.Message;
            // The message comes from at most two InnerException levels: the second level if
            // present, else the first, else the exception itself.
            StatusMessage = $"Sale failed: {realMessage}";
            ShakeSignal++;
        }
        finally
        {
            // Runs on success, on the early returns inside the try, and after the catch.
            IsBusy = false;
        }
    }
}
