/*
 * Each test starts its own ModuleHost. The host supplies seeded ids such as UserId, UnitId,
 * WarehouseId and TerminalId, plus helpers that add products, receive stock and open shifts;
 * `await using` disposes it when the test ends. A test drives one or more services the way their
 * screens call them, then checks the result through another service or straight from h.Db. Where a
 * test edits entities on h.Db, SaveChangesAsync must run before the service under test, or the
 * service will not see the edit.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Tests.Modules;

/// <summary>
/// A taxed restaurant order, the delivery-driver and order-booker flags, a payroll loan instalment,
/// the aging against the party balances and the shift shortage account, through the services as
/// their screens call them.
/// </summary>
public class OrderStaffAgingAndShiftTests
{
    [Fact]
    public async Task Restaurant_line_takes_its_products_tax_rate_and_settles()
    {
        await using var h = await ModuleHost.StartAsync();
        var karahi = await h.AddProductAsync("Mutton karahi", 20m);
        // Taking the highest seeded rate rather than the first keeps the tax check from passing
        // trivially at zero whenever any positive rate is seeded.
        var tax = await h.Db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        karahi.TaxRateId = tax.Id;
        await h.Db.SaveChangesAsync();
        // Five on hand, so the two ordered below can be sold.
        await h.ReceiveAsync(karahi, 5m);
        var orders = h.Get<IRestaurantOrderService>();
        // OpenShiftAsync supplies the shift the takeaway order belongs to.
        var order = await orders.OpenOrderAsync(new OpenRestaurantOrderDto(null, await h.OpenShiftAsync(), h.UserId, 1, "TakeAway"));

        var open = await orders.AddLineAsync(order.Id, new AddRestaurantOrderLineDto(karahi.Id, h.UnitId, 2m, null));
        // Two at 20 is a taxable 40, so the tax is 40 × rate / 100; at a rate of 15 that is 6.00.
        Assert.Equal(40m * tax.Rate / 100m, open.TaxAmount);

        // The order is settled in cash for exactly the open order's NetTotal, and the invoice must
        // carry that same net, so settling adds nothing on top of what the open order showed.
        var invoice = await orders.SettleOrderAsync(new SettleRestaurantOrderDto(order.Id, "Cash", open.NetTotal, 0m, null));
        Assert.Equal(open.NetTotal, invoice.NetTotal);
    }

    [Fact]
    public async Task Employee_setup_keeps_the_driver_and_booker_flags_that_dispatch_reads()
    {
        await using var h = await ModuleHost.StartAsync();
        var employees = h.Get<IEmployeeService>();
        // Local form builder in which only the two flags differ between create and update, so any
        // change seen after the update comes from them.
        CreateEmployeeDto Form(bool driver, bool booker) => new("", "Kamran", null, null, null, null, null,
            DateTime.Today, null, 0m, null, null, true, IsDeliveryDriver: driver, IsOrderBooker: booker);

        var id = await employees.CreateEmployeeAsync(Form(driver: true, booker: false));
        // Assert.Single also proves the fresh host has no other driver for the delivery screen to
        // list.
        Assert.Equal(id, Assert.Single(await h.Get<IDeliveryService>().GetDriversAsync()).Id);
        await employees.UpdateEmployeeAsync(id, Form(driver: false, booker: true));

        var saved = Assert.Single(await employees.GetEmployeesAsync(), e => e.Id == id);
        Assert.False(saved.IsDeliveryDriver);
        Assert.True(saved.IsOrderBooker);
        // The driver list goes empty after the update, so the update clears the flag as well as
        // setting it.
        Assert.Empty(await h.Get<IDeliveryService>().GetDriversAsync());
        // The booker flag is read by the distribution service, not the employee service.
        Assert.Equal(id, Assert.Single(await h.Get<IDistributionService>().GetOrderBookersAsync()).Id);
    }

    [Fact]
    public async Task Paid_payslip_credits_the_loan_with_the_instalment_it_withheld()
    {
        await using var h = await ModuleHost.StartAsync();
        var employees = h.Get<IEmployeeService>();
        var id = await employees.CreateEmployeeAsync(new("", "Kamran", null, null, null, null, null,
            DateTime.Today, null, 30000m, null, null, true));
        // A loan of 10,000 repaid by instalments of 5,000.
        var loanId = await employees.CreateLoanAsync(new CreateEmployeeLoanDto(id, 10000m, DateTime.Today, 5000m, null));
        // Passing loanId makes the payslip withhold that loan's instalment.
        var slip = await employees.GenerateSalaryAsync(new GenerateSalaryDto(id, DateTime.Today.Year, DateTime.Today.Month, 0m, 0m, "", loanId));
        // Paid down by hand to 2,000 after the payslip withheld 5,000.
        await employees.RecordLoanRepaymentAsync(loanId, new RecordLoanRepaymentDto(DateTime.Today, 8000m));

        // The slip is paid after the manual repayment, so the payroll credit lands on a loan that
        // has already been paid down.
        await employees.PaySalaryAsync(slip, new PaySalaryDto("Cash", DateTime.Today));

        // Exactly one repayment is flagged ViaPayroll, and its amount is the withheld 5,000, not
        // the 2,000 still owed.
        Assert.Equal(5000m, Assert.Single(await employees.GetLoanRepaymentsAsync(loanId), r => r.ViaPayroll).Amount);
        // Worked through: 10,000 − 8,000 by hand − 5,000 via payroll = −3,000. The instalment is
        // credited in full, with no cap at the remaining balance.
        Assert.Equal(-3000m, Assert.Single(await employees.GetLoansAsync(id)).RemainingBalance);
    }

    [Fact]
    public async Task Aging_settles_payments_and_returns_and_agrees_with_the_party_balances()
    {
        await using var h = await ModuleHost.StartAsync();
        // Sold at 44.35 and bought at 13.80, with ten received so the credit sale has stock.
        var tea = await h.AddProductAsync("Tea pack", 44.35m, 13.80m);
        await h.ReceiveAsync(tea, 10m);
        var customer = new Customer { Code = "C-AG", Name = "Aging Customer" };
        var supplier = new Supplier { Code = "S-AG", Name = "Aging Supplier" };
        h.Db.AddRange(customer, supplier);
        await h.Db.SaveChangesAsync();

        // One credit sale at 44.35 with no line tax and nothing paid at the counter.
        await h.Get<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(customer.Id, h.WarehouseId,
            await h.OpenShiftAsync(), h.UserId, "Retail Price", 0m, "Credit", 0m, null,
            [new SalesInvoiceLineInputDto(tea.Id, null, 1m, h.UnitId, 44.35m, 0m, 0m)]));
        // The customer now owes 44.35 − 20 = 24.35.
        await h.Get<ICustomerService>().RecordPaymentAsync(customer.Id, 20m, "Cash", "r-1", DateTime.Today);
        var purchase = await h.Get<IPurchaseInvoiceService>().CreateInvoiceAsync(new CreatePurchaseInvoiceDto(
            supplier.Id, h.WarehouseId, "SUP-1", 0m, 0m, "", null, [new PurchaseInvoiceLineInputDto(tea.Id, h.UnitId, 6m, 13.80m, 0m, 0m)]));
        var returns = h.Get<IPurchaseReturnService>();
        // The return needs the purchase-invoice line id, so it is looked up through the invoice
        // number the service assigned.
        var bought = (await returns.LookupByInvoiceNoAsync(purchase.InvoiceNo)).Lines.Single();
        await returns.CreateReturnAsync(new CreatePurchaseReturnDto(purchase.Id, "Damaged", "CreditNote", null,
            [new PurchaseReturnLineInputDto(bought.PurchaseInvoiceLineId, 1m, 13.80m)]), h.UserId);
        // Supplier balance: 82.80 − 13.80 credit note − 50 paid = 19.00.
        await h.Get<ISupplierService>().RecordPaymentAsync(supplier.Id, 50m, "Cash", "p-1", DateTime.Today);

        var reports = h.Get<IFinancialReportService>();
        var receivable = Assert.Single((await reports.GetReceivablesAgingAsync(DateTime.Today)).Lines, l => l.PartyId == customer.Id);
        Assert.Equal(24.35m, receivable.Total);
        // The aging total must equal the balance the customer screen shows, so the two
        // calculations cannot drift apart.
        Assert.Equal(await h.Get<ICustomerService>().GetCurrentBalanceAsync(customer.Id), receivable.Total);
        var payable = Assert.Single((await reports.GetPayablesAgingAsync(DateTime.Today)).Lines, l => l.PartyId == supplier.Id);
        Assert.Equal(19.00m, payable.Total);
        // The same agreement is checked on the payables side.
        Assert.Equal(await h.Get<ISupplierService>().GetCurrentBalanceAsync(supplier.Id), payable.Total);
    }

    [Fact]
    public async Task Shift_closed_short_posts_to_the_named_cash_short_and_over_account()
    {
        await using var h = await ModuleHost.StartAsync();
        var shifts = h.Get<IShiftService>();
        // The shift opens with a float of 100 and sees no sales.
        var shift = await shifts.OpenShiftAsync(new OpenShiftRequest(h.TerminalId, h.UserId, 100m));

        // Counting 90 against an expected 100 leaves a shortage of 10.
        await shifts.CloseShiftAsync(new CloseShiftRequest(shift, 90m));

        // SingleAsync also requires exactly one journal line on account 5397.
        var line = await h.Db.JournalEntryLines.Include(l => l.Account).SingleAsync(l => l.Account!.Code == "5397");
        Assert.Equal(10m, line.DebitAmount);
        Assert.Equal("Cash Short & Over", line.Account!.Name);
    }

    [Fact]
    public async Task Shift_closed_at_an_earlier_time_expects_only_the_cash_moved_until_then()
    {
        await using var h = await ModuleHost.StartAsync();
        var shifts = h.Get<IShiftService>();
        var shift = await shifts.OpenShiftAsync(new OpenShiftRequest(h.TerminalId, h.UserId, 100m));
        (await h.Db.ShiftSessions.SingleAsync(s => s.Id == shift)).OpenedAt = DateTime.Now.AddHours(-2);
        var supplier = new Supplier { Code = "S-SH", Name = "Milk Supplier" };
        h.Db.Suppliers.Add(supplier);
        await h.Db.SaveChangesAsync();
        // A 30 cash payment out of this terminal, stamped now.
        await h.Get<ISupplierService>().RecordPaymentAsync(supplier.Id, 30m, "Cash", "p-1", DateTime.Now, terminalId: h.TerminalId);

        // Closing at one hour ago puts the close before the payment, so only the opening 100
        // should be expected, not 100 − 30 = 70.
        await shifts.CloseShiftAsync(new CloseShiftRequest(shift, 100m, DateTime.Now.AddHours(-1)));

        // AsNoTracking reads the stored row rather than the instance h.Db has tracked since the
        // back-dating edit.
        Assert.Equal(100m, (await h.Db.ShiftSessions.AsNoTracking().SingleAsync(s => s.Id == shift)).ClosingCashExpected);
    }
}
