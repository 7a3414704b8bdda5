using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
#if LEGACY_DUPLICATE // other version (AttendanceUsers/AttendancePunches tables); PumpRoutineService.AttendanceImport.cs imports the device file
    public async Task<PumpImportResultDto> ImportAttendanceDeviceAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Nothing to import.");
        var lines = (text ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0)
            throw new InvalidOperationException("Nothing to import.");
        var first = lines[0];
        // The delimiter comes from the first line only: tab, then semicolon, then pipe, else
        // comma.
        var delim = first.Contains('\t') ? '\t' : first.Contains(';') ? ';' : first.Contains('|') ? '|' : ',';
        var rows = lines.Select(l => l.Split(delim).Select(c => c.Trim().Trim('"')).ToArray()).ToList();
        // A single line is rejected even when it has no header.
        if (rows.Count < 2)
            throw new InvalidOperationException("Nothing to import.");
        var header = rows[0];
        string? Match(params string[] keys)
        {
            // Columns are scanned in the outer loop, so the lowest-index column matching any key
            // wins over key order. The index comes back as a string, or null when no column
            // matches.
            for (int i = 0; i < header.Length; i++)
                foreach (var k in keys)
                    if (header[i].Replace(" ", "").ToLowerInvariant().Contains(k.Replace(" ", "").ToLowerInvariant())) return i.ToString();
            return null;
        }
        // The first row counts as a header if it holds no punch date and any cell contains any key,
        // ignoring spaces and case.
        // Without a header, column 0 is the date, 1 the code and 2 the device, and the direction
        // is unknown.
        bool hasHeader = ParsePunch(header) == null && TryParsePunch(header) == null && Match("punch", "date", "time", "datetime", "employee", "empname", "code", "emp", "userid", "type", "direction", "io", "device", "hostname", "hostname") != null;
        var dtCol = hasHeader && Match("punch", "date", "time", "datetime") != null ? int.Parse(Match("punch", "date", "time", "datetime")!) : 0;
        var codeCol = hasHeader && Match("empcode", "code", "emp", "userid") != null ? int.Parse(Match("empcode", "code", "emp", "userid")!) : (hasHeader ? -1 : 1);
        var dirCol = hasHeader && Match("type", "direction", "io", "in/out") != null ? int.Parse(Match("type", "direction", "io", "in/out")!) : -1;
        var devCol = hasHeader && Match("device", "hostname", "devicename") != null ? int.Parse(Match("device", "hostname", "devicename")!) : (hasHeader ? -1 : 2);
        var data = hasHeader ? lines.Skip(1).Select(l => l.Split(delim).Select(c => c.Trim().Trim('"')).ToArray()).ToList() : rows;
        var users = await _db.AttendanceUsers.ToListAsync(ct);
        var byCode = new Dictionary<string, AttendanceUser>(StringComparer.OrdinalIgnoreCase);
        // Codes are trimmed and matched case-insensitively; a later user with the same code
        // replaces an earlier one.
        foreach (var u in users) if (!string.IsNullOrEmpty(u.EmployeeCode)) byCode[u.EmployeeCode!.Trim()] = u;
        var punches = new List<AttendancePunch>();
        int skipped = 0, duplicates = 0;
        foreach (var f in data)
        {
            if (f.Length < dtCol + 1) { skipped++; continue; }
            // The date is found by scanning every field, not only the date column; the date column
            // only sets the minimum row length.
            DateTime? when = ParsePunch(f) ?? TryParsePunch(f);
            if (when == null) { skipped++; continue; }
            string? code = codeCol >= 0 && codeCol < f.Length ? f[codeCol] : null;
            // Only a value that starts with "out" in any case after trimming gives "out". Any other
            // value, or no direction column, gives "in".
            string? punch = dirCol >= 0 && dirCol < f.Length && f[dirCol].Trim().StartsWith("out", StringComparison.OrdinalIgnoreCase) ? "out" : "in";
            string? dev = devCol >= 0 && devCol < f.Length ? f[devCol] : null;
            // An unknown code leaves the user unset, and the punch is stored with UserId 0.
            var user = code != null && byCode.TryGetValue(code, out var u) ? u : null;
            // A missing or non-numeric device becomes 0.
            int deviceId = dev != null && int.TryParse(dev, out var d) ? d : 0;
            var t = when.Value.Ticks;
            // Duplicates are looked for only among rows of this import, never against punches
            // already saved.
            if (punches.Any(p => p.UserId == (user?.Id) && p.PunchType == punch && p.PunchTime.Ticks == t && p.DeviceId == deviceId)) { duplicates++; continue; }
            punches.Add(new AttendancePunch { UserId = user?.Id ?? 0, EmployeeCode = code, PunchType = punch, PunchTime = when.Value, DeviceId = deviceId });
        }
        if (punches.Count == 0) 
            return new PumpImportResultDto(punches: 0, users: 0, skippedRows: skipped, duplicates: duplicates, shifts: 0, message: "No valid rows found.");
        foreach (var p in punches) _db.AttendancePunches.Add(p);
        // Punches are saved before the shift rebuild runs.
        await _db.SaveChangesAsync(ct);
        int shifts = await RebuildShiftsAsync(ct);
        // The user count is all attendance users loaded, not only the matched ones.
        return new PumpImportResultDto(punches.Count, users.Count, skipped, duplicates, shifts);
    }
