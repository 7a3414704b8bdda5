namespace RetailPOS.Domain.Common;

/// <summary>
/// Edit &amp; delete rules for day-to-day documents. Each area gets its own
/// switch (nothing is all-or-nothing): rules off, and an edit window that
/// refuses anything older than N days.
/// </summary>
public static class EditRules
{
    /// <summary>
    /// Keys come out as "EditLock.Expenses" for the switch and "EditLock.Expenses.Days" for the
    /// window.
    /// </summary>
    public const string SettingPrefix = "EditLock.";

    // The area codes the settings are keyed by. An edit window reuses an
    // area's code with the ".Days" suffix.
    public const string CustomerReceipts = nameof(CustomerReceipts);
    /// <summary>
    /// nameof makes each code the constant's own name. Renaming a constant therefore changes its
    /// setting keys, and values saved under the old name are no longer read.
    /// </summary>
    public const string SupplierPayments = nameof(SupplierPayments);
    public const string Expenses = nameof(Expenses);
    public const string CashVouchers = nameof(CashVouchers);
    public const string MoneyTransfers = nameof(MoneyTransfers);
    public const string SalaryPayments = nameof(SalaryPayments);
    public const string ManualJournals = nameof(ManualJournals);

    /// <summary>
    /// Noun is used mid-sentence in lower case and, with its first letter raised, to start the
    /// edit-window message. It must be non-empty, because Refusal indexes Noun[0].
    /// </summary>
    public sealed record Area(string Code, string Group, string Title, string Noun, string Description);

    /// <summary>The area with the given code; an unknown code throws.</summary>
    public static EditRules.Area Find(string code) =>
        All.FirstOrDefault(a => a.Code == code)
        ?? throw new ArgumentException($"Unknown edit rule area {code}");

    /// <summary>Groups in the office's natural order - Money, then Accounts.</summary>
    public static readonly IReadOnlyList<Area> All =
    [
        new(CustomerReceipts, "Money", "Customer / station receipts", "customer receipts",
            "Receipts from customers and stations (and set-offs) can be edited and deleted."),
        new(SupplierPayments, "Money", "Supplier / depot payments", "supplier payments",
            "Payments to suppliers and depots can be edited and deleted."),
        new(Expenses, "Money", "Expenses", "expenses",
            "Expenses can be edited and deleted."),
        new(CashVouchers, "Money", "Receipt and payment vouchers", "receipt and payment vouchers",
            "Vouchers against other accounts (petrol pump Receipts and Payments) can be edited and deleted."),
        new(MoneyTransfers, "Money", "Bank & cash transfers", "bank and cash transfers",
            "Withdrawals, deposits and bank-to-bank transfers can be edited and deleted."),
        new(SalaryPayments, "Money", "Salary payments", "salary payments",
            "A paid salary can have its payment edited or deleted (the salary goes back to unpaid)."),
        new(ManualJournals, "Accounts", "Manual journal entries", "manual journal entries",
            "Journal entries made by hand can be edited and deleted."),
    ];

    /// <summary>The setting key holding an area's on/off switch.</summary>
    public static string LockKey(string code) => SettingPrefix + code;

    /// <summary>The setting key holding an area's edit window, in days.</summary>
    public static string DaysKey(string code) => SettingPrefix + code + ".Days";

    /// <summary>
    /// True when the stored setting value means "rules off". Anything that isn't
    /// a clean true - an empty string, a legacy "1", a stray space - reads as unlocked.
    /// </summary>
    public static bool IsLocked(string? storedValue) =>
        bool.TryParse(storedValue, out var locked) && locked;

    /// <summary>
    /// An area's edit window in days, or 0 when not set. Anything that isn't a whole
    /// positive number of days reads as off.
    /// </summary>
    public static int Days(string? storedValue) =>
        int.TryParse(storedValue, out var days) && days > 0 ? days : 0;

    /// <summary>
    /// Why an edit or a delete of a document dated <paramref name="documentDate"/>
    /// must be refused, or null when it may go ahead. The single wording for every
    /// screen - one sentence to translate.
    /// </summary>
    public static string? Refusal(EditRules.Area area, bool locked, int days,
        DateTime documentDate, DateTime today)
    {
        // The switch is checked before the window, so a locked area always gets this message
        // whatever the days.
        if (locked)
            return $"Editing and deleting {area.Noun} is switched off for this business. "
                 + "Your vendor can allow it in Automation Center > Edit & delete rules.";
        // Only dates are compared; times are ignored. With days = 7, a document dated eight days
        // before today is refused, and one dated exactly seven days before is still allowed.
        if (days > 0 && documentDate.Date < today.Date.AddDays(-days))
            return $"{char.ToUpper(area.Noun[0]) + area.Noun[1..]} older than {days} day(s) can no longer be "
                 + "edited or deleted (Automation Center > Edit & delete rules).";
        // Null means the edit or delete may go ahead.
        return null;
    }
}
