/*
 * Forwards customer–supplier link calls to the application service without mapping. Lookups by
 * customer or by supplier return a nullable PartyLinkDto, passed on as the service returns it.
 * Linking, creating the counterpart party and set-off each return the resulting link.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Application.Services;


namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>IPartyLinkApiClient backed directly by the application's PartyLinkService.</summary>
public class DirectPartyLinkApiClient : IPartyLinkApiClient
{
    /// <summary>
    /// Injected service that every method delegates to.
    /// </summary>
    private readonly RetailPOS.Application.Services.IPartyLinkService _service;

    public DirectPartyLinkApiClient(RetailPOS.Application.Services.IPartyLinkService service)
    {
        _service = service;
    }

    /// <summary>
    /// Null from the service is passed straight to the caller.
    /// </summary>
    public Task<PartyLinkDto?> GetForCustomerAsync(int customerId, CancellationToken ct = default)
        => _service.GetForCustomerAsync(customerId, ct);

    public Task<PartyLinkDto?> GetForSupplierAsync(int supplierId, CancellationToken ct = default)
        => _service.GetForSupplierAsync(supplierId, ct);

    /// <summary>
    /// Both ids go through unchecked; the service decides how existing links or duplicates are
    /// handled.
    /// </summary>
    public Task<PartyLinkDto> LinkAsync(int customerId, int supplierId, CancellationToken ct = default)
        => _service.LinkAsync(customerId, supplierId, ct);

    /// <summary>
    /// Unlinking is keyed by customer id alone.
    /// </summary>
    public Task UnlinkAsync(int customerId, CancellationToken ct = default)
        => _service.UnlinkAsync(customerId, ct);

    /// <summary>
    /// Returns the link for the customer, whose supplier side the service creates.
    /// </summary>
    public Task<PartyLinkDto> CreateSupplierForCustomerAsync(int customerId, CancellationToken ct = default)
        => _service.CreateSupplierForCustomerAsync(customerId, ct);

    public Task<PartyLinkDto> CreateCustomerForSupplierAsync(int supplierId, CancellationToken ct = default)
        => _service.CreateCustomerForSupplierAsync(supplierId, ct);

    /// <summary>
    /// Amount, date and optional notes go through unchanged; the service validates them and applies
    /// the set-off.
    /// </summary>
    public Task<PartyLinkDto> SetOffAsync(int customerId, decimal amount, DateTime date, string? notes, CancellationToken ct = default)
        => _service.SetOffAsync(customerId, amount, date, notes, ct);
}