#endif
    internal static DateTime? ParsePunch(IReadOnlyList<string> fields)
    {
        for (int i = 0; i < fields.Count; i++)
        {
            if (DateTime.TryParseExact(fields[i], PunchFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            // A field joined to the next one with a space is also tried, so a separate date column
            // followed by a time column parses as one value. The leftmost match wins.
            if (i + 1 < fields.Count && DateTime.TryParseExact(fields[i] + " " + fields[i + 1], PunchFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        }
        return null;
    }
#if LEGACY_DUPLICATE // other version (JournalEntryLine.EntryDate, object-initialiser BankLineDto); PumpRoutineService.BankLines.cs is built
    public async Task<IReadOnlyList<BankLineDto>> GetBankLinesAsync(int accountId, DateTime from, DateTime to, CancellationToken ct = default)
    {
        var cleared = _db.BankClearings.Select(c => c.JournalEntryLineId).Distinct();
        return await _db.JournalEntryLines.Where(l => l.AccountId == accountId && l.EntryDate >= from && l.EntryDate < to)
            .OrderBy(l => l.EntryDate).ThenBy(l => l.Journal.VoucherNo)
            .Select(l => new BankLineDto { Id = l.Id, VoucherNo = l.Journal.VoucherNo, EntryDate = l.EntryDate, Narration = l.Journal.Description, Debit = l.DebitAmount, Credit = l.CreditAmount, Cleared = cleared.Contains(l.Id) })
            .ToListAsync(ct);
    }
#endif
    public async Task SetClearedAsync(IReadOnlyList<int> lineIds, DateTime? clearedOn, string? statementRef, CancellationToken ct = default)
    {
        var existing = await _db.BankClearings.Where(c => lineIds.Contains(c.JournalEntryLineId)).ToListAsync(ct);
        if (clearedOn == null)
        {
            // A null date un-clears by soft-deleting the existing records.
            foreach (var e in existing) e.IsDeleted = true;
        }
        else
        {
            // Only lines without a clearing record get one; existing records keep their earlier
            // date and reference.
            foreach (var id in lineIds.Except(existing.Select(e => e.JournalEntryLineId)))
                _db.BankClearings.Add(new BankClearing { JournalEntryLineId = id, ClearedOn = clearedOn.Value, StatementRef = statementRef });
        }
        await _db.SaveChangesAsync(ct);
    }
#if LEGACY_DUPLICATE // other version; PumpRoutineService.BankLines.cs is built
    /// <summary>
    /// The end date is inclusive here, unlike the half-open range of GetBankLinesAsync. Balance is
    /// debits minus credits.
    /// </summary>
    public async Task<decimal> GetBookBalanceAsync(int accountId, DateTime asOf, bool clearedOnly, CancellationToken ct = default)
    {
        if (clearedOnly)
        {
            var cleared = _db.BankClearings.Select(c => c.JournalEntryLineId);
            return await _db.JournalEntryLines.Where(l => l.AccountId == accountId && l.EntryDate <= asOf && cleared.Contains(l.Id))
                .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);
        }
        return await _db.JournalEntryLines.Where(l => l.AccountId == accountId && l.EntryDate <= asOf)
            .SumAsync(l => l.DebitAmount - l.CreditAmount, ct);
    }
#endif
    public async Task<SafeSummaryDto> GetSafeSummaryAsync(CancellationToken ct = default)
    {
        // The nullable cast makes an empty set sum to null, which becomes 0 instead of failing.
        decimal drops = await _db.ShiftCashMovements.AsNoTracking().Where(m => m.Kind == ShiftCashMovementKind.SafeDrop).SumAsync(m => (decimal?)m.Amount, ct) ?? 0;
        decimal pickups = await _db.StationRegisterEntries.AsNoTracking().Where(e => e.Kind == "CashPickup").SumAsync(e => (decimal?)e.Amount, ct) ?? 0;
        decimal deposits = await _db.StationRegisterEntries.AsNoTracking().Where(e => e.Kind == "SafeDeposit").SumAsync(e => (decimal?)e.Amount, ct) ?? 0;
        var entries = await _db.StationRegisterEntries.AsNoTracking().Where(e => e.Kind == "CashPickup" || e.Kind == "SafeDeposit")
            .OrderByDescending(e => e.EntryDate).Take(30).ToListAsync(ct);
        // Safe balance is drops minus pickups minus deposits. For example, 5000 dropped, 1200
        // picked up and 3000 deposited leaves 800.
        return new SafeSummaryDto(drops, pickups, deposits, drops - pickups - deposits, await ToRegisterDtosAsync(entries, ct));
    }
    public async Task<int> DepositSafeToBankAsync(decimal amount, int? bankAccountId, string? slipNo, int userId, CancellationToken ct = default)
    {
        if (amount <= 0) throw new InvalidOperationException("The amount must be greater than zero.");
        var s = await GetSafeSummaryAsync(ct);
        if (amount > s.Balance) throw new InvalidOperationException($"The safe holds only {s.Balance:N2}.");
        var entry = new StationRegisterEntry { Kind = "SafeDeposit", EntryDate = DateTime.Now, Title = "Safe cash to bank", RefNo = slipNo, Amount = amount, UserId = userId };
        _db.StationRegisterEntries.Add(entry);
        // The register entry is saved first so its Id exists for the voucher number. For example,
        // Id 42 gives REG-000042.
        await _db.SaveChangesAsync(ct);

        var bankAcc = await _db.ResolveMoneyAccountAsync(PaymentMode.BankTransfer, bankAccountId, legacyBank: true, ct: ct);
        var cash = await _db.GetSystemAccountAsync("1000", ct);
        var vno = "REG-" + entry.Id.ToString("D6");
        // Debit bank and credit account "1000" by the same amount, so the voucher balances.
        _db.JournalEntries.Add(new JournalEntry
        {
            VoucherNo = vno, VoucherType = VoucherType.Contra, EntryDate = entry.EntryDate, ReferenceNo = vno,
            Description = "Safe cash deposited to bank" + (slipNo == null ? "" : " (slip " + slipNo + ")"),
            Lines = new List<JournalEntryLine> {
                new() { AccountId = bankAcc.Id, DebitAmount = amount },
                new() { AccountId = cash.Id, CreditAmount = amount }
            }
        });
        entry.VoucherNo = vno;
        await _db.SaveChangesAsync(ct);
        return entry.Id;
    }
#if LEGACY_DUPLICATE // other version; PumpRoutineService.DailyProfit.cs fills DailyProfitDto
    public async Task<IReadOnlyList<DailyProfitDto>> GetDailyProfitAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var days = (await _db.JournalEntryLines
            .Where(l => l.EntryDate >= from && l.EntryDate < to && (l.Account.AccountType == AccountType.Income || l.Account.AccountType == AccountType.Expense) && l.SourceType != "OpeningBalance")
            .Select(l => new { l.EntryDate, l.AccountId, l.Account.AccountType, l.Account.Code, l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct))
            .GroupBy(l => l.EntryDate.Date)
            .Select(g => new DailyProfitDto {
                Day = g.Key,
                Sales = g.Where(l => l.AccountType == AccountType.Income).Sum(l => l.CreditAmount - l.DebitAmount),
                CostOfGoods = g.Where(l => l.AccountType == AccountType.Expense && l.Code == "5000").Sum(l => l.DebitAmount - l.CreditAmount),
                OtherExpenses = g.Where(l => l.AccountType == AccountType.Expense && l.Code != "5000").Sum(l => l.DebitAmount - l.CreditAmount)
            })
            .OrderBy(d => d.Day).ToList();
        // For example, sales 1000, cost 700 and other expenses 100 give gross 300 and net 200.
        // Days without lines are absent.
        foreach (var d in days) { d.GrossProfit = d.Sales - d.CostOfGoods; d.NetProfit = d.GrossProfit - d.OtherExpenses; }
        return days;
    }
#endif
#if LEGACY_DUPLICATE // other version (ExpenseBudgetDto of other fields); PumpRoutineService.ExpenseBudget.cs is built
    public async Task<IReadOnlyList<ExpenseBudgetDto>> GetExpenseBudgetAsync(int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        var next = start.AddMonths(1);
        // Inactive categories are left out even if they have spending in the month.
        var rows = await _db.ExpenseCategories.Where(c => c.IsActive).AsNoTracking().Select(c => new { c.Id, c.Name }).ToListAsync(ct);
        var spent = await _db.Expenses.Where(e => e.ExpenseDate >= start && e.ExpenseDate < next && e.CategoryId != null)
           .GroupBy(e => e.CategoryId!.Value).Select(g => new { Id = g.Key, Total = g.Sum(e => e.Amount) }).ToListAsync(ct);
        var result = new List<ExpenseBudgetDto>();
        foreach (var c in rows)
        {
            var raw = await _settings.GetValueAsync(BudgetPrefix + c.Id, ct);
            // A missing or unparseable setting leaves the budget at 0.
            decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var budget);
            var s = spent.FirstOrDefault(x => x.Id == c.Id)?.Total ?? 0;
            result.Add(new ExpenseBudgetDto { CategoryId = c.Id, CategoryName = c.Name, MonthlyBudget = budget, Spent = s });
        }
        return result.OrderByDescending(x => x.Spent).ToList();
    }
#endif
    public async Task SetExpenseBudgetAsync(int categoryId, decimal? monthlyBudget, CancellationToken ct = default)
    {
        if (monthlyBudget < 0) throw new InvalidOperationException("The budget can't be negative.");
        // A null or zero budget is stored as an empty string, which reads back as 0. A null budget
        // passes the negative check.
        await _settings.SetValueAsync(BudgetPrefix + categoryId, monthlyBudget is > 0 ? monthlyBudget.Value.ToString(CultureInfo.InvariantCulture) : "", ct);
    }
#if LEGACY_DUPLICATE // other version (Expense.Title/UserId); PumpRoutineService.PriceChangeAndRecurringExpenses.cs matches RecurringExpenseDto
    public async Task<IReadOnlyList<RecurringExpenseDto>> GetRecurringExpensesAsync(CancellationToken ct = default)
    {
        var rows = await _db.Expenses.Where(e => e.IsRecurring).AsNoTracking().OrderBy(e => e.NextDueDate).ToListAsync(ct);
        var uids = rows.Where(r => r.UserId != null).Select(r => r.UserId!.Value).Distinct().ToList();
        // The query is skipped when there are no user ids. A null full name falls back to the
        // username.
        var users = uids.Count == 0 ? new Dictionary<int, string>() : await _db.Users.AsNoTracking().Where(u => uids.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.FullName ?? u.Username, ct);
        return rows.Select(r => new RecurringExpenseDto { ExpenseId = r.Id, Title = r.Title ?? "", Amount = r.Amount, PaymentMode = r.PaymentMode.ToString(), Rule = r.RecurrenceRule ?? "", NextDue = r.NextDueDate, LastPosted = r.ExpenseDate, User = r.UserId != null && users.TryGetValue(r.UserId.Value, out var u) ? u : "" }).ToList();
    }
#endif
    public async Task SetExpenseRecurringAsync(int expenseId, string? rule, DateTime? nextDueDate, CancellationToken ct = default)
    {
        var x = await _db.Expenses.FirstOrDefaultAsync(e => e.Id == expenseId, ct) ?? throw new KeyNotFoundException($"Expense {expenseId} not found.");
        if (rule != null && rule is not ("Weekly" or "Monthly" or "Yearly")) throw new InvalidOperationException("Repeat weekly, monthly or yearly.");
        x.IsRecurring = rule != null;
        x.RecurrenceRule = rule;
        // A null rule turns recurrence off and clears the due date. Without an explicit date, the
        // next due is one period after the expense date.
        x.NextDueDate = rule == null ? null : (nextDueDate ?? Next(x.ExpenseDate, rule));
        await _db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// Any rule other than Weekly or Yearly advances by one month. AddMonths clamps day 31 to the
    /// end of a shorter month, and later steps keep that earlier day.
    /// </summary>
    private static DateTime Next(DateTime d, string rule) => rule switch { "Weekly" => d.AddDays(7), "Yearly" => d.AddYears(1), _ => d.AddMonths(1) };
#if LEGACY_DUPLICATE // other version (Expense.Title/UserId); PumpRoutineService.ImportsAndDueExpenses.cs posts through IExpenseService
    /// <summary>
    /// Each due template posts one copy per call and advances one period, so a template several
    /// periods behind needs repeated calls to catch up. Copies are dated at the due date, not
    /// today.
    /// </summary>
    public async Task<int> PostDueRecurringExpensesAsync(CancellationToken ct = default)
    {
        var today = DateTime.Now.Date;
        var due = await _db.Expenses.Where(e => e.IsRecurring && e.NextDueDate != null && e.NextDueDate <= today).ToListAsync(ct);
        foreach (var e in due)
        {
            _db.Expenses.Add(new Expense { ExpenseDate = e.NextDueDate!.Value, CategoryId = e.CategoryId, Title = e.Title, Description = "Recurring " + e.RecurrenceRule, Amount = e.Amount, PaymentMode = e.PaymentMode, UserId = e.UserId });
            e.NextDueDate = Next(e.NextDueDate!.Value, e.RecurrenceRule!);
        }
        if (due.Count > 0) await _db.SaveChangesAsync(ct);
        return due.Count;
    }
#endif
#if LEGACY_DUPLICATE // other version (FuelPrice.Rate); PumpRoutineService.PinsPricesAndSupplierDues.cs is built
    public async Task<IReadOnlyList<FuelPriceDto>> GetUpcomingPricesAsync(CancellationToken ct = default)
    {
        var rows = await _db.FuelPrices.Where(p => p.EffectiveFrom != null && p.EffectiveFrom > DateTime.Now && !p.IsDeleted)
            .OrderBy(p => p.EffectiveFrom).Select(p => new FuelPriceDto { Id = p.Id, Product = p.Product!.Name!, Rate = p.Rate, EffectiveFrom = p.EffectiveFrom! }).ToListAsync(ct);
        return rows;
    }
#endif
#if LEGACY_DUPLICATE // other version (DaySaleLiters); PumpRoutineService.HourlySalesAndFuelCost.cs is built
    public async Task<decimal?> GetLastFuelCostAsync(int productId, CancellationToken ct = default)
        => await _db.DaySaleLiters.Where(d => d.ProductId == productId && d.AvgCost > 0).OrderByDescending(d=>d.Id).Select(d=>(decimal?)d.AvgCost).FirstOrDefaultAsync(ct);
#endif
    private Task<List<int>> FuelIdsAsync(CancellationToken ct)
        => _db.Tanks.AsNoTracking().Select(t => t.ProductId).Distinct().ToListAsync(ct);
    private async Task<int> MainWarehouseIdAsync(CancellationToken ct)
        => await _db.Warehouses.AsNoTracking().OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.Id).Select(w => w.Id).FirstAsync(ct);
}
