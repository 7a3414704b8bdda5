/*
 * Integration tests that build the real infrastructure services over a fresh SQLite file, seed it
 * with DbSeeder, add one taxed product with ten units of opening stock, and then drive sales,
 * purchases, adjustments, customer and supplier payments, journals, numbering and returns through
 * those services. xUnit creates a new instance of the class for every test, so InitializeAsync and
 * DisposeAsync run around each test and each test gets its own temporary folder and database.
 * Every step runs through In, which opens a new DI scope, so each call gets a fresh DbContext and
 * sees only what earlier steps saved. Assertions then read stock through IStockService and the
 * books by summing journal lines per account code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Tests.Infrastructure;

/// <summary>
/// The core jobs (sales, purchase, stock, customers, accounting) through the services that
/// AddRetailPosInfrastructure registers, on a SQLite file seeded by DbSeeder as the client does.
/// </summary>
public sealed class CoreJobsTests : IAsyncLifetime
{
    /// <summary>
    /// A new GUID in the folder name keeps each test's database file apart from every other run.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "pos-core-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync; the null-forgiving initializer only satisfies nullability
    /// checks until then.
    /// </summary>
    private ServiceProvider _services = null!;
    /// <summary>
    /// Ids taken from the seeded rows so the tests never hard-code keys; _taxPct is the tax rate
    /// truncated to a whole number.
    /// </summary>
    private int _userId, _warehouseId, _terminalId, _unitId, _taxRateId, _taxPct, _productId;

    public async Task InitializeAsync()
    {
        // The folder must exist before SQLite can create pos.db inside it.
        Directory.CreateDirectory(_folder);
        _services = new ServiceCollection()
            .AddLogging()
            .AddRetailPosInfrastructure($"Data Source={Path.Combine(_folder, "pos.db")}", DatabaseProvider.Sqlite)
            .BuildServiceProvider();
        // The seeding scope and its context are disposed when InitializeAsync returns, so the
        // tests never reuse this context.
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
        // The FirstAsync reads below depend on the seeder creating at least one user, warehouse,
        // terminal, unit and tax rate; FirstAsync throws on an empty table.
        await DbSeeder.SeedAsync(db);
        _userId = (await db.Users.FirstAsync()).Id;
        _warehouseId = (await db.Warehouses.FirstAsync()).Id;
        _terminalId = (await db.Terminals.FirstAsync()).Id;
        _unitId = (await db.Units.FirstAsync()).Id;
        // Taking the highest rate gives the sale tests a non-zero tax whenever the seeder has one;
        // the int cast drops any fraction, so 17.5 would become 17, and the tests use that same
        // truncated figure for both the line tax and the expected total.
        var tax = await db.TaxRates.OrderByDescending(t => t.Rate).FirstAsync();
        (_taxRateId, _taxPct) = (tax.Id, (int)tax.Rate);
        var categoryId = await scope.ServiceProvider.GetRequiredService<ICategoryService>()
            .CreateAsync(new UpsertCategoryDto("", "Grocery", null, null, null, null, 1, true));
        // Ten on hand at 2.50, its value posted to the books.
        _productId = await scope.ServiceProvider.GetRequiredService<IProductService>().CreateAsync(
            new UpsertProductDto("", null, "Rice 1kg", categoryId, null, _unitId, _unitId, _unitId, 2.5m, 4m, 0m,
                _taxRateId, false, 0, 0, null, true, 10m, _warehouseId, PostOpeningStockToBooks: true), _userId);
    }

    /// <summary>
    /// The provider is disposed first so its contexts release their connections; ClearAllPools then
    /// closes the pooled SQLite connections that would otherwise keep pos.db open and make the
    /// delete fail. An IOException from the delete is ignored.
    /// </summary>
    public Task DisposeAsync()
    {
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The job is awaited inside the using block so the scope, and the scoped DbContext, stay alive
    /// until the job finishes; returning the task unawaited would dispose them too early.
    /// </summary>
    private async Task<T> In<T>(Func<IServiceProvider, Task<T>> job)
    {
        using var scope = _services.CreateScope();
        return await job(scope.ServiceProvider);
    }

    /// <summary>
    /// Current stock of the one test product in the seeded warehouse, read in its own scope so it
    /// reflects only saved changes.
    /// </summary>
    private Task<decimal> StockAsync() => In(s => s.GetRequiredService<IStockService>().GetCurrentStockAsync(_productId, _warehouseId));

    /// <summary>
    /// Sums every journal line posted to the account with the given code, across all entries, as
    /// two separate queries; a code with no lines gives zero for both.
    /// </summary>
    private static async Task<(decimal Debit, decimal Credit)> BooksAsync(RetailPosDbContext db, string code) =>
        (await db.JournalEntryLines.Where(l => l.Account!.Code == code).SumAsync(l => l.DebitAmount),
         await db.JournalEntryLines.Where(l => l.Account!.Code == code).SumAsync(l => l.CreditAmount));

    [Fact]
    public async Task SplitPaymentSaleTakesStockAndPostsABalancedEntry()
    {
        // The first customer row serves as the buyer.
        var walkIn = await In(s => s.GetRequiredService<RetailPosDbContext>().Customers.Select(c => c.Id).FirstAsync());
        // The shift id is needed by the invoice; the 100 is the opening amount passed to the
        // shift.
        var shift = await In(s => s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(_terminalId, _userId, 100m)));
        // Two units at 4 plus tax; at a rate of 10 this is 8 × 1.10 = 8.80.
        var net = 2 * 4m * (1 + _taxPct / 100m);

        // The tendered amount equals net, and the two parts (5 cash, the rest card) add up to it.
        var sale = await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            walkIn, _warehouseId, shift, _userId, "Retail", 0m, "Split", net, null,
            [new SalesInvoiceLineInputDto(_productId, null, 2, _unitId, 4m, 0, _taxPct)],
            PaymentParts: [new PaymentPartDto("Cash", 5m), new PaymentPartDto("Card", net - 5m)])));

        Assert.Equal(net, sale.NetTotal);
        // Ten on hand less the two sold leaves 8.
        Assert.Equal(8m, await StockAsync());
        await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            // SingleAsync also checks that exactly one entry refers to the invoice, either through
            // its voucher number or its reference number.
            var entry = await db.JournalEntries.Include(j => j.Lines)
                .SingleAsync(j => j.VoucherNo.Contains(sale.InvoiceNo) || j.ReferenceNo == sale.InvoiceNo);
            // Debits and credits of the sale's entry must be equal.
            Assert.Equal(entry.Lines.Sum(l => l.DebitAmount), entry.Lines.Sum(l => l.CreditAmount));
            // Revenue and tax are credited with the sale; the stock leaves at cost.
            Assert.Equal(net + 2 * 2.5m, entry.Lines.Sum(l => l.CreditAmount));
            // Across the whole book, account 1000 must carry debits of exactly the 5 cash part, so
            // the card part is debited elsewhere and nothing else in this test debits it.
            Assert.Equal(5m, (await BooksAsync(db, "1000")).Debit);
            // In needs a value to return, so the checks end with a dummy 0.
            return 0;
        });
    }

    [Fact]
    public async Task PurchaseInvoiceRaisesStock()
    {
        // The supplier is added straight through the context and saved so its generated id can be
        // used.
        var supplierId = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            var supplier = new Supplier { Code = "S-1", Name = "Wholesale Co" };
            db.Suppliers.Add(supplier);
            await db.SaveChangesAsync();
            return supplier.Id;
        });

        // Buys 5 units at 2.50 into the seeded warehouse.
        await In(s => s.GetRequiredService<IPurchaseInvoiceService>().CreateInvoiceAsync(new CreatePurchaseInvoiceDto(
            supplierId, _warehouseId, "SUP-77", 0m, 0m, "", null,
            [new PurchaseInvoiceLineInputDto(_productId, _unitId, 5, 2.5m, 0, 0)])));

        // Ten opening units plus five bought gives 15.
        Assert.Equal(15m, await StockAsync());
    }

    [Fact]
    public async Task StockAdjustmentMovesStockAndItsValueAndRefusesTakingMoreThanIsThere()
    {
        // Removes 3 units valued at 2.50 each.
        var done = await In(s => s.GetRequiredService<IStockAdjustmentService>().CreateAsync(new CreateStockAdjustmentDto(
            _warehouseId, "Decrease", "Damaged", null, [new StockAdjustmentLineInputDto(_productId, 3, 2.5m, "Damaged")])));

        // Ten less three leaves 7.
        Assert.Equal(7m, await StockAsync());
        // The opening stock (25.00) and this decrease (7.50) both reach the inventory account.
        var inventory = await In(s => BooksAsync(s.GetRequiredService<RetailPosDbContext>(), "1200"));
        // Net inventory debit is 10 × 2.50 = 25.00 opening less 3 × 2.50 = 7.50 removed, so 17.50.
        Assert.Equal(25m - 7.5m, inventory.Debit - inventory.Credit);
        // The service assigns an adjustment number.
        Assert.NotEmpty(done.AdjustmentNo);

        // Removing 8 when only 7 remain must throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => In(s => s.GetRequiredService<IStockAdjustmentService>().CreateAsync(
            new CreateStockAdjustmentDto(_warehouseId, "Decrease", "Lost", null, [new StockAdjustmentLineInputDto(_productId, 8, 2.5m, "Lost")]))));
        // The refused adjustment leaves stock at 7, so nothing from it was saved.
        Assert.Equal(7m, await StockAsync());
    }

    [Fact]
    public async Task CustomerPaymentLowersWhatTheCustomerOwes()
    {
        // The customer is created with an opening balance of 100 among its values.
        var id = await In(s => s.GetRequiredService<ICustomerService>().CreateAsync(new UpsertCustomerDto(
            "", "Ahmad Traders", "Regular", null, null, null, null, null, null, 0m, 100m, 0m, false, true)));
        // Before any receipt the balance equals the opening 100.
        Assert.Equal(100m, await In(s => s.GetRequiredService<ICustomerService>().GetCurrentBalanceAsync(id)));

        // Records a 40 cash receipt dated today.
        await In(s => s.GetRequiredService<ICustomerService>().RecordPaymentAsync(id, 40m, "Cash", "r-1", DateTime.Today));

        // 100 owed less 40 received leaves 60.
        Assert.Equal(60m, await In(s => s.GetRequiredService<ICustomerService>().GetCurrentBalanceAsync(id)));
        // The opening balance and the receipt both stand on the receivable account.
        var receivable = await In(s => BooksAsync(s.GetRequiredService<RetailPosDbContext>(), "1100"));
        // Receivable net debit is the opening 100 less the 40 credit from the receipt, giving 60.
        Assert.Equal(60m, receivable.Debit - receivable.Credit);
    }

    [Fact]
    public async Task ManualJournalEntryMustBalanceAndStaysOutOfAClosedMonth()
    {
        // Resolves the cash (1000) and expense (5100) accounts by code to get their ids.
        var (cash, expense) = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            return ((await db.GetSystemAccountAsync("1000")).Id, (await db.GetSystemAccountAsync("5100")).Id);
        });
        // Local factory: debits expense 12 and credits cash by the given amount, so the entry
        // balances only when credit is 12.
        CreateManualJournalEntryDto Entry(DateTime date, decimal credit) => new(date, "Tea", null,
            [new JournalEntryLineInputDto(expense, 12m, 0m), new JournalEntryLineInputDto(cash, 0m, credit)]);

        await In(s => s.GetRequiredService<IAccountingService>().PostManualJournalEntryAsync(Entry(DateTime.Today, 12m)));
        var books = await In(s => BooksAsync(s.GetRequiredService<RetailPosDbContext>(), "5100"));
        // The balanced entry posts its 12 debit to the expense account.
        Assert.Equal(12m, books.Debit);

        // A 12 debit against a 10 credit does not balance and must be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            In(s => s.GetRequiredService<IAccountingService>().PostManualJournalEntryAsync(Entry(DateTime.Today, 10m))));

        // Closing last month makes any date in it a locked period.
        var lastMonth = DateTime.Today.AddMonths(-1);
        await In(async s => { await s.GetRequiredService<IAccountingService>().ClosePeriodAsync(lastMonth.Year, lastMonth.Month, _userId, null); return 0; });
        // This entry balances, so the refusal comes only from its date falling in the closed
        // month.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            In(s => s.GetRequiredService<IAccountingService>().PostManualJournalEntryAsync(Entry(lastMonth, 12m))));
        // A voucher written straight to the context is refused by the period lock as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            db.JournalEntries.Add(new JournalEntry { VoucherNo = "JV-X", EntryDate = lastMonth,
                Lines = { new JournalEntryLine { AccountId = cash, DebitAmount = 1m }, new JournalEntryLine { AccountId = expense, CreditAmount = 1m } } });
            // SaveChangesAsync returns an int, which lets this lambda fit In.
            return await db.SaveChangesAsync();
        }));
    }

    [Fact]
    public async Task ManualJournalAfterAnEarlierOneIsDeletedGetsANewVoucherNumber()
    {
        // Same account lookup as the previous test.
        var (cash, expense) = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            return ((await db.GetSystemAccountAsync("1000")).Id, (await db.GetSystemAccountAsync("5100")).Id);
        });
        // Sets the JournalVoucher numbering format before any manual entry exists in this test's
        // database.
        await In(async s => { await s.GetRequiredService<INumberingService>().UpdateFormatAsync("JournalVoucher",
            new UpdateNumberingFormatDto(false, "JV-MAN-", "", 5, "None")); return 0; });
        // Posts a balanced 12 expense against cash and returns the new entry's id.
        Task<int> PostAsync() => In(s => s.GetRequiredService<IAccountingService>().PostManualJournalEntryAsync(new CreateManualJournalEntryDto(
            DateTime.Today, "Tea", null, [new JournalEntryLineInputDto(expense, 12m, 0m), new JournalEntryLineInputDto(cash, 0m, 12m)])));

        var first = await PostAsync();
        await PostAsync();
        // Deleting the first entry leaves one manual entry, so the next post must still get a
        // number neither of the earlier ones had.
        await In(async s => { await s.GetRequiredService<IAccountingService>().DeleteManualJournalEntryAsync(first); return 0; });
        await PostAsync();

        var numbers = await In(s => s.GetRequiredService<RetailPosDbContext>().JournalEntries
            .Where(j => j.IsManual).Select(j => j.VoucherNo).ToListAsync());
        // Every remaining manual voucher number must be distinct.
        Assert.Equal(numbers.Count, numbers.Distinct().Count());
    }

    [Fact]
    public async Task SupplierPaymentAfterAnEarlierOneIsDeletedGetsANewReceiptNumber()
    {
        // The supplier is created straight through the context so its id is available for
        // payments.
        var supplierId = await In(async s =>
        {
            var db = s.GetRequiredService<RetailPosDbContext>();
            var supplier = new Supplier { Code = "S-2", Name = "Dairy Co" };
            db.Suppliers.Add(supplier);
            await db.SaveChangesAsync();
            return supplier.Id;
        });
        // Sets the SupplierPaymentVoucher numbering format before any payment is recorded.
        await In(async s => { await s.GetRequiredService<INumberingService>().UpdateFormatAsync("SupplierPaymentVoucher",
            new UpdateNumberingFormatDto(false, "SPV-", "", 4, "Monthly")); return 0; });
        // Records a 10 cash payment dated today and returns its id.
        Task<int> PayAsync() => In(s => s.GetRequiredService<ISupplierService>().RecordPaymentAsync(supplierId, 10m, "Cash", null, DateTime.Today));

        var first = await PayAsync();
        await PayAsync();
        // Deleting the first payment leaves one, and the third payment must not repeat the
        // remaining receipt number.
        await In(async s => { await s.GetRequiredService<ISupplierService>().DeletePaymentAsync(first); return 0; });
        await PayAsync();

        var numbers = await In(s => s.GetRequiredService<RetailPosDbContext>().SupplierPayments.Select(p => p.ReceiptNo).ToListAsync());
        // All receipt numbers left in the table must be distinct.
        Assert.Equal(numbers.Count, numbers.Distinct().Count());
    }

    [Fact]
    public async Task ReturnedGoodsGoBackIntoStockUnderTheReturnItself()
    {
        var walkIn = await In(s => s.GetRequiredService<RetailPosDbContext>().Customers.Select(c => c.Id).FirstAsync());
        // A new shift is opened for the sale with an opening amount of 0.
        var shift = await In(s => s.GetRequiredService<IShiftService>().OpenShiftAsync(new OpenShiftRequest(_terminalId, _userId, 0m)));
        var net = 2 * 4m * (1 + _taxPct / 100m);
        // Sells two units, taking stock from 10 to 8.
        var sale = await In(s => s.GetRequiredService<ISalesService>().CreateInvoiceAsync(new CreateSalesInvoiceDto(
            walkIn, _warehouseId, shift, _userId, "Retail", 0m, "Cash", net, null,
            [new SalesInvoiceLineInputDto(_productId, null, 2, _unitId, 4m, 0, _taxPct)])));
        // The return is built from the invoice as the return lookup shows it; Single asserts the
        // invoice has one line.
        var line = (await In(s => s.GetRequiredService<ISalesReturnService>().LookupByInvoiceNoAsync(sale.InvoiceNo))).Lines.Single();

        // Returns one of the two units, naming the invoice line it came from.
        var returned = await In(s => s.GetRequiredService<ISalesReturnService>().CreateReturnAsync(new CreateSalesReturnDto(
            sale.Id, "Cash", null, [new SalesReturnLineInputDto(line.SalesInvoiceLineId, 1, "Damaged")]), _userId));

        // Eight left after the sale plus one returned gives 9.
        Assert.Equal(9m, await StockAsync());
        // There must be exactly one SaleReturn stock entry, and its ReferenceId must be the
        // return's id, not the invoice's.
        Assert.Equal(returned.Id, await In(s => s.GetRequiredService<RetailPosDbContext>().StockLedgerEntries
            .Where(e => e.ReferenceType == RetailPOS.Domain.Enums.StockReferenceType.SaleReturn).Select(e => e.ReferenceId).SingleAsync()));
    }

    [Fact]
    public async Task AnAccountCannotBeEditedToACodeAnotherAccountHas()
    {
        // Small helper so each scope resolves the accounting service from its own provider.
        var accounting = (IServiceProvider s) => s.GetRequiredService<IAccountingService>();
        // Creates a new expense account under code 6900.
        var id = await In(s => accounting(s).CreateAccountAsync(new CreateAccountDto("6900", "Tea and snacks", "Expense", null, true)));

        await Assert.ThrowsAsync<InvalidOperationException>(() => In(async s =>
        {
            // Code 1000 already belongs to the cash account, so changing this account to it must
            // throw.
            await accounting(s).UpdateAccountAsync(id, new CreateAccountDto("1000", "Tea and snacks", "Expense", null, true));
            return 0;
        }));
        // After the refused update exactly one account still has code 1000.
        Assert.Equal(1, await In(s => s.GetRequiredService<RetailPosDbContext>().Accounts.CountAsync(a => a.Code == "1000")));
    }

    [Fact]
    public async Task TwoSalesInvoiceNumbersForAnEarlierMonthDiffer()
    {
        // Consumes one number for today first, then two for last month, all within one scope.
        var (first, second) = await In(async s =>
        {
            var numbering = s.GetRequiredService<INumberingService>();
            await numbering.GenerateAndConsumeNextNumberAsync("SalesInvoice");
            var lastMonth = DateTime.Today.AddMonths(-1);
            return (await numbering.GenerateAndConsumeNextNumberAsync("SalesInvoice", lastMonth),
                await numbering.GenerateAndConsumeNextNumberAsync("SalesInvoice", lastMonth));
        });
        // The two numbers issued for the same earlier month must differ.
        Assert.NotEqual(first, second);
    }
}
