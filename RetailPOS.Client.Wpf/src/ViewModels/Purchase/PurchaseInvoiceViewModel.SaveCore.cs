/*
 * Validates the purchase invoice being edited and saves it, either as a new invoice or as a
 * replacement for the one being modified. Checks run in order, and the first failure sets
 * StatusMessage, bumps ShakeSignal and stops. A credit-limit prompt can also cancel the save. On
 * success the form is reset, supplier data and summaries are reloaded, the confirmation is shown
 * and the post-save print step runs. PrintA4InvoiceAsync prints a given row, or LastSavedInvoiceId
 * when no row is given.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Purchase;

public partial class PurchaseInvoiceViewModel : ObservableObject, IDisposable
{
    private async Task PrintA4InvoiceAsync(PurchaseInvoiceListItemDto? row)
    {
        // Uses the row's Id when a row is passed and otherwise the last saved invoice; if both are
        // null, nothing is printed.
        if ((row?.Id ?? LastSavedInvoiceId) is not { } invoiceId) return;
        // A print failure is reported in the status bar and not rethrown.
        try { await _a4Print.ShowPurchaseInvoiceAsync(invoiceId); } catch (Exception ex) { StatusMessage = $"A4 invoice could not be printed: {ex.Message}"; }
    }

    public async Task SaveCoreAsync()
    {
        if (BlockedWhileViewing()) return;
        // Adding permission is required even when modifying; modifying also needs edit permission,
        // checked next.
        if (!_permissions.CanAdd(PermissionModule.Purchases)) { StatusMessage = "You don't have permission to record purchases."; ShakeSignal++; return; }
        if (IsModifying && !_permissions.CanEdit(PermissionModule.Purchases)) { StatusMessage = "You don't have permission to modify purchases."; ShakeSignal++; return; }
        if (SelectedSupplier is null) { StatusMessage = $"Select a {SupplierLabel.ToLower()} before saving."; ShakeSignal++; return; }
        if (CartLines.Count == 0) { StatusMessage = "Add at least one item."; ShakeSignal++; return; }
        // The first offending line is the one named in the message, so only one bad line is
        // reported per attempt.
        var bad = CartLines.FirstOrDefault(l => l.Qty <= 0 || l.UnitCost < 0 || l.DiscountPct < 0 || l.DiscountPct > 100 || l.TaxPct < 0 || l.TaxPct > 100);
        if (bad is not null) { StatusMessage = $"\"{bad.ProductName}\" has an invalid quantity, cost, discount %, or tax % - quantity must be greater than zero, cost cannot be negative, and discount/tax % must be between 0 and 100."; ShakeSignal++; return; }
        if (OtherCharges < 0) { StatusMessage = "Other charges cannot be negative."; ShakeSignal++; return; }
        // A percent discount must lie in 0–100, while a fixed discount is capped at LinesNet; for
        // example, 150 against a LinesNet of 120 is rejected.
        if (BillDiscountInput < 0 || (BillDiscountIsPercent ? BillDiscountInput > 100 : BillDiscountInput > LinesNet)) { StatusMessage = BillDiscountIsPercent ? "The bill discount must be between 0 and 100 percent." : "The bill discount cannot be negative or more than the bill."; ShakeSignal++; return; }
        if (PaidAmount < 0) { StatusMessage = "Amount paid cannot be negative."; ShakeSignal++; return; }

        // When this returns false the save stops without a status message or shake, unlike the
        // checks above.
        if (!SplitStillValidOrAsked()) return;

        // Skipped when modifying or when the supplier's limit is zero; for example, a balance of
        // 800 plus 300 due gives 1,100, which exceeds a limit of 1,000 and prompts.
        if (SelectedSupplier is { CreditLimit: > 0 } supplier && !IsModifying)
        {
            var newBalance = SupplierBalance + DueAmount;
            if (newBalance > supplier.CreditLimit)
            {
                var choice = AppDialog.Show(
                    $"This purchase would put {supplier.Name}'s balance at {newBalance:N2}, over their credit limit of {supplier.CreditLimit:N2}. Continue anyway?",
                    "Over Credit Limit",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (choice != MessageBoxResult.Yes) { StatusMessage = "Save cancelled - over credit limit."; return; }
            }
        }

        IsBusy = true;
        try
        {
            var modifying = _modifying;
            // Falls back to warehouse 1 when none is selected; a modification keeps its own order
            // id over any selected purchase order.
            var dto = new CreatePurchaseInvoiceDto(
                SelectedSupplier.Id, SelectedWarehouse?.Id ?? 1, ReferenceNo, OtherCharges,
                PaidAmount, Notes, modifying?.OrderId ?? SelectedPurchaseOrder?.Id,
                CartLines.Select(l => new global::RetailPOS.Application.DTOs.PurchaseInvoiceLineInputDto(l.ProductId, l.UnitId, l.Qty, l.UnitCost, EffectiveDiscountPct(l), l.TaxPct,
                    string.IsNullOrWhiteSpace(l.BatchNo) ? null : l.BatchNo, l.ExpiryDate,
                    l.Gtin, l.SerialNumber)).ToList(),
                InvoiceDate: modifying?.PaymentDate,
                PaymentMode: Enum.Parse<PaymentMode>(SelectedPaymentMode),
                PaymentParts: PartsForSave,
                IsB2B: ShowB2BSwitch ? IsB2B : null,
                MoneyAccountId: BankChoice.IdFor(SelectedPaymentMode));

            PurchaseInvoiceResultDto result;
            if (modifying is { } target)
            {
                // Sends user id 0 when there is no session.
                result = await _purchaseApi.ReplaceInvoiceAsync(target.InvoiceId, dto, _session?.UserId ?? 0, target.Item3);
            }
            else
            {
                result = await _purchaseApi.CreateInvoiceAsync(dto);
            }

            LastSavedInvoiceId = result.Id;
            // Built before StartNewCore because the reset may clear the state these values
            // describe.
            var verb = modifying is { } m ? $"replaces {m.InvoiceNo}" : "";
            var message = $"Saved - {result.InvoiceNo}{(verb.Length == 0 ? "" : $" {verb}")}. Total: {Converters.CurrencyDisplay.Symbol} {result.TotalAmount:N2}, Due: {Converters.CurrencyDisplay.Symbol} {result.DueAmount:N2}.";
            await ForgetResumedDraftAsync();
            StartNewCore();
            // Read after the reset, so these calls use whichever supplier is still selected, or
            // null.
            await LoadSupplierBalanceAsync(SelectedSupplier?.Id);
            await LoadOpenOrdersAsync(SelectedSupplier?.Id);
            await RefreshNextInvoiceNoAsync();
            await LoadTodaySummaryAsync();
            // Assigned after the reset and reloads, so the confirmation is set after anything
            // those calls write.
            StatusMessage = message;
            await PrintAfterSaveAsync(result.Id);
        }
        catch (Exception ex)
        {
            // Prefers the message of the deepest inner exception, up to two levels down, over the
            // outer message.
            var detail = ex.InnerException?.InnerException?.Message ?? ex.InnerException?.Message ?? ex.Message;
            StatusMessage = $"Save failed: {detail}";
            ShakeSignal++;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
