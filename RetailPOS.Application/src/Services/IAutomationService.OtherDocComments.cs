/*
 * Declares async reads and saves of automation settings, a monthly run with a force flag, and
 * daily checks; both runs return an AutomationRunResultDto. It also manages recurring expense
 * templates, keyed by int id, and lists due expenses that are confirmed one template and date at a
 * time.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

public interface IAutomationService
{
    Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default);

    /// <summary>
    /// Runs first-of-month automation. <paramref name="force"/> runs it right now.
    /// </summary>
    Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default);

    /// <summary>
    /// Runs the daily checks.
    /// </summary>
    Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default);

    // ---- Recurring expense templates ----

    Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns an int; the update and delete calls take an int id.
    /// </summary>
    Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);
    Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);
    Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default);
    Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes a template id and an expense date rather than a due-expense object.
    /// </summary>
    Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default);
}
