using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Expense recording.
/// </summary>
public interface IExpenseService
{
    /// <summary>Returns the most recent <paramref name="count"/> expenses.</summary>
    Task<IReadOnlyList<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);

    /// <summary>Returns expenses within [fromDate, toDate].</summary>
    Task<IReadOnlyList<ExpenseListItemDto>> SearchByDateRangeAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>
    /// Records an expense and returns the new id.
    /// </summary>
    Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default);

    /// <summary>Deletes an expense.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>Loads an expense for editing in the dialog.</summary>
    Task<UpsertExpenseDto> GetForEditAsync(int id, CancellationToken ct = default);

    /// <summary>Edits an expense.</summary>
    Task UpdateAsync(int id, UpsertExpenseDto dto, CancellationToken ct = default);

    /// <summary>Expense categories, for the form's dropdown.</summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);

    /// <summary>Adds an expense category.</summary>
    Task<ExpenseCategoryDto> AddCategoryAsync(string name, CancellationToken ct = default);
}
