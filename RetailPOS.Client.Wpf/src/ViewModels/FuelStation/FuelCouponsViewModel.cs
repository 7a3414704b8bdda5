/*
 * Issues prepaid fuel coupons in batches, lists them, blocks or unblocks them, and prints QR
 * stickers for those still usable. Startup builds the customer pick-list with a bearer entry at id
 * 0 first, then loads coupons. The list is filtered by the chosen customer, and id 0 means no
 * customer filter. Issuing and toggling both reload the list afterwards, so Coupons shows the
 * server's state after a successful change, and failures of these calls are reported through
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Issue and manage prepaid fuel coupons.
/// </summary>
public partial class FuelCouponsViewModel : ObservableObject
{
    private readonly IPumpRoutineApiClient _routine;
    private readonly ICustomerApiClient _customers;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;

    [ObservableProperty] private LinkChoice? customer;
    [ObservableProperty] private string countText = "10";
    [ObservableProperty] private string valueText = string.Empty;
    /// <summary>
    /// New batches default to expiring six months from today; the user may clear it to null, which
    /// is passed through as-is.
    /// </summary>
    [ObservableProperty] private DateTime? expiresOn = DateTime.Today.AddMonths(6);
    [ObservableProperty] private string paymentMode = "Cash";
    [ObservableProperty] private string? notes;
    [ObservableProperty] private FuelCouponDto? selected;
    [ObservableProperty] private string? statusMessage;

    public FuelCouponsViewModel(IPumpRoutineApiClient routine, ICustomerApiClient customers,
                                PermissionContext permissions, LocalizationService loc)
    {
        _routine = routine;
        _customers = customers;
        _permissions = permissions;
        _loc = loc;
        _ = InitAsync();
    }

    public ObservableCollection<FuelCouponDto> Coupons { get; } = new();
    public ObservableCollection<LinkChoice> CustomerChoices { get; } = new();
    public IReadOnlyList<string> PaymentModes { get; } = new[] { "Cash", "Bank", "Cheque", "Wallet" };

    private async Task InitAsync()
    {
        try
        {
            // Id 0 is the bearer choice; later code turns any id not above 0 into a null customer.
            CustomerChoices.Add(new LinkChoice(0, _loc["Coupons.Bearer"]));   // anyone may use
            foreach (var c in await _customers.SearchAsync())
                CustomerChoices.Add(new LinkChoice(c.Id, c.Name));
            Customer = CustomerChoices[0];
        }
        catch
        {
        }
        // Runs even when the customer search failed, so coupons still load; Customer may then stay
        // null, which filters the same way as the bearer choice.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            Coupons.Clear();
            // Customer?.Id > 0 is false both for a null Customer and for the bearer entry, so
            // either one requests all coupons.
            foreach (var c in await _routine.GetCouponsAsync(Customer?.Id > 0 ? Customer.Id : null))
                Coupons.Add(c);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task IssueAsync()
    {
        // Issuing is gated on add rights for the FuelReading permission module.
        if (!_permissions.CanAdd(PermissionModule.FuelReading))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Count must be a whole number of at least 1 and value a positive decimal, both parsed
        // with the current culture; ValueText starts empty, so a value must be typed first.
        if (!int.TryParse(CountText, out var count) || count < 1
            || !decimal.TryParse(ValueText, out var value) || value <= 0)
        {
            StatusMessage = _loc["Coupons.BadInput"];
            return;
        }

        try
        {
            var dto = new IssueCouponsDto(
                Customer?.Id > 0 ? Customer.Id : null,
                count, value, ExpiresOn, Notes, PaymentMode);
            var issued = await _routine.IssueCouponsAsync(dto);
            // The total uses the count the server actually returned: 10 coupons issued at 500 show
            // a total of 5,000.00.
            StatusMessage = string.Format(_loc["Coupons.Issued"], issued.Count,
                (value * issued.Count).ToString("N2"));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleBlockAsync()
    {
        if (Selected is null) return;
        try
        {
            // Sends the inverse of the selected coupon's current flag, then reloads so the row
            // shows the server's state.
            await _routine.SetCouponBlockedAsync(Selected.Id, !Selected.IsBlocked);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Prints one QR coupon sticker per non-blocked coupon with a remaining
    /// balance in the current list.
    /// </summary>
    [RelayCommand]
    private void Print()
    {
        // Each label reads the code, two spaces and the value with no decimals, plus the expiry as
        // day-month-year in brackets when one is set, and is paired with the code itself.
        var items = Coupons.Where(c => !c.IsBlocked && c.Balance > 0)
            .Select(c => ($"{c.Code}  {c.Value:N0}{(c.ExpiresOn is { } e ? $"  ({e:dd-MMM-yy})" : "")}", c.Code))
            .ToList();
        // Nothing is sent to the printer when no coupon qualifies.
        if (items.Count == 0) return;
        QrStickers.Print(items);
    }
}
