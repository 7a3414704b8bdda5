using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Screen-facing expense operations; the extraction service hands its drafts to these screens.
/// </summary>
public interface IExpenseService
{
    /// <summary>Most-recent expense lines, capped at <paramref name="count"/> — the grid's "no date range" view.</summary>
    Task<IReadOnlyList<ExpenseListItemDto>> GetRecentAsync(int count, CancellationToken ct = default);

    /// <summary>Expense lines whose date falls within the range — the grid's date-range view.</summary>
    Task<IReadOnlyList<ExpenseListItemDto>> SearchByDateRangeAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);

    /// <summary>Create an expense and return the saved expense id.</summary>
    Task<int> CreateAsync(UpsertExpenseDto dto, CancellationToken ct = default);

    /// <summary>Delete an expense.</summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>Expense categories for the form's category picker.</summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(CancellationToken ct = default);
}
