using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>HTTP client for the background-automation API.</summary>
public interface IAutomationApiClient
{
    /// <summary>Loads automation settings.</summary>
    Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>Saves automation settings.</summary>
    Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default);

    /// <summary>Runs the monthly accounting automation now.</summary>
    Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default);

    /// <summary>Runs the daily operational checks.</summary>
    Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default);

    /// <summary>Loads all recurring expense templates.</summary>
    Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default);

    /// <summary>Creates a recurring expense template.</summary>
    Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);

    /// <summary>Updates a recurring expense template.</summary>
    Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default);

    /// <summary>Deletes a recurring expense template.</summary>
    Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default);

    /// <summary>Recurring expenses that are due.</summary>
    Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default);

    /// <summary>Confirms a due recurring expense.</summary>
    Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default);
}
