/*
 * A WPF view model for a staff page. Through one API client it loads and edits staff setup, one
 * day's attendance, a weekly roster, a monthly salary sheet and a performance list, and it posts
 * salaries. The constructor starts loading all five sections without waiting, and changing the
 * attendance, roster or salary date reloads that section. Each save or post first checks a
 * permission on the CashDrops module, then calls the client, and most then reload so the grid
 * shows what the server now holds. Client exceptions from these commands are caught and shown in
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
/// Staff hub in one page: roster (week grid), attendance (manual marking
/// or fingerprint import), salary sheet (with shortage, advance and loan
/// deductions, posted with one click), and the performance board.
/// </summary>
public partial class PumpStaffViewModel : ObservableObject
{
    /// <summary>
    /// The empty first entry lets an attendance cell be left unmarked.
    /// </summary>
    public static readonly string[] Statuses = { "", "Present", "Late", "Absent", "Leave", "Off" };

    private readonly IPumpRoutineApiClient _routine;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    /// <summary>
    /// Receives the prompt text and returns true to go ahead; defaults to ConfirmPrompt.Ask.
    /// </summary>
    private readonly Func<string, bool> _confirm;
    /// <summary>
    /// Returns the chosen file's text, not its path, or null when nothing is picked.
    /// </summary>
    private readonly Func<string?> _pickFile;

    public PumpStaffViewModel(
        IPumpRoutineApiClient routine, PermissionContext permissions, LocalizationService loc,
        Func<string, bool>? confirm = null, Func<string?>? pickFile = null)
    {
        _routine = routine;
        _permissions = permissions;
        _loc = loc;
        _confirm = confirm ?? ConfirmPrompt.Ask;
        _pickFile = pickFile ?? PickAttendanceFile;
        // InitAsync catches its own exceptions, so discarding the task still reports failures; the
        // collections fill in after the constructor returns.
        _ = InitAsync();
    }

    public IReadOnlyList<string> StatusChoices => Statuses;
    public IReadOnlyList<string> PaymentModes { get; } = new[] { "Cash", "Bank" };

    // ---- setup -------------------------------------------------------------------
    public ObservableCollection<StaffSetupRow> Staff { get; } = new();

    /// <summary>
    /// The list is cleared before the await, so the grid is empty while the request is pending;
    /// errors go to the caller.
    /// </summary>
    private async Task LoadStaffAsync()
    {
        Staff.Clear();
        foreach (var d in await _routine.GetStaffAsync())
            Staff.Add(new StaffSetupRow(d));
    }

    [RelayCommand]
    private async Task SaveStaffAsync()
    {
        // Saving pay setup needs approve rights, while attendance and roster saves only need edit
        // rights.
        if (!_permissions.CanApprove(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // Rows are sent one by one; a row that fails TryRead stops the loop, leaving any
            // earlier rows already saved and the grid not reloaded.
            foreach (var row in Staff)
            {
                if (!row.TryRead(out var dto))
                {
                    StatusMessage = string.Format(_loc["Staff.BadPay"], row.Dto.FullName);
                    return;
                }
                await _routine.SaveStaffSetupAsync(dto);
            }
            await LoadStaffAsync();
            // The salary sheet is reloaded too, so it shows figures fetched after the setup
            // change.
            await LoadSalaryAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // ---- attendance --------------------------------------------------------------
    [ObservableProperty] private DateTime attendanceDate = DateTime.Today;

    /// <summary>
    /// Reloads the chosen day's rows without waiting for them.
    /// </summary>
    partial void OnAttendanceDateChanged(DateTime value) => _ = LoadAttendanceAsync();

    public ObservableCollection<AttendanceRow> Attendance { get; } = new();

    [RelayCommand]
    private async Task LoadAttendanceAsync()
    {
        Attendance.Clear();
        foreach (var d in await _routine.GetAttendanceAsync(AttendanceDate))
            Attendance.Add(new AttendanceRow(d));
    }

    [RelayCommand]
    private async Task SaveAttendanceAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // The whole day is sent in one call, keyed by AttendanceDate.
            await _routine.SaveAttendanceAsync(AttendanceDate, Attendance.Select(a => a.ToDto()).ToList());
            await LoadAttendanceAsync();
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    private static string? PickAttendanceFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Attendance log|*.dat;*.txt;*.csv|All files|*.*"
        };
        // ShowDialog returns bool?, so only an explicit true counts as a pick.
        return dlg.ShowDialog() == true ? File.ReadAllText(dlg.FileName) : null;
    }

    [RelayCommand]
    private async Task ImportFingerprintAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        string? content;
        // Picker failures, such as a file that cannot be read, end up in the status line.
        try { content = _pickFile(); }
        catch (Exception ex) { StatusMessage = ex.Message; return; }
        // A cancelled dialog or a blank file ends the command quietly.
        if (string.IsNullOrWhiteSpace(content)) return;

        try
        {
            var result = await _routine.ImportAttendanceDeviceAsync(content);
            await LoadAttendanceAsync();
            // Shows the applied count, then at most the first 12 problem lines, each on its own
            // line.
            StatusMessage = string.Format(_loc["Staff.FingerprintDone"], result.Applied) +
                            (result.Problems.Count > 0
                                ? "\n" + string.Join("\n", result.Problems.Take(12))
                                : "");
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    // ---- roster ------------------------------------------------------------------
    [ObservableProperty] private DateTime rosterWeek = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so (day + 6) % 7 is the number of days since Monday: Sunday
    /// gives 6, Monday 0, Wednesday 2. Any date picked is moved back to its week's Monday.
    /// </summary>
    private DateTime Monday => RosterWeek.Date.AddDays(-(((int)RosterWeek.DayOfWeek + 6) % 7));

    partial void OnRosterWeekChanged(DateTime value)
    {
        // RosterDayNames is computed, so its change must be raised by hand for the headers to
        // refresh.
        OnPropertyChanged(nameof(RosterDayNames));
        _ = LoadRosterAsync();
    }

    /// <summary>Column headers for the 7 days of the displayed week.</summary>
    public IReadOnlyList<string> RosterDayNames =>
        Enumerable.Range(0, 7).Select(i => Monday.AddDays(i).ToString("ddd dd")).ToList();

    public ObservableCollection<RosterRow> Roster { get; } = new();

    [RelayCommand]
    private async Task LoadRosterAsync()
    {
        Roster.Clear();
        foreach (var d in await _routine.GetRosterAsync(Monday))
            Roster.Add(new RosterRow(d));
    }

    [RelayCommand]
    private async Task SaveRosterAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        try
        {
            // The week is saved under its Monday; the grid is not reloaded afterwards.
            await _routine.SaveRosterAsync(Monday, Roster.Select(r => r.ToDto()).ToList());
            StatusMessage = _loc["CashDrops.Saved"];
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// Columns are a name column followed by the seven day headers; D0 to D6 line up with Monday to
    /// Sunday, and null cells print blank.
    /// </summary>
    [RelayCommand]
    private void PrintRoster() => SimplePrint.Table(
        string.Format(_loc["Staff.RosterTitle"], Monday.ToString("dd-MMM-yyyy")),
        new[] { _loc["Usage.Driver"] }.Concat(RosterDayNames).ToList(),
        Roster.Select(r => (IReadOnlyList<string>)new[]
        {
            r.FullName, r.D0 ?? "", r.D1 ?? "", r.D2 ?? "", r.D3 ?? "", r.D4 ?? "", r.D5 ?? "", r.D6 ?? ""
        }).ToList());

    // ---- salary ------------------------------------------------------------------
    [ObservableProperty] private DateTime salaryMonth = DateTime.Today.AddMonths(-1);

    /// <summary>
    /// The salary month defaults to the previous month; only its year and month are sent.
    /// </summary>
    partial void OnSalaryMonthChanged(DateTime value) => _ = LoadSalaryAsync();

    [ObservableProperty] private bool deductShortages = true;
    [ObservableProperty] private bool deductAdvances = true;
    [ObservableProperty] private bool deductLoans = true;
    [ObservableProperty] private string paymentMode = "Cash";

    public ObservableCollection<SalaryRow> Salary { get; } = new();

    [RelayCommand]
    private async Task LoadSalaryAsync()
    {
        Salary.Clear();
        foreach (var d in await _routine.GetSalarySheetAsync(SalaryMonth.Year, SalaryMonth.Month))
            // Already-posted months come back pre-ticked-off so they can't be
            // double posted by mistake.
            Salary.Add(new SalaryRow(d) { IsSelected = !d.Posted });
    }

    [RelayCommand]
    private async Task PostSalariesAsync()
    {
        if (!_permissions.CanApprove(PermissionModule.CashDrops))
        {
            StatusMessage = _loc["CashDrops.NoPermission"];
            return;
        }
        // Rows already posted are left out even if ticked again, so a post only covers unposted,
        // selected staff.
        var ids = Salary.Where(s => s.IsSelected && !s.Dto.Posted).Select(s => s.Dto.UserId).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = _loc["Staff.NoneToPost"];
            return;
        }
        // The prompt shows how many staff will be paid and for which month; declining posts
        // nothing.
        if (!_confirm(string.Format(_loc["Staff.ConfirmPost"], ids.Count, SalaryMonth.ToString("MMM yyyy"))))
            return;

        try
        {
            // The three deduction switches and the payment mode apply to every staff member in
            // this post; the returned value is the count shown.
            var posted = await _routine.PostSalariesAsync(new PostSalariesDto(
                SalaryMonth.Year, SalaryMonth.Month, ids,
                DeductShortages, DeductAdvances, DeductLoans, PaymentMode));
            StatusMessage = string.Format(_loc["Staff.Posted"], posted);
            // Reloading marks the new rows as posted, which unticks them.
            await LoadSalaryAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    /// <summary>
    /// N0 prints whole numbers with group separators in the current culture; the Signature column
    /// is left blank to sign on paper.
    /// </summary>
    [RelayCommand]
    private void PrintSalary() => SimplePrint.Table(
        string.Format(_loc["Staff.SalaryTitle"], SalaryMonth.ToString("MMMM yyyy")),
        new[] { _loc["Usage.Driver"], _loc["Staff.Basic"], _loc["Staff.Overtime"], _loc["Staff.Commission"],
                _loc["Staff.LeaveCut"], _loc["Staff.Deductions"], _loc["Staff.Net"], _loc["Staff.Signature"] },
        Salary.Select(s => (IReadOnlyList<string>)new[]
        {
            s.Dto.FullName, s.Dto.Basic.ToString("N0"), s.Dto.Overtime.ToString("N0"),
            s.Dto.Commission.ToString("N0"), s.Dto.LeaveDeduction.ToString("N0"),
            s.Dto.Deductions.ToString("N0"), s.Dto.Net.ToString("N0"), ""
        }).ToList());

    // ---- performance -------------------------------------------------------------
    [ObservableProperty] private DateTime perfFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// The performance range defaults to the first of this month through today; changing it does
    /// not reload, so LoadPerformanceAsync must be run.
    /// </summary>
    [ObservableProperty] private DateTime perfTo = DateTime.Today;

    public ObservableCollection<StaffPerformanceDto> Performance { get; } = new();

    [RelayCommand]
    private async Task LoadPerformanceAsync()
    {
        Performance.Clear();
        foreach (var d in await _routine.GetStaffPerformanceAsync(PerfFrom, PerfTo))
            Performance.Add(d);
    }

    // ---- lifecycle ---------------------------------------------------------------
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Sections load in a fixed order, and the first failure skips the rest.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            await LoadStaffAsync();
            await LoadAttendanceAsync();
            await LoadRosterAsync();
            await LoadSalaryAsync();
            await LoadPerformanceAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    [RelayCommand]
    private void PrintIdCards()
    {
        // Uses the static LocalizationService.Current and falls back to "Staff" when it is null.
        var shop = LocalizationService.Current?["Staff.IdCard"] ?? "Staff";
        // Each sticker pairs readable text (name, role, phone only when present, label and id)
        // with a code payload of "U:" plus the id in invariant culture, so the digits do not vary
        // with the user's locale.
        QrStickers.Print(Staff.Select(s => (
            $"{s.Dto.FullName}\n{s.Dto.RoleName}{(string.IsNullOrWhiteSpace(s.Phone) ? "" : "\n" + s.Phone)}\n{shop} #{s.Dto.UserId}",
            $"U:{s.Dto.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture)}")).ToList());
    }
}
