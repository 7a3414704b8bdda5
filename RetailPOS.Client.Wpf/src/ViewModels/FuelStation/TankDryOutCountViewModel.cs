/*
 * Loads the tank count sheet for one time, keeps one editable row per tank and one summary row per
 * fuel pool (product and warehouse), and recomputes pool differences and totals whenever a counted
 * value changes. Saving and booking both validate through TryCollect. Booking, manual adjustments
 * and deletions must first pass MayBookAsync. Bookings and manual adjustments are held in
 * _pendingAction, with PendingText as their summary, until ConfirmPendingAsync runs them or
 * CancelPending drops them. Each successful server call is followed by a reload of the sheet and
 * the history, and _loading and _sheetTime decide when an edited time may trigger a reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>Daily tank count (dry-out) — takes the dipstick readings for one time, shows each
/// fuel pool's book-vs-measured difference, and books any variance after approval and an
/// explicit confirmation.</summary>
public partial class TankDryOutCountViewModel : ObservableObject
{
    private readonly IPumpOperationsApiClient _api;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly IManagerApprovalPrompt? _approval;
    /// <summary>
    /// Yes/no prompt used only before deleting a booking; it falls back to ConfirmPrompt.Ask when
    /// none is injected.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    private readonly LocalizationService _loc;

    // the booking waiting for confirmation, set together with PendingText
    private Func<Task>? _pendingAction;

    /// <summary>Skips the sheet reload while a new count is being loaded.</summary>
    private bool _loading;

    /// <summary>
    /// Count time the server returned with the last loaded sheet. It stays null until the first
    /// load, so the time set in the constructor cannot start a second load.
    /// </summary>
    private DateTime? _sheetTime;

    public TankDryOutCountViewModel(IPumpOperationsApiClient api,
                                    UserSessionService session,
                                    PermissionContext permissions,
                                    LocalizationService loc,
                                    IManagerApprovalPrompt? approval = null,
                                    Func<string, bool>? confirm = null)
    {
        _api = api;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _approval = approval;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        CountTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Fire-and-forget initial load; the sheet and history loaders catch their own exceptions
        // into StatusMessage.
        _ = RefreshAsync();
    }

    public ObservableCollection<TankCountRow> Rows { get; } = new();
    public ObservableCollection<TankCountPoolRow> Pools { get; } = new();
    public ObservableCollection<TankVariancePostingDto> History { get; } = new();

    [ObservableProperty] private string countTimeText = "";
    [ObservableProperty] private string? countedBy;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? totalsText;
    /// <summary>Set while a variance is waiting on confirmation.</summary>
    [ObservableProperty] private string? pendingText;

    public bool HasPending => !string.IsNullOrEmpty(PendingText);

    partial void OnPendingTextChanged(string? value) => OnPropertyChanged(nameof(HasPending));

    /// <summary>
    /// Reacts to the user editing the time. A half-typed value that fails to parse loads nothing,
    /// and so does a time equal to the current sheet's. Counts already typed are carried over to
    /// the new sheet.
    /// </summary>
    partial void OnCountTimeTextChanged(string value)
    {
        if (_loading || _sheetTime is null) return;
        if (TryParseTime(value, out var time) && time != _sheetTime)
            _ = LoadSheetAsync(time, keepCounts: true);
    }

    /// <summary>The time as the user typed it, yyyy-MM-dd HH:mm, falling back to the
    /// current culture.</summary>
    public static bool TryParseTime(string? text, out DateTime time) =>
        DateTime.TryParseExact(text?.Trim(),
                               new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "yyyy-MM-dd" },
                               CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
        || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out time);

    /// <summary>
    /// _loading is set before CountTimeText changes so the change handler does not start a second
    /// load; LoadSheetAsync clears it again in its finally. The parse result is ignored because the
    /// text was just written in the first accepted pattern.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        _loading = true;
        CountTimeText = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        TryParseTime(CountTimeText, out var time);
        await LoadSheetAsync(time, keepCounts: false);
        await LoadHistoryAsync();
    }

    private async Task LoadSheetAsync(DateTime time, bool keepCounts)
    {
        try
        {
            _loading = true;
            // Typed text is keyed by TankId so it survives the rebuild. Tanks missing from the new
            // sheet lose their text, and new tanks start empty.
            var typed = keepCounts
                ? Rows.ToDictionary(r => r.TankId, r => r.CountedText)
                : new Dictionary<int, string>();
            var sheet = await _api.GetTankCountSheetAsync(time);
            _sheetTime = sheet.CountTime;
            // Handlers are detached before clearing so discarded rows no longer trigger
            // Recalculate.
            foreach (var r in Rows) r.PropertyChanged -= RowChanged;
            Rows.Clear();
            foreach (var tank in sheet.Tanks)
            {
                // First throws when a tank has no pool with its product and warehouse; the catch
                // below turns that into StatusMessage.
                var pool = sheet.Pools.First(p => p.ProductId == tank.ProductId && p.WarehouseId == tank.WarehouseId);
                // CountedText is set before the handler is attached, so building rows does not
                // recalculate once per row.
                var row = new TankCountRow(tank, pool) { CountedText = typed.GetValueOrDefault(tank.TankId) };
                row.PropertyChanged += RowChanged;
                Rows.Add(row);
            }
            Pools.Clear();
            foreach (var p in sheet.Pools) Pools.Add(new TankCountPoolRow(p));
            // The manual fuel pick is matched again by product and warehouse because ManualFuels
            // now holds the new sheet's objects, and it becomes null if that pool is gone. When
            // the value changes, OnManualFuelChanged rebuilds ManualTanks from Rows, which is why
            // Rows is filled first.
            var picked = ManualFuel;
            ManualFuels.Clear();
            foreach (var p in sheet.Pools) ManualFuels.Add(p);
            ManualFuel = picked == null ? null
                : ManualFuels.FirstOrDefault(p => p.ProductId == picked.ProductId && p.WarehouseId == picked.WarehouseId);
            Recalculate();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { _loading = false; }
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            // The list is cleared before the call, so it stays empty if the call fails.
            History.Clear();
            foreach (var p in await _api.GetDipVariancePostingsAsync()) History.Add(p);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TankCountRow.CountedText)) return;
        // Only edits to CountedText matter here; other row property changes are ignored.
        PendingText = null;     // any change un-confirms whatever was waiting
        Recalculate();
    }

    /// <summary>
    /// Each pool is updated from its own tanks, and only pools that report a difference add to the
    /// totals. The format adds a sign except at zero: 1234.5 gives "+1,234.50", -3 gives "-3.00"
    /// and 0 gives "0.00".
    /// </summary>
    private void Recalculate()
    {
        decimal litersTotal = 0, valueTotal = 0;
        foreach (var pool in Pools)
        {
            var group = Rows.Where(r => r.ProductId == pool.ProductId && r.WarehouseId == pool.WarehouseId).ToList();
            pool.Update(group);
            if (pool.DifferenceLiters is { } d) { litersTotal += d; valueTotal += pool.Value.GetValueOrDefault(); }
        }
        TotalsText = string.Format(_loc["DryOut.Totals"], Rows.Count(r => r.IsInvalid), Rows.Count,
                                   litersTotal.ToString("+#,0.00;-#,0.00;0.00"), valueTotal.ToString("+#,0.00;-#,0.00;0.00"));
    }

    /// <summary>
    /// Checks run in order: the time must parse, it must not be in the future, no row may be
    /// invalid (the first bad tank is named), and at least one tank must be counted. Uncounted rows
    /// are left out of the lines.
    /// </summary>
    private bool TryCollect(out List<TankCountLineDto> lines, out DateTime time)
    {
        lines = new();
        if (!TryParseTime(CountTimeText, out time)) { StatusMessage = _loc["DryOut.BadTime"]; return false; }
        if (time > DateTime.Now) { StatusMessage = _loc["DryOut.FutureTime"]; return false; }
        var bad = Rows.FirstOrDefault(r => r.IsInvalid);
        if (bad != null) { StatusMessage = string.Format(_loc["DryOut.BadNumber"], bad.TankName); return false; }
        lines = Rows.Where(r => r.Counted != null).Select(r => new TankCountLineDto(r.TankId, r.Counted!.Value)).ToList();
        if (lines.Count == 0) { StatusMessage = _loc["DryOut.NothingCounted"]; return false; }
        return true;
    }

    [RelayCommand]
    private async Task SaveCountAsync()
    {
        // Saving only needs add rights; booking goes through MayBookAsync instead.
        if (!_permissions.CanAdd(PermissionModule.FuelStation)) { StatusMessage = _loc["CashDrops.NoPermission"]; return; }
        if (!TryCollect(out var lines, out var time)) return;
        await SaveAsync(lines, time, book: false);
    }

    /// <summary>"Book variance…" — validates everything and builds the summary shown for
    /// confirmation before booking.</summary>
    [RelayCommand]
    private async Task PrepareBookingAsync()
    {
        if (!TryCollect(out var lines, out var time)) return;
        // Approval is asked only after the counts pass validation.
        if (!await MayBookAsync(_loc["DryOut.ApprovalAction"])) return;
        var text = new StringBuilder(_loc["DryOut.WillBook"]).AppendLine();
        foreach (var pool in Pools)
        {
            // Pools with no counted tank are left out of the summary.
            if (pool.CountedTanks == 0) continue;
            if (pool.DifferenceLiters is not { } liters)
            {
                // nothing to book on a half count — say plainly which pool is incomplete
                text.AppendLine("• " + string.Format(_loc["DryOut.PoolIncomplete"], pool.ProductName));
                continue;
            }
            // Differences under 0.01 L are reported as matching. For example, -0.004 counts as a
            // match, while -2.5 shows as a loss of 2.50 L with the absolute pool value.
            if (Math.Abs(liters) < 0.01m)
                text.AppendLine("• " + string.Format(_loc["DryOut.PoolMatches"], pool.ProductName));
            else
                text.AppendLine("• " + string.Format(liters < 0 ? _loc["DryOut.PoolLoss"] : _loc["DryOut.PoolGain"],
                    pool.ProductName, Math.Abs(liters).ToString("N2"), Math.Abs(pool.Value.GetValueOrDefault()).ToString("N2")));
        }
        PendingText = text.ToString().TrimEnd();
        // The lambda captures the lines and time collected now, so later edits to the time text do
        // not change what gets booked.
        _pendingAction = () => SaveAsync(lines, time, book: true);
    }

    [RelayCommand]
    private async Task ConfirmPendingAsync()
    {
        // The action is taken and cleared before it is awaited, so a repeated confirm finds
        // nothing left to run.
        var action = _pendingAction;
        PendingText = null;
        _pendingAction = null;
        if (action != null) await action();
    }

    [RelayCommand]
    private void CancelPending()
    {
        PendingText = null;
        _pendingAction = null;
    }

    /// <summary>Deletes one booking after approval and confirmation, then reloads the sheet
    /// and the history.</summary>
    [RelayCommand]
    private async Task DeleteBookingAsync(TankVariancePostingDto? posting)
    {
        if (posting is null) return;
        // Approval is requested before the yes/no confirmation. Either refusal stops the delete
        // without a server call.
        if (!await MayBookAsync(_loc["Pump.DeleteBookingAction"])) return;
        if (!_confirm(string.Format(_loc["Pump.ConfirmDeleteBooking"], posting.VoucherNo, posting.ProductName,
                                    posting.VarianceLiters.ToString("+#,0.00;-#,0.00")))) return;
        try
        {
            await _api.DeleteTankVariancePostingAsync(posting.Id);
            DateTime time;
            TryParseTime(CountTimeText, out time);
            // Typed counts are kept because deleting a booking does not save them.
            await LoadSheetAsync(time, keepCounts: true);
            await LoadHistoryAsync();
            StatusMessage = string.Format(_loc["Pump.BookingDeleted"], posting.VoucherNo);
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>Booking (either kind) needs approval:
    /// sufficient rights book at once, otherwise the manager approval prompt
    /// must approve.</summary>
    private async Task<bool> MayBookAsync(string action)
    {
        // Approve rights pass straight away. Without them the manager prompt decides, and when no
        // prompt is injected the answer is no.
        if (_permissions.CanApprove(PermissionModule.FuelStation)) return true;
        if (_approval != null && await _approval.ApproveAsync(action)) return true;
        StatusMessage = _loc["CashDrops.NoPermission"];
        return false;
    }

    private async Task SaveAsync(List<TankCountLineDto> lines, DateTime time, bool book)
    {
        try
        {
            var saved = await _api.SaveTankCountAsync(
                new SaveTankCountDto(time, CountedBy, Notes, lines, book), _session.UserId ?? 1);
            // The status lists the recorded dips, then each booking and its voucher, then every
            // message and warning from the server.
            var text = new StringBuilder(string.Format(_loc["DryOut.Saved"], saved.DipsRecorded));
            foreach (var p in saved.Postings)
                text.Append(' ').Append(string.Format(_loc["TankControl.Booked"], p.ProductName,
                                                      p.VarianceLiters.ToString("N2"), p.VoucherNo));
            foreach (var w in saved.Messages.Concat(saved.Warnings)) text.Append(" ⚠ ").Append(w);
            Notes = null;
            // Counts are not kept because the server now holds them, and Notes is cleared for the
            // next count.
            await LoadSheetAsync(time, keepCounts: false);
            await LoadHistoryAsync();
            StatusMessage = text.ToString();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // ── Manual adjustment ────────────────
    [ObservableProperty] private TankCountPoolDto? manualFuel;
    /// <summary>
    /// A null TankId stands for the pool's "all tanks" choice.
    /// </summary>
    [ObservableProperty] private ManualTankChoice? manualTank;
    [ObservableProperty] private string? manualLitersText;
    [ObservableProperty] private string? manualReason;

    public ObservableCollection<TankCountPoolDto> ManualFuels { get; } = new();
    public ObservableCollection<ManualTankChoice> ManualTanks { get; } = new();

    /// <summary>
    /// Lists the tanks of the chosen pool from the current Rows, with "all tanks" first and
    /// preselected. A null fuel leaves the list empty.
    /// </summary>
    partial void OnManualFuelChanged(TankCountPoolDto? value)
    {
        ManualTanks.Clear();
        if (value == null) return;
        ManualTanks.Add(new ManualTankChoice(null, _loc["DryOut.AllTanks"]));
        foreach (var t in Rows.Where(r => r.ProductId == value.ProductId && r.WarehouseId == value.WarehouseId))
            ManualTanks.Add(new ManualTankChoice(t.TankId, t.TankName));
        ManualTank = ManualTanks[0];
    }

    [RelayCommand]
    private async Task PrepareManualAsync()
    {
        if (ManualFuel is null) { StatusMessage = _loc["TankControl.PickFuel"]; return; }
        // Current culture is tried first, then invariant; group separators are read only in the
        // last try. Zero is rejected, and a negative value is a loss. For example, "-12,5" in a
        // comma-decimal culture gives -12.5.
        if (!decimal.TryParse(ManualLitersText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var liters)
            && !decimal.TryParse(ManualLitersText, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out liters)
            && !decimal.TryParse(ManualLitersText, NumberStyles.Number, CultureInfo.CurrentCulture, out liters)
            || liters == 0m)
        { StatusMessage = _loc["DryOut.ManualLitersInvalid"]; return; }
        if (string.IsNullOrWhiteSpace(ManualReason)) { StatusMessage = _loc["DryOut.ManualReasonNeeded"]; return; }
        if (!await MayBookAsync(_loc["DryOut.ManualApprovalAction"])) return;
        // Fuel, tank and trimmed reason are captured now, so the pending action books exactly what
        // the summary showed even if the selection changes before confirmation.
        var fuel = ManualFuel;
        var tankId = ManualTank?.TankId;
        var reason = ManualReason.Trim();
        // Value is liters times the pool's unit cost. For example, -12.5 L at 1.40 is shown as a
        // loss of 12.50 L worth 17.50.
        PendingText = string.Format(liters < 0 ? _loc["DryOut.ManualWillLoss"] : _loc["DryOut.ManualWillGain"],
                                    fuel.ProductName, Math.Abs(liters).ToString("N2"),
                                    Math.Abs(liters * fuel.UnitCost).ToString("N2"), reason);
        _pendingAction = async () =>
        {
            try
            {
                var posting = await _api.PostManualTankAdjustmentAsync(
                    new ManualTankAdjustmentDto(fuel.ProductId, fuel.WarehouseId, tankId, liters, reason),
                    _session.UserId ?? 1);
                // Inputs are cleared only after the server accepts the adjustment, and typed
                // counts are kept in the reload.
                ManualLitersText = null;
                ManualReason = null;
                DateTime time;
                TryParseTime(CountTimeText, out time);
                await LoadSheetAsync(time, keepCounts: true);
                await LoadHistoryAsync();
                StatusMessage = string.Format(_loc["TankControl.Booked"], posting.ProductName,
                                              posting.VarianceLiters.ToString("N2"), posting.VoucherNo);
            }
            catch (Exception ex) { StatusMessage = ex.Message; }
        };
    }
}
