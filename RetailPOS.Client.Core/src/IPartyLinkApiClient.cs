using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Client surface of links between a customer and a supplier that are the same party, and setting their balances off.</summary>
public interface IPartyLinkApiClient
{
    Task<PartyLinkDto?> GetForCustomerAsync(int customerId, CancellationToken ct = default);
    Task<PartyLinkDto?> GetForSupplierAsync(int supplierId, CancellationToken ct = default);
    Task<PartyLinkDto> LinkAsync(int customerId, int supplierId, CancellationToken ct = default);
    Task UnlinkAsync(int customerId, CancellationToken ct = default);
    Task<PartyLinkDto> CreateSupplierForCustomerAsync(int customerId, CancellationToken ct = default);
    Task<PartyLinkDto> CreateCustomerForSupplierAsync(int supplierId, CancellationToken ct = default);
    Task<PartyLinkDto> SetOffAsync(int customerId, decimal amount, DateTime date, string? notes, CancellationToken ct = default);
}
