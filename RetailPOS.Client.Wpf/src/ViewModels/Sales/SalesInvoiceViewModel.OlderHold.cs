using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Client.Wpf.Views.Sales;
using System.Windows;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel
{
    /// <summary>
    /// Parks the cart as a held sales invoice and resets the form; quotations and read-only viewing
    /// never hold, and each failed guard only sets a message and bumps ShakeSignal.
    /// </summary>
#if LEGACY_DUPLICATE // another version of the hold (DTO members RetailPOS.Application lacks); HoldSaleCoreAsync in SalesInvoiceViewModel.HoldAndScan.cs stands
    private async Task DocHoldAsync()
    {
        if (IsQuotationMode) return;
        if (BlockedWhileViewing()) return;
        // RBAC: requires Add permission on Sales
        if (!_permissions.CanAdd(PermissionModule.Sales))
        {
            StatusMessage = "You don't have permission to process sales.";
            ShakeSignal++;
            return;
        }
        // A hold is a real sales invoice state, so it needs the same open shift the
        // Sales Summary, Shift History and Cash Drawer read from.
        if (OpenShiftId is null)
        {
            StatusMessage = "No shift is open on this terminal. Open a shift before holding a sale.";
            ShakeSignal++;
            return;
        }
        if (CartLines.Count == 0)
        {
            StatusMessage = "Cart is empty - nothing to hold.";
            ShakeSignal++;
            return;
        }
        // Resolve a customer: use the selected one, otherwise fall back to the first option.
        var customerId = SelectedCustomer?.Id ?? CustomerOptions.FirstOrDefault()?.Id;
        if (customerId is null)
        {
            StatusMessage =
                "No customer available - use Reload to refresh the customer list before holding a sale.";
            ShakeSignal++;
            return;
        }
        IsBusy = true;
        try
        {
            // Warehouse and user fall back to id 1 when unset; the cheque amount is always zero
            // for a hold.
            var dto = new CreateSalesInvoiceDto(
                CustomerId: customerId.Value,
                WarehouseId: SelectedWarehouse?.Id ?? 1,
                ShiftId: OpenShiftId.Value,
                UserId: _session.UserId ?? 1,
                PriceLevelName: "Retail Price",
                OverallDiscountAmount: OverallDiscountAmount,
                PaymentMode: PaymentMode,
                ChequeAmount: decimal.Zero,
                Notes: Notes,
                Lines: CartLines.Select(l => new SalesInvoiceLineInputDto(
                    ProductId: l.ProductId,
                    ProductBatchId: l.ProductBatchId,
                    Qty: l.Qty,
                    UnitId: l.UnitId,
                    UnitPrice: l.UnitPrice,
                    DiscountPct: l.DiscountPct,
                    TaxPct: l.TaxPct)).ToList(),
                IsHold: true);
            _ = await _salesApi.CreateInvoiceAsync(dto);
            StatusMessage = "Order held. Resume it later from Hold Orders.";
            // The form is cleared only after the create call returns, so a failed hold keeps the
            // cart for another try.
            StartNewInvoice();
            // Refresh the held-order count and the next invoice number for the blank form.
            _ = RunExclusiveAsync(RefreshHeldOrderCountAsync);
            _ = RunExclusiveAsync(RefreshNextInvoiceNoAsync);
        }
        catch (Exception ex)
        {
            // Prefers the innermost message up to two levels deep, since the outer exception text
            // is often a generic wrapper.
            var rootMsg = ex.InnerException?.InnerException?.Message
                          ?? ex.InnerException?.Message
                          ?? ex.Message;
            StatusMessage = $"Could not hold this order: {rootMsg}";
            ShakeSignal++;
        }
        finally { IsBusy = false; }
    }
#endif
}
