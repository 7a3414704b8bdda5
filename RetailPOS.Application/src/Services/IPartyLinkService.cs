using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Links one customer record with one supplier record so the same entity can be seen from either
/// side.
/// </summary>
public interface IPartyLinkService
{
    /// <summary>
    /// Customer-side lookup of the link; GetForSupplierAsync reads the same link from the supplier
    /// side.
    /// </summary>
    Task<PartyLinkDto> GetForCustomerAsync(int customerId, CancellationToken ct = default);
    Task<PartyLinkDto> GetForSupplierAsync(int supplierId, CancellationToken ct = default);
    Task<PartyLinkDto> LinkAsync(int customerId, int supplierId, CancellationToken ct = default);
    /// <summary>
    /// Unlink takes only customerId, so a link is always addressed from the customer side.
    /// </summary>
    Task UnlinkAsync(int customerId, CancellationToken ct = default);

    /// Fuel business type only (granted by business type alone) — registers the same
    /// entity as a supplier without re-keying any details.
    Task<PartyLinkDto> CreateSupplierForCustomerAsync(int customerId, CancellationToken ct = default);

    /// Inverse of <see cref="CreateSupplierForCustomerAsync"/>.
    Task<PartyLinkDto> CreateCustomerForSupplierAsync(int supplierId, CancellationToken ct = default);

    /// Fuel business type only — adjusts the LINKED SUPPLIER's ledger balance (posted as an
    /// opening balance, attributed to the customer perspective in the report).
    Task<PartyLinkDto> SetOffAsync(int customerId, decimal amount, DateTime date, string notes, CancellationToken ct = default);
}
