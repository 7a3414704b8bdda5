/*
 * Resets the sales screen for a new bill, keeps a one-second clock on display, loads today's sales
 * figures and the held-order count, and applies the chosen payment mode. The cart, PaymentMode,
 * CashReceived and _splitParts are shared state across these methods, and the totals are
 * recalculated after every reset. Split payments go through a dialog, and the mode changes only
 * when the cashier confirms the parts. Dispose stops the clock and detaches the layout preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels;
using RetailPOS.Client.Wpf.Views;
using RetailPOS.Client.Wpf.Views.Sales;

namespace RetailPOS.Client.Wpf.ViewModels.Sales;

public partial class SalesInvoiceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Clears every per-bill field first and only then recalculates, so the OnStartedNew hook sees
    /// zeroed totals.
    /// </summary>
    protected void StartNewInvoice()
    {
        ViewedInvoice = null;
        _viewedListItem = null;
        CartLines.Clear();
        OverallDiscountAmount = 0m;
        CashReceived = 0m;
        // Split falls back to Cash because its parts belonged to the previous bill, while any
        // other mode carries over.
        if (PaymentMode == "Split")
            PaymentMode = "Cash";
        Notes = null;
        _linkedPrescriptionLines.Clear();
        LoadedPrescriptionId = null;
        LoadedPrescriptionPatientName = null;
        _resumingHeldInvoiceId = null;
        RecalculateTotals();
        OnStartedNew();
    }

    /// <summary>
    /// Override point for subclasses, which runs after the reset and the totals recalculation.
    /// </summary>
    protected virtual void OnStartedNew() { }

    [RelayCommand]
    private void NewInvoice()
    {
        StartNewInvoice();
        RunExclusiveAsync(RefreshNextInvoiceNoAsync);
    }

    private void StartClock()
    {
        // The terminal id is padded to two digits, so terminal 3 shows "T03 - Main Counter".
        TerminalDisplay = $"T{_session.TerminalId:00} - Main Counter";
        CashierDisplay = _session.FullName ?? "Unknown User";
        UpdateClockDisplay();

        // With no WPF Application running, no timer is created, the display is set once, and
        // IsClockRunning stays false.
        if (System.Windows.Application.Current is null) return;

        _clockTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The handler is kept in _clockTick so that Dispose can detach the same delegate.
        _clockTimer.Tick += _clockTick = (_, _) => UpdateClockDisplay();
        _clockTimer.Start();
    }

    /// <summary>Whether the 1s clock is currently ticking (false once disposed / never started).</summary>
    public bool IsClockRunning => _clockTimer?.IsEnabled == true;

    public void Dispose()
    {
        // A second call finds _clockTimer null and only clears the preview again.
        if (_clockTimer is not null)
        {
            _clockTimer.Stop();
            if (_clockTick is not null)
                _clockTimer.Tick -= _clockTick;
            _clockTimer = null;
        }
        // Break the Layout's link back to this bill so it can be collected.
        Layout.CapturePreview = null;
    }

    private void UpdateClockDisplay()
    {
        CurrentDateTimeDisplay = DateTime.Now.ToString("dd-MMM-yyyy  hh:mm tt");
    }

    private async Task LoadTodaySummaryAsync()
    {
        try
        {
            var today = DateTime.Today;
            var from = today;
            // One tick before tomorrow, so the range covers all of today inclusively.
            var to = today.AddDays(1).AddTicks(-1);
            var dashboard = await _reportApi.GetDashboardAsync(from, to);

            var summary = dashboard.SalesSummary;
            TodayTotalSales = summary.TotalSales;
            TodayOrderCount = summary.InvoiceCount;
            TodayTotalDiscount = summary.TotalDiscount;
            TodayTotalTax = summary.TotalTax;
            // Net is derived here as sales minus discount, so 1000 in sales with 50 of discount
            // gives 950.
            TodayNetSales = summary.TotalSales - summary.TotalDiscount;
            TodayAverageOrder = summary.AverageInvoiceValue;
        }
        catch
        {
            // Silently fail for non-critical summary
        }
    }

    private async Task RefreshHeldOrderCountAsync()
    {
        try
        {
            var heldOrders = await _salesApi.GetHeldOrdersAsync();
            HeldOrderCount = heldOrders.Count;
        }
        catch
        {
            // Silently fail for non-critical operation
        }
    }

    [RelayCommand]
    private void RecallInvoice()
    {
        var vm = _nav.CreateInNewScope<HoldOrdersViewModel>();
        _nav.ShowViewModel(vm, "Held Orders");
    }

    [RelayCommand]
    private void QuickCash(string amount)
    {
        // "Exact" tenders the net total, and any other argument must parse as a decimal or
        // decimal.Parse throws.
        CashReceived = amount == "Exact"
            ? NetTotal
            : decimal.Parse(amount);
    }

    [RelayCommand]
    private void SetPaymentMode(string mode)
    {
        // Split opens a dialog rather than setting the mode directly.
        if (mode == "Split")
        {
            AskSplitParts();
            return;
        }
        PaymentMode = mode;
    }

    /// <summary>Drives the cash-received row: hidden in Split mode, where the
    /// tendered amount is derived from the chosen parts instead.</summary>
    public bool IsSplitPayment => PaymentMode == "Split";

    private bool AskSplitParts()
    {
        // Splitting needs an amount to divide, so an empty cart or a zero total is refused.
        if (CartLines.Count == 0 || NetTotal <= 0)
        {
            StatusMessage = "Add items to the cart before splitting the payment.";
            return false;
        }

        // The previous _splitParts are passed in as the dialog's starting values, and a null
        // result means the dialog was cancelled.
        var parts = SplitPaymentWindow.Ask(NetTotal, isPurchase: false, _splitParts,
            bankAccounts: BankChoice.Options.ToList());
        if (parts is null)
            return false;

        PaymentMode = "Split";
        _splitParts = parts;
        SplitSummary = SplitPaymentText.Describe(parts);
        // The tendered amount is the sum of the parts, so parts of 300 and 200 give 500.
        CashReceived = parts.Sum(p => p.Amount);
        return true;
    }
}
