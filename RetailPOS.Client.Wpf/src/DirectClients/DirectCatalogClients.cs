/*
 * Implements the client catalog API interfaces for brands, units, tax rates and products by
 * forwarding each call to the matching application service in the same process. Each class wraps
 * one injected service and keeps no other state. Query results are awaited and copied into a new
 * List, because these interfaces return List<T>. Only the product client also takes
 * UserSessionService, and it reads the session only to supply the creating user when a product is
 * created.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

// Brands, Units, Tax Rates and Products operate directly on the shared services
// — no HTTP. Session identity flows from UserSessionService in place of claims.

public class DirectBrandApiClient : IBrandApiClient
{
    /// <summary>
    /// The service that every member of this class forwards to, set once by the constructor.
    /// </summary>
    private readonly IBrandService _service;
    public DirectBrandApiClient(IBrandService service) => _service = service;

    /// <summary>
    /// Awaits the service query and builds a new List from its result, so the caller gets a
    /// List&lt;BrandDto&gt; whatever sequence type the service returns.
    /// </summary>
    public async Task<List<BrandDto>> GetAllAsync(CancellationToken ct = default) =>
        (await _service.GetAllAsync(ct)).ToList();
    public Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default) =>
        _service.CreateAsync(dto, ct);
    public Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default) =>
        _service.UpdateAsync(id, dto, ct);
    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        _service.DeleteAsync(id, ct);
}

public class DirectUnitApiClient : IUnitApiClient
{
    private readonly IUnitService _service;
    public DirectUnitApiClient(IUnitService service) => _service = service;

    /// <summary>
    /// Same await-then-ToList pattern as the brand client, giving the caller a List&lt;UnitDto&gt;.
    /// </summary>
    public async Task<List<UnitDto>> GetAllAsync(CancellationToken ct = default) =>
        (await _service.GetAllAsync(ct)).ToList();
    public Task<int> CreateAsync(UpsertUnitDto dto, CancellationToken ct = default) =>
        _service.CreateAsync(dto, ct);
    public Task UpdateAsync(int id, UpsertUnitDto dto, CancellationToken ct = default) =>
        _service.UpdateAsync(id, dto, ct);
    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        _service.DeleteAsync(id, ct);
}

public class DirectTaxRateApiClient : ITaxRateApiClient
{
    private readonly ITaxRateService _service;
    public DirectTaxRateApiClient(ITaxRateService service) => _service = service;

    /// <summary>
    /// Same await-then-ToList pattern, giving the caller a List&lt;TaxRateDto&gt;.
    /// </summary>
    public async Task<List<TaxRateDto>> GetAllAsync(CancellationToken ct = default) =>
        (await _service.GetAllAsync(ct)).ToList();
    public Task<int> CreateAsync(UpsertTaxRateDto dto, CancellationToken ct = default) =>
        _service.CreateAsync(dto, ct);
    public Task UpdateAsync(int id, UpsertTaxRateDto dto, CancellationToken ct = default) =>
        _service.UpdateAsync(id, dto, ct);
    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        _service.DeleteAsync(id, ct);
}

public class DirectProductApiClient : IProductApiClient
{
    private readonly IProductService _service;
    /// <summary>
    /// Source of the current user's id, which only CreateAsync reads.
    /// </summary>
    private readonly UserSessionService _session;

    public DirectProductApiClient(IProductService service, UserSessionService session)
    {
        _service = service;
        _session = session;
    }

    /// <summary>
    /// The client puts ct before maxResults, and both are forwarded to the service in that same
    /// order. A null maxResults is passed through unchanged.
    /// </summary>
    public async Task<List<ProductListItemDto>> SearchAsync(string? search, int? categoryId, int? brandId, CancellationToken ct = default,
        int? maxResults = null) =>
        (await _service.SearchAsync(search, categoryId, brandId, ct, maxResults)).ToList();

    /// <summary>
    /// brandId is optional here and defaults to null, but it is forwarded between pageSize and ct
    /// to match the service's parameter order.
    /// </summary>
    public Task<ProductPageDto> SearchPageAsync(string? search, int? categoryId, bool activeOnly,
        int page, int pageSize, int? brandId = null, CancellationToken ct = default) =>
        _service.SearchPageAsync(search, categoryId, activeOnly, page, pageSize, brandId, ct);

    public Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default) =>
        _service.GetByIdAsync(id, ct);

    public Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default) =>
        _service.GetByBarcodeAsync(barcode, ct);

    /// <summary>
    /// When the session has no UserId, the service receives 1 as the creating user. For example, a
    /// logged-in user 7 is passed as 7, and no logged-in user is passed as 1.
    /// </summary>
    public Task<int> CreateAsync(UpsertProductDto dto, CancellationToken ct = default) =>
        _service.CreateAsync(dto, _session.UserId ?? 1, ct);

    /// <summary>
    /// Unlike CreateAsync, update and delete pass no user to the service.
    /// </summary>
    public Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default) =>
        _service.UpdateAsync(id, dto, ct);

    public Task DeleteAsync(int id, CancellationToken ct = default) =>
        _service.DeleteAsync(id, ct);

    public async Task<List<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default) =>
        (await _service.GetAvailableBatchesAsync(productId, ct)).ToList();
}
