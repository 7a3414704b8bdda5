/*
 * Client contract for expenses and their categories. One UpsertExpenseDto type is used to create
 * an expense, to load one with GetForEditAsync and to send the update, so an edit is a round trip
 * of that DTO keyed by an int id.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface IExpenseApiClient
{
    /// <summary>
    /// count sets how many recent list items are requested.
    /// </summary>
    Task<List<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);
    Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    /// <summary>Active expense categories for the picker.</summary>
    Task<List<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
    Task<UpsertExpenseDto> GetForEditAsync(int id, CancellationToken ct = default);
    Task UpdateAsync(int id, UpsertExpenseDto dto, CancellationToken ct = default);
    /// <summary>
    /// Adding a category takes only a name and returns the full ExpenseCategoryDto.
    /// </summary>
    Task<ExpenseCategoryDto> AddCategoryAsync(string name, CancellationToken ct = default);
}
