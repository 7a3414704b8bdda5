/*
 * Forwards every automation call to the one service given to the constructor and returns each
 * service Task unchanged. Unlike the accounting client, no result is copied: list results are the
 * service's own List instances, so a caller that edits one edits the object the service produced.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectAutomationApiClient : IAutomationApiClient
{
    private readonly IAutomationService _service;

    public DirectAutomationApiClient(IAutomationService service)
    {
        _service = service;
    }

    public Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default)
        => _service.GetSettingsAsync(ct);

    public Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default)
        => _service.SaveSettingsAsync(dto, ct);

    /// <summary>
    /// The force flag is passed through untouched; its effect on the monthly run is the service's
    /// concern.
    /// </summary>
    public Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default)
        => _service.RunMonthlyAutomationAsync(force, ct);

    public Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default)
        => _service.RunDailyChecksAsync(ct);

    public Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default)
        => _service.GetRecurringTemplatesAsync(ct);

    public Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
        => _service.CreateRecurringTemplateAsync(dto, ct);

    public Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default)
        => _service.UpdateRecurringTemplateAsync(id, dto, ct);

    public Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default)
        => _service.DeleteRecurringTemplateAsync(id, ct);

    public Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default)
        => _service.GetDueRecurringExpensesAsync(ct);

    /// <summary>
    /// Takes the template id and the expense date; both go to the service exactly as given.
    /// </summary>
    public Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default)
        => _service.ConfirmRecurringExpenseAsync(templateId, expenseDate, ct);
}
