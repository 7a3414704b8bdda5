/*
 * Serves the automation client interface in-process: every member forwards its arguments and token
 * straight to the automation service and returns that task unchanged. This includes the
 * list-returning members, whose types already match. Settings, the monthly and daily runs, and
 * recurring-expense templates and confirmations all pass through without checks in this class.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectAutomationApiClient : IAutomationApiClient
{
    private readonly IAutomationService _service;
    public DirectAutomationApiClient(IAutomationService service) { _service = service; }

    public Task<AutomationSettingsDto> GetSettingsAsync(CancellationToken ct = default) => _service.GetSettingsAsync(ct);
    public Task SaveSettingsAsync(AutomationSettingsDto dto, CancellationToken ct = default) => _service.SaveSettingsAsync(dto, ct);
    /// <summary>
    /// The force flag is passed on as is; any decision it drives is made by the service.
    /// </summary>
    public Task<AutomationRunResultDto> RunMonthlyAutomationAsync(bool force, CancellationToken ct = default) => _service.RunMonthlyAutomationAsync(force, ct);
    public Task<AutomationRunResultDto> RunDailyChecksAsync(CancellationToken ct = default) => _service.RunDailyChecksAsync(ct);

    /// <summary>
    /// Unlike the other direct clients here, no copy is made. The caller receives the same List
    /// instance the service produced, so changes to it are not isolated from the service.
    /// </summary>
    public Task<List<RecurringExpenseTemplateDto>> GetRecurringTemplatesAsync(CancellationToken ct = default) => _service.GetRecurringTemplatesAsync(ct);
    public Task<int> CreateRecurringTemplateAsync(UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default) => _service.CreateRecurringTemplateAsync(dto, ct);
    public Task UpdateRecurringTemplateAsync(int id, UpsertRecurringExpenseTemplateDto dto, CancellationToken ct = default) => _service.UpdateRecurringTemplateAsync(id, dto, ct);
    public Task DeleteRecurringTemplateAsync(int id, CancellationToken ct = default) => _service.DeleteRecurringTemplateAsync(id, ct);
    public Task<List<DueRecurringExpenseDto>> GetDueRecurringExpensesAsync(CancellationToken ct = default) => _service.GetDueRecurringExpensesAsync(ct);
    public Task ConfirmRecurringExpenseAsync(int templateId, DateTime expenseDate, CancellationToken ct = default) => _service.ConfirmRecurringExpenseAsync(templateId, expenseDate, ct);
}
