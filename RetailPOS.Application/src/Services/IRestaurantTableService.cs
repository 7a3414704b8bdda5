using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// The dine-in table layout: the waiter's screen's source of truth for what tables
/// exist and whether each one is free or running a bill.
/// </summary>
public interface IRestaurantTableService
{
    /// <summary>
    /// Active tables plus a live "is there an unsettled order on this table right now"
    /// flag — the Waiter Screen's table grid renders straight from this.
    /// </summary>
    Task<IReadOnlyList<RestaurantTableDto>> GetAllTablesAsync(CancellationToken ct = default);

    /// <summary>
    /// Every table — active AND inactive — plus the same live "has an unsettled order"
    /// flag as <see cref="GetAllTablesAsync"/>. For the management screen only, which is
    /// the one place a deactivated table must stay visible (and reactivatable); the
    /// Waiter Screen's live grid keeps using <see cref="GetAllTablesAsync"/>, which hides
    /// retired tables.
    /// </summary>
    Task<IReadOnlyList<RestaurantTableDto>> GetAllTablesForManagementAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a table and returns its new id; a new table appears on the Waiter Screen grid as
    /// free.
    /// </summary>
    Task<int> CreateTableAsync(UpsertRestaurantTableDto dto, CancellationToken ct = default);

    /// <summary>
    /// Changes a table's details; whether it has an open order is unaffected, since that flag is
    /// worked out live.
    /// </summary>
    Task UpdateTableAsync(int id, UpsertRestaurantTableDto dto, CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes a table (<c>IsActive = false</c>). Throws rather than deactivating one
    /// that's still running an unsettled order — settle or cancel it first.
    /// </summary>
    Task DeleteTableAsync(int id, CancellationToken ct = default);
}
