using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.Services;

/// <summary>
/// Opt-in fuel station tooling. Read and write access is gated by the caller
/// checking <c>StoreSettings.FuelStationMode</c> — the service itself still
/// works when the flag is off so the end-shift wizard can read its inputs.
/// </summary>
public interface IFuelStationService
{
    // Dispensers and nozzles
    Task<IReadOnlyList<FuelDispenserDto>> GetFuelDispensersAsync(CancellationToken ct = default);
    /// <summary>
    /// Dispenser names are the only editable field here; nozzles are managed through their own
    /// calls.
    /// </summary>
    Task<FuelDispenserDto> CreateFuelDispenserAsync(string name, CancellationToken ct = default);
    Task<FuelDispenserDto> UpdateFuelDispenserAsync(int id, string name, CancellationToken ct = default);
    Task DeleteFuelDispenserAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Grade defaults to 0 when the caller gives none.
    /// </summary>
    Task<FuelNozzleDto> CreateFuelNozzleAsync(int dispenserId, int productId, string name, byte gradeNumber = 0, CancellationToken ct = default);
    Task<FuelNozzleDto> UpdateFuelNozzleAsync(int id, string name, byte gradeNumber, CancellationToken ct = default);
    Task DeleteFuelNozzleAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<FuelNozzleDto>> GetFuelNozzlesAsync(CancellationToken ct = default);

    // Credit-to-account fuel sale. Refuses cash-only customers.
    Task<bool> CustomerCanTakeCreditAsync(int customerId, CancellationToken ct = default);
    /// <summary>
    /// Callers are expected to check CustomerCanTakeCreditAsync first for cash-only customers.
    /// </summary>
    Task<NozzleCreditSaleDto> AddNozzleCreditSaleAsync(CreateNozzleCreditSaleDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns the part of the current balance not covered by completed invoices from the last
    /// given number of days; never negative.
    /// </summary>
    Task<decimal> GetCustomerPendingFuelCreditForSinceAsync(int customerId, int days, CancellationToken ct = default);

    // True while any nozzle reading is still open or uninvoiced, or any
    // credit sale has not been linked to an invoice yet.
    Task<bool> HasPendingFuelActivityAsync(CancellationToken ct = default);

    // Opt-in flag reader — kept on the interface so the Fuel page doesn't
    // take a direct dependency on IStoreSettingsService.
    Task<bool> IsFuelStationModeOnAsync(CancellationToken ct = default);
}
