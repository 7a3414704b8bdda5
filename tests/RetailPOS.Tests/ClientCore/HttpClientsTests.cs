/*
 * Starts the RetailPOS API on a SQLite file in a fresh temp folder, builds the client's services
 * pointed at that server, and drives them over real HTTP. InitializeAsync must run before any test
 * resolves a client through Api, and DisposeAsync tears down in reverse order: clients, server,
 * SQLite pools, then the folder. The first test takes a product from creation through a barcode
 * lookup to a cash sale and an invoice search. The second checks how refusals reach the caller: as
 * an unsuccessful result, as a null, or as an HttpRequestException.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core;
using RetailPOS.Client.Core.ApiClient;
using RetailPosApi;

namespace RetailPOS.Tests.ClientCore;

/// <summary>The client's HTTP clients, registered by AddRetailPosClientCore, against the API stand-in on a seeded SQLite file.</summary>
public class HttpClientsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, database and
    /// server.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rpos-api-").FullName;
    private WebApplication _server = null!;
    private ServiceProvider _clients = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is read back from
        // the started server's Urls just below.
        _server = await RetailPosApiServer.StartAsync(Path.Combine(_dir, "api.db"), "http://127.0.0.1:0");
        _clients = new ServiceCollection()
            .AddRetailPosClientCore(new RetailPosApiOptions { BaseUrl = _server.Urls.First() })
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        await _clients.DisposeAsync();
        await _server.DisposeAsync();
        // Pooled SQLite connections keep the database file open, and clearing them first lets the
        // folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Resolves from the root provider and throws if AddRetailPosClientCore registered no such
    /// service.
    /// </summary>
    private T Api<T>() where T : notnull => _clients.GetRequiredService<T>();

    [Fact]
    public async Task LogIn_CreateProduct_ReadItBack_AndSellIt()
    {
        var login = await Api<IAuthApiClient>().LoginAsync("owner", "Owner@123", 1);
        Assert.True(login!.Success, login.ErrorMessage);

        var categoryId = await Api<ICategoryApiClient>().CreateAsync(new UpsertCategoryDto("DRK", "Drinks", null, null, null, null, 0, true));
        var unit = (await Api<IUnitApiClient>().GetAllAsync()).First();
        var products = Api<IProductApiClient>();
        // Tax rate 2 is the seeded zero rate, so the lines carry no tax.
        var productId = await products.CreateAsync(new UpsertProductDto("P-1", "628100000001", "Cola", categoryId, null,
            unit.Id, unit.Id, unit.Id, 1m, 2.5m, 0m, 2, false, 0m, 0m, null, true, 10m, 1));
        var product = await products.GetByBarcodeAsync("628100000001");
        Assert.Equal(("Cola", productId, 2.5m), (product!.Name, product.Id, product.SalePrice));

        // UserId is read only after the assertion above has shown that the login succeeded.
        var shiftId = await Api<IShiftApiClient>().OpenShiftAsync(new OpenShiftRequestDto(1, login.UserId!.Value, 0m));
        var sale = await Api<ISalesApiClient>().CreateInvoiceAsync(new CreateSalesInvoiceDto(1, 1, shiftId, login.UserId.Value,
            "Retail", 0m, "Cash", 10m, null, [new SalesInvoiceLineInputDto(productId, null, 2m, unit.Id, 2.5m, 0m, 0m)]));
        // Two units at 2.5, with no discount and no tax, give 5.
        Assert.Equal(5m, sale.NetTotal);
        Assert.False(string.IsNullOrEmpty(sale.InvoiceNo));
        // Local times carry a '+' offset in the query string.
        var found = await Api<ISalesApiClient>().SearchInvoicesAsync(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), null);
        // The search window runs from a day before now to a day after, so it holds the invoice
        // just made.
        Assert.Contains(found, i => i.Id == sale.Id);
    }

    [Fact]
    public async Task FailureStatuses_SurfaceAsTheClientsExceptions()
    {
        // A wrong password comes back as an unsuccessful result, not as an exception.
        var login = await Api<IAuthApiClient>().LoginAsync("owner", "wrong", 1);
        Assert.False(login!.Success);

        // A barcode with no product yields null, whereas the missing id below raises
        // HttpRequestException.
        Assert.Null(await Api<IProductApiClient>().GetByBarcodeAsync("no-such-barcode"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Api<IProductApiClient>().GetByIdAsync(999_999));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Api<ISalesApiClient>().CreateInvoiceAsync(
            new CreateSalesInvoiceDto(1, 1, 999_999, 1, "Retail", 0m, "Cash", 1m, null, [new SalesInvoiceLineInputDto(999_999, null, 1m, 1, 1m, 0m, 0m)])));
        // Neither shift 999_999 nor product 999_999 exists, and the refusal's message begins with
        // "Sale failed:".
        Assert.StartsWith("Sale failed:", refused.Message);

        // The Application layer's validator refuses a product with no name and no category before it is stored.
        await Api<IAuthApiClient>().LoginAsync("owner", "Owner@123", 1);
        var unitId = (await Api<IUnitApiClient>().GetAllAsync()).First().Id;
        var invalid = await Assert.ThrowsAsync<HttpRequestException>(() => Api<IProductApiClient>().CreateAsync(new UpsertProductDto("P-0", null, "", 0, null,
            unitId, unitId, unitId, 1m, 2.5m, 0m, 2, false, 0m, 0m, null, true, 10m, 1)));
        // The HTTP status travels on the exception, here 400 Bad Request.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, invalid.StatusCode);
        // The search finds nothing, so the refused product was not stored.
        Assert.Empty(await Api<IProductApiClient>().SearchAsync("P-0"));
    }
}
