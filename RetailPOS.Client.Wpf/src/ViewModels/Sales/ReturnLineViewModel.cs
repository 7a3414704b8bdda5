using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Client.Wpf.Views.Sales;
using System.Windows;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

/// <summary>
/// One invoice line in the Sales Return form. Qty capping is enforced at the WPF
/// level so the user can't type a number they can't refund.
/// </summary>
public partial class ReturnLineViewModel : ObservableObject
{
    public int SalesInvoiceLineId { get; init; }
    public string ProductName { get; init; } = string.Empty;

    /// <summary>What the customer originally got - the hard upper bound for the return.</summary>
    public decimal SoldQty { get; init; }

    /// <summary>Already returned against this line in earlier refunds; reduces the cap.</summary>
    public decimal AlreadyReturnedQty { get; init; }

    public string UnitAbbreviation { get; init; } = string.Empty;
    public decimal UnitPrice { get; init; }
    public decimal TaxPct { get; init; }
    public decimal RefundRate { get; init; }

    /// <summary>Most that may still be returned: SoldQty minus AlreadyReturnedQty.</summary>
    public decimal MaxReturnable => SoldQty - AlreadyReturnedQty;

    /// <summary>How much of the sale this terminal is returning now. Clamped to the cap.</summary>
    [ObservableProperty] private decimal returnQty;

    /// <summary>
    /// Clamping reassigns ReturnQty and returns; the reassignment fires this handler again with the
    /// in-range value, which then raises the Amount change. Example: sold 5, already returned 2,
    /// typing 4 becomes 3.
    /// </summary>
    partial void OnReturnQtyChanged(decimal value)
    {
        if (value < decimal.Zero) { ReturnQty = decimal.Zero; return; }
        // If AlreadyReturnedQty exceeds SoldQty the cap is negative, so it is floored at zero
        // here.
        if (value > Math.Max(decimal.Zero, MaxReturnable)) { ReturnQty = Math.Max(decimal.Zero, MaxReturnable); return; }
        OnPropertyChanged(nameof(Amount));
    }

    /// <summary>
    /// Gross value refunded for this line: the per-unit refund
    /// (RefundRate, else UnitPrice plus tax) times ReturnQty.
    /// </summary>
    public decimal Amount
        => decimal.Round(
            ReturnQty * (RefundRate > decimal.Zero
                ? RefundRate
                : UnitPrice * (decimal.One + (TaxPct / 100m))),
            2, MidpointRounding.AwayFromZero);

    /// <summary>Free-text reason for this line's return (defaults to Customer Request).</summary>
    [ObservableProperty] private string reason = "Customer Request";
}
