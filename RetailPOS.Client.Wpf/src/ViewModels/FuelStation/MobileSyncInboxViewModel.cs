/*
 * Pulls pending field entries from a cloud relay into an inbox list, builds a readable summary for
 * each, and lets an operator apply them to local station data or reject them. A sync reads the
 * relay URL and admin secret from system settings, rebuilds Entries and, when an automation
 * setting is on, applies tank dips and nozzle tests straight away. Applying runs in a fixed order:
 * permission check, claim on the relay, local write through the matching API client, then marking
 * the entry applied on the relay. A failure before the local write releases the claim. Each row's
 * IsDone flag also acts as a lock, so this screen cannot apply the same row twice.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

public partial class MobileSyncInboxViewModel : ObservableObject
{
    /// <summary>
    /// One client per area of local data that an entry can write to; ApplyAsync picks the client
    /// from the row's EntryType.
    /// </summary>
    private readonly ISyncCloudApiClient _cloudApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly IExpenseApiClient _expenseApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly IDistributionApiClient _distributionApi;
    private readonly IShiftApiClient _shiftApi;
    /// <summary>
    /// Supplies the acting user id and the terminal id stamped onto dips and credit sales.
    /// </summary>
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;

    /// <summary>
    /// Cleared and refilled on every successful fetch; rows are never removed individually, only
    /// flagged through IsDone.
    /// </summary>
    public ObservableCollection<SyncInboxRowViewModel> Entries { get; } = new();

    /// <summary>
    /// The toolkit generates a public StatusMessage property from this field that raises change
    /// notifications; IsBusy and LastSyncedAt below work the same way.
    /// </summary>
    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private DateTime? lastSyncedAt;

    public MobileSyncInboxViewModel(
        ISyncCloudApiClient cloudApi,
        IFuelStationApiClient fuelApi,
        ICustomerApiClient customerApi,
        ISupplierApiClient supplierApi,
        IExpenseApiClient expenseApi,
        ISystemSettingsApiClient settingsApi,
        IDistributionApiClient distributionApi,
        IShiftApiClient shiftApi,
        UserSessionService session,
        PermissionContext permissions)
    {
        _cloudApi = cloudApi;
        _fuelApi = fuelApi;
        _customerApi = customerApi;
        _supplierApi = supplierApi;
        _expenseApi = expenseApi;
        _settingsApi = settingsApi;
        _distributionApi = distributionApi;
        _shiftApi = shiftApi;
        _session = session;
        _permissions = permissions;
        // The sync starts without being awaited; SyncNowAsync catches its own exceptions, so a
        // failed first load only shows up in StatusMessage.
        _ = SyncNowAsync();
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        IsBusy = true;
        try
        {
            var cloudUrl = await _settingsApi.GetValueAsync("MobileSync.CloudUrl");
            var adminSecret = await _settingsApi.GetValueAsync("MobileSync.AdminSecret");
            // Missing settings stop the sync before any relay call, and Entries keeps whatever it
            // held before.
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(adminSecret))
            {
                StatusMessage = "Configure the Cloud URL and Admin Secret in Settings - Mobile Sync first.";
                return;
            }

            var pending = await _cloudApi.GetPendingEntriesAsync(cloudUrl, adminSecret);
            // Cleared only after the fetch returns, so a failed fetch leaves the previous rows on
            // screen.
            Entries.Clear();
            foreach (var e in pending)
            {
                Entries.Add(new SyncInboxRowViewModel
                {
                    Id = e.Id,
                    EntryType = e.EntryType,
                    SubmittedAt = e.SubmittedAt,
                    SubmittedByLabel = e.SubmittedByLabel,
                    PayloadJson = e.PayloadJson,
                    Summary = BuildSummary(e.EntryType, e.PayloadJson)
                });
            }

            // Only dips and nozzle tests are auto-applied; every other entry type
            // waits for an operator.
            var autoApply = await _settingsApi.GetValueAsync("Automation.AutoApplyLowRiskMobileEntries") == "true";
            var autoAppliedCount = 0;
            if (autoApply)
            {
                // Iterates a list copy so changes to Entries during the awaits cannot break the
                // enumeration. Each row still goes through ApplyAsync's permission check and relay
                // claim.
                foreach (var row in Entries.Where(r => r.EntryType is "TankDip" or "NozzleTest").ToList())
                {
                    await ApplyAsync(row);
                    // ApplyAsync resets IsDone to false on every failure path, so only rows that
                    // were fully applied and marked on the relay are counted.
                    if (row.IsDone)
                    {
                        autoAppliedCount++;
                    }
                }
            }

            // Local time, and set only when the fetch succeeds; the settings check and the catch
            // both skip it.
            LastSyncedAt = DateTime.Now;
            var stillPending = Entries.Count(r => !r.IsDone);
            // Example: 5 fetched, 2 auto-applied and 3 left gives "2 auto-applied. 3 field entries
            // to review."; 1 fetched and not applied gives "1 field entry to review."
            StatusMessage = pending.Count == 0
                ? "No new field entries."
                : (autoAppliedCount > 0 ? $"{autoAppliedCount} auto-applied. " : "")
                    + (stillPending == 0 ? "Nothing left to review." : $"{stillPending} field entr{(stillPending == 1 ? "y" : "ies")} to review.");
        }
        catch (Exception ex)
        {
            StatusMessage = $"Sync failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Malformed JSON makes the deserializer throw, and the catch turns that into the same text
    /// Describe returns for a null payload, so a bad row never stops the sync loop.
    /// </summary>
    private static string BuildSummary(string entryType, string payloadJson)
    {
        try
        {
            // Example for NozzleTest: opening 1000.000 and closing 1005.250 give "5.250 L
            // dispensed". Any EntryType not listed here shows "Unrecognized entry".
            return entryType switch
            {
                "TankDip" => Describe<TankDipSyncPayload>(
                    JsonSerializer.Deserialize<TankDipSyncPayload>(payloadJson),
                    p => $"{p.TankName}: {p.DipValueLiters:N2} L dip"),
                "NozzleReading" => Describe<NozzleReadingSyncPayload>(
                    JsonSerializer.Deserialize<NozzleReadingSyncPayload>(payloadJson),
                    p => $"Nozzle {p.NozzleNumber}: closing {p.ClosingReading:N2}"),
                "CashSlip" => Describe<CashSlipSyncPayload>(
                    JsonSerializer.Deserialize<CashSlipSyncPayload>(payloadJson),
                    p => $"Cash slip: {CurrencyDisplay.Symbol} {p.Amount:N2}"),
                "ShiftOpen" => Describe<ShiftOpenSyncPayload>(
                    JsonSerializer.Deserialize<ShiftOpenSyncPayload>(payloadJson),
                    p => $"Shift opened by {p.AttendantName}: {CurrencyDisplay.Symbol} {p.OpeningCashFloat:N2} float"),
                "ShiftClose" => Describe<ShiftCloseSyncPayload>(
                    JsonSerializer.Deserialize<ShiftCloseSyncPayload>(payloadJson),
                    p => $"Shift closed by {p.AttendantName}: {CurrencyDisplay.Symbol} {p.ClosingCashCounted:N2} counted"),
                "NozzleTest" => Describe<NozzleTestSyncPayload>(
                    JsonSerializer.Deserialize<NozzleTestSyncPayload>(payloadJson),
                    p => $"Nozzle test: {p.ClosingReading - p.OpeningReading:N3} L dispensed vs {p.TestContainerVolume:N3} L container ({(p.IsRetanked ? "retanked" : "NOT retanked")})"),
                "CreditSlip" => Describe<CreditSlipSyncPayload>(
                    JsonSerializer.Deserialize<CreditSlipSyncPayload>(payloadJson),
                    p => $"Credit slip: {CurrencyDisplay.Symbol} {p.Amount:N2} ({p.VehiclePlateNumber ?? p.CustomerName ?? "unspecified"})"),
                "CustomerPayment" => Describe<CustomerPaymentSyncPayload>(
                    JsonSerializer.Deserialize<CustomerPaymentSyncPayload>(payloadJson),
                    p => $"Customer payment: {p.CustomerName}, {CurrencyDisplay.Symbol} {p.Amount:N2} ({p.PaymentMode})"),
                "SupplierPayment" => Describe<SupplierPaymentSyncPayload>(
                    JsonSerializer.Deserialize<SupplierPaymentSyncPayload>(payloadJson),
                    p => $"Supplier payment: {p.SupplierName}, {CurrencyDisplay.Symbol} {p.Amount:N2} ({p.PaymentMode})"),
                "Expense" => Describe<ExpenseSyncPayload>(
                    JsonSerializer.Deserialize<ExpenseSyncPayload>(payloadJson),
                    p => $"Expense: {p.ExpenseType}, {CurrencyDisplay.Symbol} {p.Amount:N2} (paid to {p.PaidTo})"),
                _ => "Unrecognized entry"
            };
        }
        catch
        {
            return "Could not read this entry's data.";
        }
    }

    /// <summary>
    /// Deserialize returns null when the payload is the JSON literal null, so the summary delegate
    /// only ever sees a non-null object.
    /// </summary>
    private static string Describe<T>(T? payload, Func<T, string> describe) where T : class =>
        payload is null ? "Could not read this entry's data." : describe(payload);

    /// <summary>Applying an entry needs the same Add permission the local screens
    /// check for that kind of work.</summary>
    private bool HasPermissionFor(string entryType) => entryType switch
    {
        "TankDip" or "NozzleReading" or "CashSlip" or "CreditSlip" or "ShiftClose" or "NozzleTest" or "ShiftOpen"
            => _permissions.CanAdd(PermissionModule.FuelStation),
        "CustomerPayment" => _permissions.CanAdd(PermissionModule.CustomerLedger),
        "SupplierPayment" => _permissions.CanAdd(PermissionModule.SupplierLedger),
        "Expense" => _permissions.CanAdd(PermissionModule.ExpenseManagement),
        "BookedOrder" => _permissions.CanAdd(PermissionModule.BookedOrders),
        _ => false
    };

    [RelayCommand]
    private async Task ApplyAsync(SyncInboxRowViewModel row)
    {
        // A row already applied, rejected or in flight is ignored, which also covers a second
        // click while the first apply is still awaiting.
        if (row.IsDone)
        {
            return;
        }

        if (!HasPermissionFor(row.EntryType))
        {
            row.StatusMessage = "You don't have permission to apply this kind of field entry.";
            return;
        }

        row.IsDone = true; // immediate UI lock - row can't be double-applied or double-rejected

        // Declared outside the try so the local-write step can reuse them; the catch below
        // returns, so both are assigned by the time they are read.
        string? cloudUrl;
        string? adminSecret;
        bool claimed;
        try
        {
            cloudUrl = await _settingsApi.GetValueAsync("MobileSync.CloudUrl");
            adminSecret = await _settingsApi.GetValueAsync("MobileSync.AdminSecret");
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(adminSecret))
            {
                // With settings missing the row is unlocked with no message and no relay call,
                // leaving nothing to release.
                row.IsDone = false;
                return;
            }

            // Claim the entry before touching any local data, so two screens
            // open at once can't both apply the same entry.
            claimed = await _cloudApi.ClaimEntryAsync(cloudUrl, adminSecret, row.Id);
        }
        catch (Exception ex)
        {
            row.IsDone = false;
            row.StatusMessage = $"Apply failed: {ex.Message}";
            return;
        }
        // The relay refused the claim, so another screen or terminal holds it; nothing local was
        // touched, so the row is just unlocked.
        if (!claimed)
        {
            row.StatusMessage = "This entry was just applied or claimed elsewhere - refresh to see its current state.";
            row.IsDone = false;
            return;
        }

        var localWriteSucceeded = false;
        try
        {
            switch (row.EntryType)
            {
                case "TankDip":
                {
                    // The null-forgiving operator means a null payload throws a
                    // NullReferenceException when its properties are read, which the outer catch
                    // handles as a failed apply and releases the claim.
                    var p = JsonSerializer.Deserialize<TankDipSyncPayload>(row.PayloadJson)!;
                    await _fuelApi.RecordTankDipAsync(new CreateTankDipReadingDto(
                        p.TankId, p.DipDate, p.DipValueLiters, p.WaterLevelMm, _session.UserId ?? 1, p.Notes, p.DipReadingMm));
                    break;
                }
                case "NozzleReading":
                {
                    var p = JsonSerializer.Deserialize<NozzleReadingSyncPayload>(row.PayloadJson)!;
                    // A closing reading has to attach to an existing open reading for the nozzle;
                    // it cannot create one.
                    var reading = await _fuelApi.GetOpenReadingForNozzleAsync(p.NozzleId);
                    if (reading is null)
                    {
                        // Releasing the claim returns the entry to pending on the relay, so it can
                        // be applied after a shift is opened.
                        await _cloudApi.ReleaseEntryAsync(cloudUrl, adminSecret, row.Id);
                        row.StatusMessage = "No open shift reading for this nozzle - open a shift on the desktop first.";
                        row.IsDone = false;
                        return;
                    }
                    await _fuelApi.SaveClosingReadingAsync(reading.Id, new SaveClosingReadingDto(p.ClosingReading, null));
                    break;
                }
                case "CreditSlip":
                {
                    var p = JsonSerializer.Deserialize<CreditSlipSyncPayload>(row.PayloadJson)!;
                    if (p.CreditVehicleId <= 0 || p.ProductId <= 0 || p.LitersSold <= 0)
                    {
                        // The break still reaches the code after the switch, so the entry is
                        // marked applied on the relay even though nothing was written locally.
                        break; // no vehicle, product or liters - nothing to post locally
                    }
                    // The sale is posted only against the shift open at this terminal;
                    // there is no fallback to another terminal's shift.
                    var shiftSessionId = await _shiftApi.GetOpenShiftIdForTerminalAsync(_session.TerminalId);
                    if (shiftSessionId is null)
                    {
                        await _cloudApi.ReleaseEntryAsync(cloudUrl, adminSecret, row.Id);
                        row.StatusMessage = "No shift open - open a shift on the desktop first, then Apply again.";
                        row.IsDone = false;
                        return;
                    }
                    // The price comes from the local current price at apply time, not from the
                    // slip, so a price change between the slip and the apply changes the posted
                    // value.
                    var currentPrice = await _fuelApi.GetCurrentFuelPriceAsync(p.ProductId);
                    await _fuelApi.RecordNozzleCreditSaleAsync(new CreateNozzleCreditSaleDto(
                        shiftSessionId.Value, p.ProductId, p.CreditVehicleId, p.LitersSold, currentPrice,
                        _session.UserId ?? 1, p.SlipDate, null, false, false));
                    break;
                }
                case "NozzleTest":
                {
                    var p = JsonSerializer.Deserialize<NozzleTestSyncPayload>(row.PayloadJson)!;
                    await _fuelApi.RecordNozzleTestAsync(new RecordNozzleTestDto(
                        p.NozzleId, p.TestDate, p.TesterName, p.OpeningReading, p.ClosingReading,
                        p.TestContainerVolume, p.IsRetanked, p.Notes));
                    break;
                }
                case "CustomerPayment":
                {
                    var p = JsonSerializer.Deserialize<CustomerPaymentSyncPayload>(row.PayloadJson)!;
                    await _customerApi.RecordPaymentAsync(p.CustomerId, p.Amount, p.PaymentMode, p.Reference, p.PaymentDate, null, null, null, null);
                    break;
                }
                case "SupplierPayment":
                {
                    var p = JsonSerializer.Deserialize<SupplierPaymentSyncPayload>(row.PayloadJson)!;
                    await _supplierApi.RecordPaymentAsync(p.SupplierId, p.Amount, p.PaymentMode, p.Reference, p.PaymentDate, null, null, null, null);
                    break;
                }
                case "Expense":
                {
                    var p = JsonSerializer.Deserialize<ExpenseSyncPayload>(row.PayloadJson)!;
                    var categoryId = p.CategoryId;
                    if (categoryId <= 0)
                    {
                        // An unknown category falls back to the first category available.
                        var categories = await _expenseApi.GetCategoriesAsync();
                        // If there are no categories at all, the expense is sent with category id
                        // 0.
                        categoryId = categories.FirstOrDefault()?.Id ?? 0;
                    }
                    await _expenseApi.CreateAsync(
                        new UpsertExpenseDto(p.ExpenseDate, p.ExpenseType, categoryId, p.PaidTo, p.Notes, p.Amount, p.PaymentMode, null, null));
                    break;
                }
                case "BookedOrder":
                {
                    var p = JsonSerializer.Deserialize<BookedOrderSyncPayload>(row.PayloadJson)!;
                    await _distributionApi.CreateBookedOrderAsync(new CreateBookedOrderDto(
                        p.CustomerId, p.OrderBookerId, p.BookedAt,
                        p.Lines.Select(l => new BookedOrderLineInputDto(l.ProductId, l.Qty, l.UnitId, l.UnitPrice)).ToList()));
                    break;
                }
            }

            // Set before the relay is notified so the catch can tell a relay failure after a local
            // write apart from a failure before one.
            localWriteSucceeded = true;
            await _cloudApi.MarkEntryAppliedAsync(cloudUrl, adminSecret, row.Id);
            row.StatusMessage = "Applied.";
        }
        catch (Exception ex)
        {
            row.IsDone = false;
            if (localWriteSucceeded)
            {
                // IsDone goes back to false here too, which makes the row clickable again even
                // though local data already holds the entry; the message is the only guard against
                // a second apply.
                row.StatusMessage = $"Applied locally, but the relay wasn't notified ({ex.Message}). This entry may reappear or need manual review - do not re-apply it.";
            }
            else
            {
                // Nothing was written locally, so releasing the claim lets the entry be retried.
                // An exception from this call is not caught and leaves ApplyAsync.
                await _cloudApi.ReleaseEntryAsync(cloudUrl, adminSecret, row.Id);
                row.StatusMessage = $"Apply failed: {ex.Message}";
            }
        }
    }

    [RelayCommand]
    private async Task RejectAsync(SyncInboxRowViewModel row)
    {
        try
        {
            // Unlike ApplyAsync, there is no permission check or IsDone lock here, and missing
            // settings return without any message.
            var cloudUrl = await _settingsApi.GetValueAsync("MobileSync.CloudUrl");
            var adminSecret = await _settingsApi.GetValueAsync("MobileSync.AdminSecret");
            if (string.IsNullOrWhiteSpace(cloudUrl) || string.IsNullOrWhiteSpace(adminSecret))
            {
                return;
            }

            await _cloudApi.RejectEntryAsync(cloudUrl, adminSecret, row.Id, "Rejected by desktop operator");
            // The row is flagged only after the relay accepts the rejection; on failure it stays
            // actionable and shows the error.
            row.IsDone = true;
            row.StatusMessage = "Rejected.";
        }
        catch (Exception ex)
        {
            row.StatusMessage = $"Reject failed: {ex.Message}";
        }
    }
}
