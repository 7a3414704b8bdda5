/*
 * Checks the till's ZATCA path through the module host's services. The test enables the ZATCA
 * module, points the gateway setting at a local gateway and the storage directory at a temp
 * folder, saves company settings and onboards through IZatcaIntegrationService. A cash sale
 * created through ISalesService must then be picked up by ReportPendingAsync, which reports
 * exactly one submission, stored as reported and simplified and with a QR code.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Services;
using RetailPOS.Tests.Modules;
using ZatcaGateway;

namespace RetailPOS.Tests.Zatca;

/// <summary>The till's ZATCA integration (010) against the local gateway: onboarding, then a sale reported.</summary>
public sealed class ZatcaIntegrationServiceTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zatca-till-").FullName;
    private Gateway _gateway = null!;
    private ModuleHost _host = null!;

    public async Task InitializeAsync()
    {
        _gateway = await Gateway.StartAsync();
        _host = await ModuleHost.StartAsync();
    }

    /// <summary>
    /// The host is disposed before the gateway, and the temp folder is deleted last.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _gateway.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task The_till_onboards_and_reports_a_completed_sale()
    {
        await _host.Get<ITaxComplianceModuleService>().SetModuleEnabledAsync("ZATCA", true);
        await _host.Get<ISystemSettingsService>().SetValueAsync(ZatcaIntegrationService.GatewayBaseUriSettingKey, _gateway.BaseUri);
        var zatca = _host.Get<IZatcaIntegrationService>();
        await zatca.SetStorageDirectoryAsync(_dir);
        await zatca.SaveSettingsAsync(new ZatcaSettingsDto(true, "simulation", "300000000000003", "1010010000",
            "Test Trading", "Test Trading", "", "POS-1", "Test Trading", "Main", "Retail", "King Fahd Road", "1234",
            "Olaya", "Riyadh", "12345", "", "", "1100"));

        // Onboarding follows the same order as the library flow: CSR, compliance CSID with the
        // OTP, compliance checks, then the production CSID.
        await zatca.GenerateCsrAsync();
        await zatca.RequestComplianceCsidAsync("123456");
        var checks = await zatca.RunComplianceChecksAsync();
        await zatca.RequestProductionCsidAsync();

        // Checks are asserted after the production request; a failed check puts its title and
        // status into the failure message.
        Assert.All(checks, c => Assert.True(c.Passed, c.Title + ": " + c.Status));
        Assert.True((await zatca.GetOnboardingStatusAsync()).IsReady);

        var product = await _host.AddProductAsync("Tea", 20m);
        var shift = await _host.OpenShiftAsync();
        // SkipStockCheck lets the sale go through even though no stock was added for the new
        // product.
        var sale = await _host.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            _host.WalkInId, _host.WarehouseId, shift, _host.UserId, "Retail", 0m, "Cash", 46m, null,
            new[] { new SalesInvoiceLineInputDto(product.Id, null, 2m, _host.UnitId, 20m, 0m, 15m) },
            SkipStockCheck: true));

        // ReportPendingAsync returns how many submissions it reported; 1 means this sale was the
        // only one pending.
        Assert.Equal(1, await zatca.ReportPendingAsync());
        var row = await _host.Db.ZatcaInvoiceSubmissions.AsNoTracking().SingleAsync(s => s.SalesInvoiceId == sale.Id);
        Assert.Equal(ZatcaSubmissionStatus.Reported, row.Status);
        Assert.Equal("simplified", row.DocumentType);
        Assert.False(string.IsNullOrEmpty(row.QrBase64));
    }
}
