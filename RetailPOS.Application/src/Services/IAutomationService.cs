using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>Daily automation + recurring-expense templates.</summary>
public interface IAutomationService
{
    Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default);

    /// <summary>
    /// Posts the prepaid-expense amortization + creates/posts due accruals for a month.
    /// Idempotent (amortize/accrual each create at most once per month). <paramref name="force"/>
    /// bypasses the first-run-of-month guard (manual "Run now").
    /// </summary>
    Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default);

    /// <summary>Startup/daily hook: counts due recurring expenses for the toast.</summary>
    Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default);

    /// <summary>
    /// This is the full template list; GetDueRecurringExpensesAsync narrows it to templates that
    /// are due and not paused.
    /// </summary>
    Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new template's id, which UpdateRecurringTemplateAsync,
    /// DeleteRecurringTemplateAsync and ConfirmRecurringExpenseAsync take.
    /// </summary>
    Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);
    /// <summary>
    /// The dto replaces the template's fields. The next due date still moves only one period per
    /// ConfirmRecurringExpenseAsync.
    /// </summary>
    Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);
    Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default);

    /// <summary>Templates whose NextDueDate is on/before today and not paused.</summary>
    Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default);

    /// <summary>Records one due occurrence as a real expense (optionally paid) and advances
    /// the template's next due date by one period.</summary>
    Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default);
}
