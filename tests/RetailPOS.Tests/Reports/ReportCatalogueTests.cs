/*
 * Runs report-library reports by id on a fresh FuelHost and compares whole rows, so each expected
 * array follows the report's column order. Shared helpers build the scenarios. BuyAndSellAsync
 * makes a purchase and a taxed cash sale, DeliveredTripAsync makes a dispatched, delivered and
 * completed fuel trip, and ShiftAsync and ExpenseCategoryAsync reuse an existing row or create
 * one. Most tests query today's range through Today. The catalogue-wide test runs every selected
 * report over thirty days and only checks that each row has one cell per column.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Tests.Fuel;

namespace RetailPOS.Tests.Reports;

/// <summary>
/// The staff, business-type and cash/sales catalogues of the report library, run through
/// IReportLibraryService.RunAsync on the seeded database after an employee, a sale or a fuel trip.
/// </summary>
public class ReportCatalogueTests
{
    /// <summary>
    /// Shared, read-only parameters for a today-only range. RunAsync falls back to them when a test
    /// passes none.
    /// </summary>
    private static readonly ReportParametersDto Today = new() { FromDate = DateTime.Today, ToDate = DateTime.Today };

    private static Task<ReportResultDto> RunAsync(FuelHost h, string id, ReportParametersDto? p = null) =>
        h.Get<IReportLibraryService>().RunAsync(id, p ?? Today);

    [Fact]
    public async Task Payroll_report_lists_the_salary_generated_for_an_employee()
    {
        await using var h = await FuelHost.StartAsync();
        var hr = h.Get<IEmployeeService>();
        var id = await hr.CreateEmployeeAsync(new CreateEmployeeDto("E-7", "Asha Khan", null, null, null, "Cashier", "Sales",
            DateTime.Today.AddMonths(-2), null, 30000m, null, null, true));
        // Allowances 2,000 and deductions 500 give a net of 30,000 + 2,000 − 500 = 31,500. The
        // slip is never paid, so its status is Unpaid and its paid date is null.
        await hr.GenerateSalaryAsync(new GenerateSalaryDto(id, DateTime.Today.Year, DateTime.Today.Month, 2000m, 500m, ""));

        var payroll = await RunAsync(h, "stf.payroll");

        // Month, employee, basic, allowances, deductions, net, status, paid date.
        Assert.Equal(new object?[] { DateTime.Today.ToString("yyyy-MM"), "Asha Khan", 30000m, 2000m, 500m, 31500m, "Unpaid", null },
            Assert.Single(payroll.Rows));
    }

    [Fact]
    public async Task Trip_variance_report_shows_a_delivered_trip_with_its_shortage()
    {
        await using var h = await FuelHost.StartAsync();
        await DeliveredTripAsync(h);

        var variance = await RunAsync(h, "fd.tripVariance");

        var row = Assert.Single(variance.Rows);
        // The first two columns are not checked. Loaded 10,000, delivered 9,950, 50 short, and the
        // remaining variance columns are zero.
        Assert.Equal(new object?[] { "Tanker 1", "Driver One", "Diesel", 10000m, 9950m, 50m, 0m, 0m, 0m, 0m }, row[2..12]);
        // 10,000 L loaded at a cost of 90 gives 900,000.
        Assert.Equal(900000m, row[14]);
    }

    [Fact]
    public async Task Trip_variance_report_takes_an_excess_off_the_stock_adjustment()
    {
        await using var h = await FuelHost.StartAsync();
        // Diesel at 100, with 90 the cost the trip is loaded at below.
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var (trip, _) = await h.DispatchTripAsync(new FuelLoadLineInputDto(diesel.Id, null, 10000m, 90m));
        // An excess of 5 L recorded on the trip with no delivery made.
        await h.Get<IFuelDistributionService>().RecordAdjustmentAsync(new RecordFuelAdjustmentDto(
            "x-1", trip.Id, diesel.Id, "Excess", 5m, "Dip check", RequestedByUserId: h.UserId));

        // 5 L found at the cost of 90 is a gain of 450: stock adjustment -450, gross profit 450.
        Assert.Equal(new object?[] { -450m, 450m }, Assert.Single((await RunAsync(h, "fd.tripVariance")).Rows)[17..19]);
    }

    [Fact]
    public async Task Daily_collections_supplier_profit_and_cash_out_follow_a_purchase_a_sale_a_receipt_and_an_expense()
    {
        await using var h = await FuelHost.StartAsync();
        // The net is kept because the cash and total columns below are derived from it.
        var net = await BuyAndSellAsync(h);
        var customerId = await h.Get<ICustomerService>().CreateAsync(new UpsertCustomerDto(
            "", "Noor Traders", "Regular", null, null, null, null, null, null, 0m, 0m, 0m, false, true));
        await h.Get<ICustomerService>().RecordPaymentAsync(customerId, 25m, "Cash", "r-1", DateTime.Today);
        // A 12 cash expense, which should appear in cash-out and nowhere in the collections.
        await h.Get<IExpenseService>().CreateAsync(new UpsertExpenseDto(DateTime.Today, "Tea", await ExpenseCategoryAsync(h),
            "Canteen", "Staff tea", 12m, "Cash"));

        // Date, cash, card, bank, wallet, other, customer receipts, total collected, on account.
        Assert.Equal(new object?[] { DateTime.Today, net, 0m, 0m, 0m, 0m, 25m, net + 25m, 0m },
            Assert.Single((await RunAsync(h, "cash.collectionsDaily")).Rows));
        // The rice was last bought from Wholesale Co: supplier, invoices, sales, share, cost, profit, margin.
        Assert.Equal(new object?[] { "Wholesale Co", 1, 8m, 100m, 5m, 3m, 37.5m },
            Assert.Single((await RunAsync(h, "profit-by-supplier")).Rows));
        // Cash-out lists the expense by its name with its amount.
        Assert.Equal(new object?[] { "Tea", 12m }, Assert.Single((await RunAsync(h, "cash-out")).Rows));
    }

    [Fact]
    public async Task Every_report_of_the_staff_business_type_and_cash_catalogues_runs_after_a_sale_and_a_trip()
    {
        await using var h = await FuelHost.StartAsync();
        await BuyAndSellAsync(h);
        await DeliveredTripAsync(h);
        // Report groups whose ids are gathered for the shape check.
        string[] groups = ["Staff", "Restaurant", "PetrolPump", "Pharmacy", "Distribution", "FuelDistribution", "Production", "Cash"];
        var ids = h.Get<IReportLibraryService>().GetDefinitions()
            .Where(d => groups.Contains(d.Group) || d.Id.Contains("supplier") || d.Id == "cash-out").Select(d => d.Id).ToList();
        // These checks guard against the filter silently selecting nothing, which would let the
        // loop below pass on an empty list.
        Assert.Contains("stf.employees", ids);
        Assert.Contains("pp.tankStock", ids);
        Assert.Contains("dst.outletsNotOrdering", ids);

        var month = new ReportParametersDto { FromDate = DateTime.Today.AddDays(-30), ToDate = DateTime.Today };
        foreach (var id in ids)
        {
            var result = await RunAsync(h, id, month);
            // A report returning no rows also passes this check; only the row width is verified.
            Assert.All(result.Rows, r => Assert.Equal(result.Columns.Count, r.Length));
        }
    }

    /// <summary>Five bought from Wholesale Co at 2.50, then two sold for cash at 4.00 plus tax; gives the sale's net.</summary>
    private static async Task<decimal> BuyAndSellAsync(FuelHost h)
    {
        // The highest rate is used so the sale carries tax.
        var tax = await h.Db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        var supplierId = await h.AddSupplierAsync("Wholesale Co");
        var categoryId = await h.Get<ICategoryService>().CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        // Cost 2.5 and price 4 with the chosen tax rate; these drive the profit columns (2 × 2.5 =
        // 5 cost, 8 sales, 3 profit, 37.5% margin).
        var productId = await h.Get<IProductService>().CreateAsync(new UpsertProductDto("", null, "Rice 1kg", categoryId, null,
            h.UnitId, h.UnitId, h.UnitId, 2.5m, 4m, 0m, tax.Id, false, 0, 0, null, true, 0m, h.WarehouseId), h.UserId);
        await h.Get<IPurchaseInvoiceService>().CreateInvoiceAsync(new CreatePurchaseInvoiceDto(
            supplierId, h.WarehouseId, "SUP-77", 0m, 0m, "", null, [new PurchaseInvoiceLineInputDto(productId, h.UnitId, 5, 2.5m, 0, 0)]));
        // The rate is cut to an integer percent so that the tendered amount matches the integer
        // tax percent sent on the line. At 15%, 2 × 4 × 1.15 = 9.20.
        var net = 2 * 4m * (1 + (int)tax.Rate / 100m);
        await h.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            await h.Db.Customers.Select(c => c.Id).FirstAsync(), h.WarehouseId, await ShiftAsync(h), h.UserId, "Retail", 0m, "Cash",
            net, null, [new SalesInvoiceLineInputDto(productId, null, 2, h.UnitId, 4m, 0, (int)tax.Rate)]));
        // The returned value is the cash tendered, equal to the sale's net.
        return net;
    }

    /// <summary>A tanker loaded with 10,000 L of diesel at 90, 9,950 L delivered at 100 and the trip closed 50 L short.</summary>
    private static async Task DeliveredTripAsync(FuelHost h)
    {
        var diesel = await h.AddFuelAsync("Diesel", 100m, 90m);
        var (trip, station) = await h.DispatchTripAsync(new FuelLoadLineInputDto(diesel.Id, null, 10000m, 90m));
        var distribution = h.Get<IFuelDistributionService>();
        // 9,950 L delivered at 100 against a meter reading of 10,000; 995,000 is 9,950 × 100.
        var delivery = await distribution.CreateDeliveryAsync(new CreateFuelDeliveryDto("del-1", trip.Id, diesel.Id,
            station.Id, 9950m, 100m, MeterQuantityLiters: 10000m, AmountReceived: 995000m));
        // Confirming the delivery needs an open shift, which ShiftAsync reuses or opens.
        await distribution.ConfirmDeliveryAsync(delivery.Id, await ShiftAsync(h), h.UserId);
        // Completing the trip closes it with the 10,000 loaded against 9,950 delivered, 50 short.
        await distribution.CompleteTripAsync(trip.Id);
    }

    /// <summary>The terminal's open shift, opened when there is none.</summary>
    private static async Task<int> ShiftAsync(FuelHost h) =>
        await h.Db.ShiftSessions.Where(s => s.ClosedAt == null).Select(s => (int?)s.Id).FirstOrDefaultAsync() ?? await h.OpenShiftAsync();

    private static async Task<int> ExpenseCategoryAsync(FuelHost h)
    {
        // The nullable projection turns "no rows" into null, so the pattern match falls through to
        // creating a General category.
        if (await h.Db.ExpenseCategories.Select(c => (int?)c.Id).FirstOrDefaultAsync() is int id) return id;
        var category = new ExpenseCategory { Name = "General" };
        h.Db.ExpenseCategories.Add(category);
        await h.Db.SaveChangesAsync();
        return category.Id;
    }

    [Fact]
    public async Task Voids_and_returns_report_counts_a_voided_sale_as_a_void_and_not_as_a_sale()
    {
        await using var h = await FuelHost.StartAsync();
        var net = await BuyAndSellAsync(h);
        // SingleAsync holds because BuyAndSellAsync makes exactly one sales invoice.
        await h.Get<ISalesService>().VoidInvoiceAsync(await h.Db.SalesInvoices.Select(i => i.Id).SingleAsync(), h.UserId, "Wrong item");

        // Sales, sales value, voids, void value, returns, return value, void rate.
        Assert.Equal(new object?[] { 0, 0m, 1, net, 0, 0m, 100.0 }, Assert.Single((await RunAsync(h, "aud.voidsReturns")).Rows)[1..]);
    }
}
