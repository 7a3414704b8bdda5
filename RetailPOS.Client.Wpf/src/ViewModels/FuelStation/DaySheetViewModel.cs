/*
 * Builds and saves a fuel-station day sheet for one time window, worked out from a date and a
 * shift kind. The constructor starts InitAsync, which fills the lookup lists once (attendants,
 * vehicles, tanks and their fuels, parties, bank accounts) and then calls LoadAsync. LoadAsync
 * fetches a template for the window and rebuilds every grid, and any date or shift change calls it
 * again. The _loading flag keeps the change handlers from starting loads during setup and during
 * the move after a save. SaveAsync checks permission, window and attendant, turns grid text into
 * DTOs through TryBuild and Num, asks for confirmation, posts the sheet and moves on to the next
 * shift.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// The day sheet, one screen per shift. A shift kind picks the usual window, and a change moves the
/// whole sheet. Every grid lets the operator correct whatever the auto-fill read. Nozzle rates come
/// from <see cref="IDaySheetApiClient.GetTemplateAsync"/>.
/// </summary>
public partial class DaySheetViewModel : ObservableObject
{
    private readonly IDaySheetApiClient _api;
    private readonly IFuelStationApiClient _fuel;
    private readonly ICashVoucherApiClient _vouchers;
    private readonly IAccountingApiClient _accounting;
    private readonly IUserManagementApiClient _users;
    private readonly UserSessionService _session;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Yes/no prompt used by Save and by row removal; the constructor falls back to
    /// ConfirmPrompt.Ask when none is passed.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// While true, OnSheetDateChanged and OnShiftKindChanged skip their reload, so InitAsync and
    /// MoveToNextShift can change several properties and still end with a single explicit load.
    /// </summary>
    private bool _loading;
    /// <summary>Counts load requests so only the latest one fills the grids.</summary>
    private int _loadVersion;

    public DaySheetViewModel(
        IDaySheetApiClient api, IFuelStationApiClient fuel, ICashVoucherApiClient vouchers,
        IAccountingApiClient accounting, IUserManagementApiClient users, UserSessionService session,
        PermissionContext permissions, LocalizationService loc, Func<string, bool>? confirm = null)
    {
        _api = api;
        _fuel = fuel;
        _vouchers = vouchers;
        _accounting = accounting;
        _users = users;
        _session = session;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        // The sheet opens on yesterday's date.
        _sheetDate = DateTime.Today.AddDays(-1);
        ShiftKinds = [new ShiftKindChoice("Day", _loc["DaySheet.KindDay"]),
            new ShiftKindChoice("Night", _loc["DaySheet.KindNight"]),
            new ShiftKindChoice("Custom", _loc["DaySheet.KindCustom"])];
        // Assigning the field rather than the property skips OnShiftKindChanged. The first window
        // therefore comes from the StartText/EndText initializers, 07:00 to 19:00, which match
        // Day.
        _shiftKind = ShiftKinds[0];
        // The task is not awaited. InitAsync catches lookup failures itself and reports them
        // through StatusMessage.
        _ = InitAsync();
    }

    public ObservableCollection<UserListItemDto> Attendants { get; } = [];
    public ObservableCollection<CreditVehicleDto> Vehicles { get; } = [];
    public ObservableCollection<ShiftFuelChoice> Fuels { get; } = [];
    public ObservableCollection<TankDto> Tanks { get; } = [];
    public ObservableCollection<VoucherPartyDto> Parties { get; } = [];
    public ObservableCollection<BankAccountOptionDto> BankAccounts { get; } = [];
    public ObservableCollection<DaySheetReadingRow> Readings { get; } = [];
    public ObservableCollection<DaySheetSlipRow> Slips { get; } = [];
    public ObservableCollection<DaySheetOwnUseRow> OwnUses { get; } = [];
    public ObservableCollection<DaySheetCardRow> Cards { get; } = [];
    public ObservableCollection<DaySheetVoucherRow> Vouchers { get; } = [];
    public ObservableCollection<DaySheetDipRow> Dips { get; } = [];

    public string[] VoucherDirections { get; } = ["Receipt", "Payment"];
    public string[] CardModes { get; } = ["Card", "Bank", "Wallet", "Cheque"];
    public string[] VoucherModes { get; } = ["Cash", "Bank", "Card", "Wallet", "Cheque"];

    [ObservableProperty] private DateTime _sheetDate;
    [ObservableProperty] private ShiftKindChoice _shiftKind;
    public ShiftKindChoice[] ShiftKinds { get; }
    /// <summary>
    /// A computed property with no change notification of its own; OnShiftKindChanged raises it.
    /// </summary>
    public bool IsCustom => ShiftKind.Key == "Custom";

    partial void OnSheetDateChanged(DateTime value)
    {
        if (!_loading) _ = LoadAsync();
    }

    /// <summary>Day opens at 07:00 and a night sheet closes at 07:00; custom keeps what's typed.</summary>
    partial void OnShiftKindChanged(ShiftKindChoice value)
    {
        // Night runs from 19:00 to 07:00. TryGetWindow rolls an end that falls at or before the
        // start into the next day, so this pair spans midnight.
        if (value.Key == "Day") { StartText = "07:00"; EndText = "19:00"; }
        else if (value.Key == "Night") { StartText = "19:00"; EndText = "07:00"; }
        // Custom leaves StartText and EndText as they are, but the reload below still runs for the
        // current window.
        OnPropertyChanged(nameof(IsCustom));
        if (!_loading) _ = LoadAsync();
    }

    [ObservableProperty] private string _startText = "07:00";
    [ObservableProperty] private string _endText = "19:00";
    [ObservableProperty] private UserListItemDto? _attendant;
    [ObservableProperty] private string _openingCashText = "0";
    [ObservableProperty] private string _cashCountedText = string.Empty;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _overlapText;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Derived from OverlapText; OnOverlapTextChanged raises it.
    /// </summary>
    public bool HasOverlap => !string.IsNullOrEmpty(OverlapText);

    partial void OnStartTextChanged(string value) => OnPropertyChanged(nameof(WindowText));

    partial void OnEndTextChanged(string value) => OnPropertyChanged(nameof(WindowText));

    partial void OnOverlapTextChanged(string? value) => OnPropertyChanged(nameof(HasOverlap));

    /// <summary>
    /// Both times are parsed with the invariant culture and added to the sheet date. For date D,
    /// Night gives D 19:00 to D+1 07:00, and a start equal to the end gives a full 24-hour window.
    /// </summary>
    public bool TryGetWindow(out DateTime from, out DateTime to)
    {
        // Out parameters must be set before the early false return.
        from = to = default;
        if (!TimeSpan.TryParse(StartText, CultureInfo.InvariantCulture, out var start)
            || !TimeSpan.TryParse(EndText, CultureInfo.InvariantCulture, out var end))
        {
            return false;
        }
        from = SheetDate.Date + start;
        to = SheetDate.Date + end;
        // The comparison uses <= rather than <, so equal times give 24 hours rather than an empty
        // window.
        if (to <= from) to = to.AddDays(1);
        return true;
    }

    /// <summary>
    /// Shows the parsed window, or the bad-time message when either text fails to parse. It is
    /// raised again whenever StartText or EndText changes.
    /// </summary>
    public string WindowText => TryGetWindow(out var from, out var to)
        ? $"{from:g} - {to:g}" : _loc["DaySheet.BadTime"];

    /// <summary>
    /// These totals are computed on every read with no caching; TotalsText builds on them and is
    /// refreshed through RaiseTotals.
    /// </summary>
    public decimal TotalLiters => Readings.Sum(r => r.Liters);
    public decimal TotalAmount => Readings.Sum(r => r.Amount);
    public decimal CreditTotal => Slips.Sum(s => s.Amount);
    public decimal CardTotal => Cards.Sum(c => c.Amount);

    /// <summary>A litre of your own use is a litre that left the tank — it's money lost, same as a slip.</summary>
    public string TotalsText => string.Format(_loc["DaySheet.Totals"],
        TotalLiters.ToString("N2"), TotalAmount.ToString("N0"), CreditTotal.ToString("N0"), CardTotal.ToString("N0"),
        (TotalAmount - CreditTotal - CardTotal - OwnUses.Sum(o => o.Liters
            * (Readings.FirstOrDefault(r => r.ProductId == o.Fuel?.ProductId)?.Rate ?? 0))).ToString("N0"));

    /// <summary>Rows call this so the totals bar re-reads.</summary>
    internal void RaiseTotals() => OnPropertyChanged(nameof(TotalsText));

    private async Task InitAsync()
    {
        // A date or shift change made while the lookups are loading does not start its own load.
        // The final LoadAsync below picks up whatever window is current by then.
        _loading = true;
        try
        {
            // Only active users go in, sorted by full name.
            foreach (var u in (await _users.GetUsersAsync()).Where(u => u.IsActive).OrderBy(u => u.FullName))
            {
                Attendants.Add(u);
            }

            // Prefers the logged-in user, falls back to the first attendant, and stays null when
            // the list is empty.
            Attendant = Attendants.FirstOrDefault(a => a.Id == _session.UserId) ?? Attendants.FirstOrDefault();

            foreach (var v in (await _fuel.GetCreditVehiclesAsync()).Where(v => v.IsActive).OrderBy(v => v.PlateNumber))
            {
                Vehicles.Add(v);
            }

            // Fuels holds one entry per product found among active tanks. For example, two diesel
            // tanks and one petrol tank give two Fuels, named after the first tank seen for each
            // product.
            foreach (var t in (await _fuel.GetTanksAsync()).Where(t => t.IsActive))
            {
                Tanks.Add(t);
                if (Fuels.All(f => f.ProductId != t.ProductId))
                {
                    Fuels.Add(new ShiftFuelChoice(t.ProductId, t.ProductName));
                }
            }

            foreach (var p in (await _vouchers.GetPartiesAsync()).OrderBy(p => p.Name))
            {
                Parties.Add(p);
            }

            foreach (var b in await _accounting.GetBankAccountsAsync())
            {
                BankAccounts.Add(b);
            }
        }
        catch (Exception ex)
        {
            // One failing call stops the remaining lookups. Lists filled before it keep their
            // entries.
            StatusMessage = UserMessage.From(ex);
        }
        finally
        {
            _loading = false;
        }

        // This sits outside the try, so the first load runs even after a lookup failure.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Each call takes a new version number. After the await, any call that started later has
        // raised the counter, and this call's results are dropped.
        var version = ++_loadVersion;
        // The counter rises before this check, so a window that fails to parse still supersedes
        // any load already in flight.
        if (!TryGetWindow(out var from, out var to))
        {
            StatusMessage = _loc["DaySheet.BadTime"];
            return;
        }

        try
        {
            IsBusy = true;
            var template = await _api.GetTemplateAsync(from, to);
            // Guards against an older, slower response overwriting a newer one.
            if (version != _loadVersion) return;

            // Reading rows are rebuilt from the template's nozzles. Each row receives this view
            // model, which other code can use to reach RaiseTotals and RateFor.
            Readings.Clear();
            foreach (var n in template.Nozzles)
            {
                Readings.Add(new DaySheetReadingRow(n, this));
            }

            // Every grid the operator filled is cleared, so changing the date or shift throws away
            // unsaved entries.
            Slips.Clear();
            OwnUses.Clear();
            Cards.Clear();
            Vouchers.Clear();
            Dips.Clear();
            // One empty dip row is created per active tank. The rows come from the Tanks lookup,
            // not from the template.
            foreach (var t in Tanks)
            {
                Dips.Add(new DaySheetDipRow(t));
            }

            CashCountedText = string.Empty;
            Notes = null;
            // Lists each overlapping shift as "#id (opened time)", comma-separated. An empty
            // overlap list clears the text, which also hides HasOverlap.
            OverlapText = template.Overlaps.Count == 0 ? null
                : string.Format(_loc["DaySheet.Overlap"],
                    string.Join(", ", template.Overlaps.Select(o => $"#{o.ShiftSessionId} ({o.OpenedAt:g})")));
            OnPropertyChanged(nameof(WindowText));
            RaiseTotals();
        }
        catch (Exception ex)
        {
            // Only the newest load may report an error or clear IsBusy. Superseded calls leave
            // both alone.
            if (version == _loadVersion) StatusMessage = UserMessage.From(ex);
        }
        finally
        {
            if (version == _loadVersion) IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NextDayAsync()
    {
        // The sheet never moves past today. A sheet already dated today, or later, stays where it
        // is.
        if (SheetDate.Date >= DateTime.Today)
        {
            StatusMessage = _loc["DaySheet.NoNextDay"];
            return;
        }

        // The setter already triggers a load through OnSheetDateChanged. The explicit call then
        // takes a newer version, so the first load's result is dropped.
        SheetDate = SheetDate.AddDays(1);
        await LoadAsync();
    }

    /// <summary>
    /// Prints a blank sheet with one row per nozzle: the opening reading and the rate are filled in,
    /// closing, litres and amount are left to write by hand.
    /// </summary>
    [RelayCommand]
    private void PrintBlankSheet()
    {
        // Builds eight cells per nozzle to match the eight headers below. Closing, litres and
        // amount are empty strings.
        var rows = Readings.Select(r => new[]
        {
            r.PumpName, r.NozzleNumber, r.ProductName, r.OpeningText, "", "", r.Rate.ToString("N2"), "",
        }).ToList();
        // The title carries the long weekday and date and the raw StartText/EndText, not the
        // parsed window.
        SimplePrint.Table(
            string.Format(_loc["DaySheet.BlankTitle"], SheetDate.ToString("dddd dd-MMM-yyyy"), StartText, EndText),
            [_loc["ShiftFix.ColPump"], _loc["ShiftFix.ColNozzle"], _loc["UI.FuelType"], _loc["NozzleStep.ColOpening"],
                _loc["NozzleStep.ColClosing"], _loc["Label.Liters"], _loc["DaySheet.Rate"], _loc["Common.Amount"]],
            rows, _loc["DaySheet.BlankFooter"]);
    }

    /// <summary>The rate the sheet's readings carry for a fuel, or zero when none does.</summary>
    internal decimal RateFor(int productId) => Readings.FirstOrDefault(r => r.ProductId == productId)?.Rate ?? 0;

    /// <summary>
    /// New slip rows receive this view model, as reading rows do.
    /// </summary>
    [RelayCommand] private void AddSlip() => Slips.Add(new DaySheetSlipRow(this));
    [RelayCommand] private void RemoveSlip(DaySheetSlipRow? row)
    {
        // Since && binds tighter than ||, a row with no vehicle and blank litres is removed
        // without asking. Any other row needs confirmation, and a null row is ignored.
        if (row is not null && (row.Vehicle is null && string.IsNullOrWhiteSpace(row.LitersText)
            || _confirm(_loc["DaySheet.ConfirmRemoveRow"])))
        {
            Slips.Remove(row);
            RaiseTotals();
        }
    }
    [RelayCommand] private void AddOwnUse() => OwnUses.Add(new DaySheetOwnUseRow(this));
    [RelayCommand] private void RemoveOwnUse(DaySheetOwnUseRow? row)
    {
        // An own-use row is judged empty by its litres alone.
        if (row is not null && (string.IsNullOrWhiteSpace(row.LitersText) || _confirm(_loc["DaySheet.ConfirmRemoveRow"])))
        {
            OwnUses.Remove(row);
            RaiseTotals();
        }
    }
    /// <summary>
    /// New card rows get the bank account marked default, else the first one, else null when there
    /// are no accounts.
    /// </summary>
    [RelayCommand]
    private void AddCard() => Cards.Add(new DaySheetCardRow(this)
        { Account = BankAccounts.FirstOrDefault(b => b.IsDefault) ?? BankAccounts.FirstOrDefault() });
    [RelayCommand]
    private void RemoveCard(DaySheetCardRow? row)
    {
        if (row is not null && (string.IsNullOrWhiteSpace(row.AmountText)
            || _confirm(_loc["DaySheet.ConfirmRemoveRow"])))
        {
            Cards.Remove(row);
            RaiseTotals();
        }
    }
    /// <summary>
    /// Voucher rows are built without the view model, and their removal skips RaiseTotals because
    /// vouchers play no part in TotalsText.
    /// </summary>
    [RelayCommand] private void AddVoucher() => Vouchers.Add(new DaySheetVoucherRow());
    [RelayCommand]
    private void RemoveVoucher(DaySheetVoucherRow? row)
    {
        if (row is not null && (row.Party is null && string.IsNullOrWhiteSpace(row.AmountText)
            || _confirm(_loc["DaySheet.ConfirmRemoveRow"])))
        {
            Vouchers.Remove(row);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The checks run in order: permission, window, attendant, grid contents. The first failure
        // sets StatusMessage and stops before any prompt or network call.
        if (!_permissions.CanAdd(PermissionModule.Shifts))
        {
            StatusMessage = _loc["ShiftFix.NoPermission"];
            return;
        }
        if (!TryGetWindow(out var from, out var to))
        {
            StatusMessage = _loc["DaySheet.BadTime"];
            return;
        }
        if (Attendant is null)
        {
            StatusMessage = _loc["DaySheet.PickAttendant"];
            return;
        }
        if (!TryBuild(out var sheet, from, to, out var problem))
        {
            StatusMessage = problem;
            return;
        }
        // TryBuild sets sheet whenever it returns true. Declining the prompt leaves all grids as
        // they are.
        if (!_confirm(string.Format(_loc["DaySheet.Confirm"], WindowText, Attendant.FullName,
            TotalLiters.ToString("N2"), sheet!.Slips.Count, sheet.Vouchers.Count)))
        {
            return;
        }

        try
        {
            IsBusy = true;
            var result = await _api.SaveAsync(sheet);
            // The message shows the saved shift's id and figures, with "-" when the server gives
            // no cash difference. Any warnings are appended after a space.
            StatusMessage = string.Format(_loc["DaySheet.Saved"], result.ShiftSessionId,
                result.LitersSold.ToString("N2"), result.SalesAmount.ToString("N0"),
                result.ExpectedCash.ToString("N0"), result.CashDifference?.ToString("N0") ?? "-")
                + (result.Warnings.Count > 0 ? " " + string.Join(" ", result.Warnings) : string.Empty);
            // Reached only after a successful save. A failed save keeps the operator's entries for
            // another try.
            MoveToNextShift();
        }
        catch (Exception ex)
        {
            StatusMessage = UserMessage.From(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>After a save the screen moves on: a Day sheet goes to the same date's Night, a Night sheet to the next date's Day.</summary>
    private void MoveToNextShift()
    {
        // _loading keeps both change handlers quiet, so the one LoadAsync at the end runs for the
        // new window.
        _loading = true;
        if (ShiftKind.Key == "Day")
        {
            // Setting ShiftKind still runs OnShiftKindChanged, which rewrites StartText/EndText to
            // the Night times. For Custom, neither branch runs and the same window reloads.
            ShiftKind = ShiftKinds[1];
        }
        else if (ShiftKind.Key == "Night")
        {
            ShiftKind = ShiftKinds[0];
            SheetDate = SheetDate.AddDays(1);
        }
        _loading = false;
        _ = LoadAsync();
    }

    /// <summary>
    /// Walks the grids in a fixed order: readings, slips, own use, cards, vouchers, dips, then the
    /// cash fields. The first bad row ends the build with a message naming its nozzle, grid or
    /// tank. Only readings without a closing value and dips without litres are skipped. Every row
    /// in the other grids must be complete.
    /// </summary>
    private bool TryBuild(out DaySheetDto? sheet, DateTime from, DateTime to, out string problem)
    {
        sheet = null;
        problem = string.Empty;
        var readings = new List<DaySheetReadingDto>();
        foreach (var r in Readings)
        {
            // A blank closing leaves the nozzle out of the saved sheet rather than failing it.
            if (string.IsNullOrWhiteSpace(r.ClosingText))
            {
                continue;
            }
            // Opening and closing must parse. A blank test amount counts as 0.
            if (!Num(r.OpeningText, out var opening) || !Num(r.ClosingText, out var closing)
                || !Num(string.IsNullOrWhiteSpace(r.TestText) ? "0" : r.TestText, out var test))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], $"{r.PumpName} / {r.NozzleNumber}");
                return false;
            }
            // The rate comes straight from the template row; the operator does not edit it here.
            readings.Add(new DaySheetReadingDto(r.NozzleId, opening, closing, test, r.Rate));
        }

        var slips = new List<DaySheetSlipDto>();
        foreach (var s in Slips)
        {
            if (s.Vehicle is null || s.Fuel is null || !Num(s.LitersText, out var l) || !Num(s.RateText, out var rate))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], _loc["DaySheet.Slips"]);
                return false;
            }
            // A blank slip number is sent as null; otherwise it is trimmed.
            slips.Add(new DaySheetSlipDto(s.Vehicle.Id, s.Fuel.ProductId, l, rate, string.IsNullOrWhiteSpace(s.SlipNo) ? null : s.SlipNo.Trim()));
        }

        var ownUses = new List<DaySheetOwnUseDto>();
        foreach (var o in OwnUses)
        {
            // An own-use row needs a fuel, numeric litres and a non-blank recipient, which is
            // trimmed.
            if (o.Fuel is null || !Num(o.LitersText, out var l) || string.IsNullOrWhiteSpace(o.IssuedTo))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], _loc["OwnUse.Title"]);
                return false;
            }
            ownUses.Add(new DaySheetOwnUseDto(o.Fuel.ProductId, l, o.IssuedTo.Trim()));
        }

        var cards = new List<PaymentPartDto>();
        foreach (var c in Cards)
        {
            if (!Num(c.AmountText, out var amount))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], _loc["DaySheet.Cards"]);
                return false;
            }
            // A card row needs only a numeric amount. The reference becomes null when blank, and
            // the account id is null when no account is picked.
            cards.Add(new PaymentPartDto(c.Mode, amount, string.IsNullOrWhiteSpace(c.Reference) ? null : c.Reference.Trim(), c.Account?.Id));
        }

        var vouchers = new List<DaySheetVoucherDto>();
        foreach (var v in Vouchers)
        {
            // A voucher row needs a party and a numeric amount. The party's kind and id are both
            // sent.
            if (v.Party is null || !Num(v.AmountText, out var amount))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], _loc["DaySheet.Vouchers"]);
                return false;
            }
            vouchers.Add(new DaySheetVoucherDto(v.Direction, v.Party.Kind, v.Party.Id, amount, v.Mode, null, v.Notes));
        }

        var dips = new List<DaySheetDipDto>();
        foreach (var d in Dips.Where(d => !string.IsNullOrWhiteSpace(d.LitersText)))
        {
            if (!Num(d.LitersText, out var liters))
            {
                problem = string.Format(_loc["DaySheet.BadRow"], d.TankName);
                return false;
            }
            dips.Add(new DaySheetDipDto(d.TankId, liters, null));
        }

        // Blank opening cash counts as 0. Text that fails to parse is quoted back in the message.
        if (!Num(string.IsNullOrWhiteSpace(OpeningCashText) ? "0" : OpeningCashText, out var openingCash))
        {
            problem = string.Format(_loc["ShiftFix.BadNumber"], OpeningCashText);
            return false;
        }
        // Blank counted cash stays null, which is kept distinct from a count of zero.
        decimal? cashCounted = null;
        if (!string.IsNullOrWhiteSpace(CashCountedText))
        {
            if (!Num(CashCountedText, out var counted))
            {
                problem = string.Format(_loc["ShiftFix.BadNumber"], CashCountedText);
                return false;
            }
            cashCounted = counted;
        }

        // The null-forgiving operator relies on SaveAsync checking Attendant before it calls
        // TryBuild.
        sheet = new DaySheetDto(from, to, Attendant!.Id, openingCash, cashCounted, readings, slips, ownUses, cards, vouchers, dips, Notes);
        return true;
    }

    /// <summary>Grid text follows the machine's culture, but a number typed with "." still has to read.</summary>
    internal static bool Num(string text, out decimal value) =>
        text?.Contains('.') == true && CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != "."
            ? decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
            : decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
                || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
