/*
 * Runs a real sale through the sales service with the FBR module enabled, against a local gateway,
 * then reads back the submission row that the sale produced. Setup starts the gateway first,
 * because its BaseUri is only known once it runs, and then saves module, FBR and base-URL settings
 * into the host. One test covers an accepted invoice. The other covers a rejected buyer tax number
 * that is left pending with a retry time in the future.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Services;
using RetailPOS.Tests.Modules;
using FbrGateway;

namespace RetailPOS.Tests.Messaging;

/// <summary>A completed sale reported to FBR through the sales service's tax-compliance hook, against the local FBR gateway.</summary>
public sealed class FbrTests : IAsyncLifetime
{
    private LocalFbrGateway _fbr = null!;
    private ModuleHost _host = null!;

    public async Task InitializeAsync()
    {
        // The token and id passed here must match the ones saved in the FBR settings below.
        _fbr = await LocalFbrGateway.StartAsync("fbr-token", "123456");
        _host = await ModuleHost.StartAsync();
        await _host.Get<ITaxComplianceModuleService>().SetModuleEnabledAsync("FBR", true);
        await _host.Get<IFbrIntegrationService>().SaveSettingsAsync(
            new FbrSettingsDto(true, true, "123456", "fbr-token", "1234567", "Test Mart", "Mall Road, Lahore"));
        await _host.Get<ISystemSettingsService>().SetValueAsync(FbrIntegrationService.BaseUrlSettingKey, _fbr.BaseUri);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _fbr.DisposeAsync();
    }

    /// <summary>Sells one item to the customer; completing the sale submits it to FBR.</summary>
    private async Task<FbrInvoiceSubmission> SellAsync(int customerId)
    {
        // Tax classification and unit codes are set on the product and saved before it is sold.
        var product = await _host.AddProductAsync("Tea 250g", 500m);
        product.FbrHsCode = "0902.3000";
        product.FbrUomCode = "Numbers, pieces, units";
        await _host.Db.SaveChangesAsync();
        var shift = await _host.OpenShiftAsync();
        // The submission row is queried right after this call returns, so completing the invoice
        // must have created it. SkipStockCheck lets the product sell with no stock received.
        var sale = await _host.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            customerId, _host.WarehouseId, shift, _host.UserId, "Retail", 0m, "Cash", 500m, null,
            new[] { new SalesInvoiceLineInputDto(product.Id, null, 1m, _host.UnitId, 500m, 0m, 0m) },
            SkipStockCheck: true));
        // AsNoTracking reads the row as stored, not an instance already tracked by the host's
        // shared context.
        return await _host.Db.FbrInvoiceSubmissions.AsNoTracking().SingleAsync(s => s.SalesInvoiceId == sale.Id);
    }

    [Fact]
    public async Task A_sale_is_submitted_and_its_fbr_number_stored()
    {
        var row = await SellAsync(_host.WalkInId);

        // Exactly one invoice was issued by the gateway, and that invoice's number was copied onto
        // the row.
        var issued = Assert.Single(_fbr.Issued);
        Assert.Equal(FbrSubmissionStatus.Submitted, row.Status);
        Assert.Equal(issued.FbrInvoiceNumber, row.FbrInvoiceNumber);
        Assert.Equal(1, issued.ItemCount);
    }

    [Fact]
    public async Task A_rejected_sale_waits_in_the_queue_for_its_backoff()
    {
        // This customer's short tax number is what the gateway rejects, naming its buyer NTN/CNIC
        // field in the error.
        var customer = new Customer { Code = "C-FBR", Name = "Bad NTN Traders", CnicOrTaxNo = "12345" };
        _host.Db.Customers.Add(customer);
        await _host.Db.SaveChangesAsync();

        var row = await SellAsync(customer.Id);

        Assert.Empty(_fbr.Issued);
        Assert.Equal(FbrSubmissionStatus.Pending, row.Status);
        Assert.Null(row.FbrInvoiceNumber);
        Assert.Contains("ntN_CNIC", row.ErrorMessage);
        Assert.Equal(1, row.RetryCount);
        // The first failure sets RetryCount to 1 and schedules the next attempt about five minutes
        // out. The 4-to-5-minute window allows for the time elapsed since it was set.
        Assert.InRange(row.NextAttemptAt!.Value - DateTime.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        // Not due yet: the background sweep leaves it alone.
        Assert.Equal(0, await _host.Get<IFbrIntegrationService>().ReportPendingAsync());
        // The sweep returned 0 and RetryCount is unchanged, so an entry whose time has not come is
        // neither sent nor counted again.
        Assert.Equal(1, (await _host.Db.FbrInvoiceSubmissions.AsNoTracking().SingleAsync()).RetryCount);
    }
}
