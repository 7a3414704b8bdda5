/*
 * Gives the desktop client the expense API contract by calling the expense application service
 * directly in the same process. Reads are awaited and copied into new Lists. Writes forward the
 * DTO, and CreateAsync is the only method that consults the user session, using it to supply a
 * terminal id when none was given. GetForEditAsync and UpdateAsync form an edit round trip on the
 * same UpsertExpenseDto shape that CreateAsync takes.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectExpenseApiClient : IExpenseApiClient
{
    private readonly IExpenseService _service;
    private readonly UserSessionService _session;

    public DirectExpenseApiClient(IExpenseService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    public async Task<List<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        var items = await _service.GetRecentAsync(count, ct);
        return items.ToList();
    }

    public Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default)
    {
        // Stamp the local terminal id onto a fresh copy when the caller
        // didn't set one.
        var stamped = dto.TerminalId is null
            ? dto with { TerminalId = _session.TerminalId }
            : dto;
        // A TerminalId set by the caller passes through as it is. dto must not be null, because
        // its TerminalId is read before the service call.
        return _service.CreateAsync(stamped, ct);
    }

    public Task DeleteAsync(int id, CancellationToken ct = default) => _service.DeleteAsync(id, ct);

    public async Task<List<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        var cats = await _service.GetCategoriesAsync(ct);
        return cats.ToList();
    }

    public Task<UpsertExpenseDto> GetForEditAsync(int id, CancellationToken ct = default)
        => _service.GetForEditAsync(id, ct);

    /// <summary>
    /// Unlike CreateAsync, this method forwards dto without filling in a missing terminal id.
    /// </summary>
    public Task UpdateAsync(int id, UpsertExpenseDto dto, CancellationToken ct = default)
        => _service.UpdateAsync(id, dto, ct);

    public Task<ExpenseCategoryDto> AddCategoryAsync(string name, CancellationToken ct = default)
        => _service.AddCategoryAsync(name, ct);
}
