/*
 * Builds one multi-page A4 PDF for a single calendar month. It first collects figures from the
 * injected report, financial, stock, fuel, employee and expense services, plus one settings row,
 * then lays them out with QuestPDF. GenerateMonthlyPackageAsync works out the month's first and
 * last day and awaits every data call in turn before it describes the document. The QuestPDF
 * layout lambdas run inside GeneratePdf, so they only read results that are already loaded. The
 * private static helpers give every section the same cell, title and summary formatting, and the
 * sections always appear in a fixed order.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Assembles every financial report for a single calendar month into one PDF, designed to be handed to a
/// Saudi CPA/accountant as a single monthly reporting package.
///
/// This reuses the existing report services rather than re-deriving any figure:
///   - ProfitAndLoss / Balance Sheet / Trial Balance / Cash Flow -> IFinancialReportService
///   - Stock valuation -> IStockReportService
///   - Fuel gain/loss + nozzle-meter-test results -> IFuelStationService
///   - Payroll -> IEmployeeService.GetSalaryPaymentsAsync
///   - Expenses -> IExpenseService.SearchByDateRangeAsync
/// </summary>
public class MonthlyReportPackageService : IMonthlyReportPackageService
{
    /// <summary>
    /// The EF Core context is used here only for the business-name lookup; every report figure
    /// comes from the service fields below.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IReportService _reportService;
    private readonly IFinancialReportService _financialReportService;
    private readonly IStockReportService _stockReportService;
    private readonly IFuelStationService _fuelStationService;
    private readonly IEmployeeService _employeeService;
    private readonly IExpenseService _expenseService;

    /// <summary>
    /// All dependencies arrive through dependency injection and are stored unchanged; the
    /// constructor does no work, so every query waits until GenerateMonthlyPackageAsync runs.
    /// </summary>
    public MonthlyReportPackageService(RetailPosDbContext db, IReportService reportService,
                                       IFinancialReportService financialReportService,
                                       IStockReportService stockReportService, IFuelStationService fuelStationService,
                                       IEmployeeService employeeService, IExpenseService expenseService)
    {
        _db = db; _reportService = reportService; _financialReportService = financialReportService;
        _stockReportService = stockReportService; _fuelStationService = fuelStationService;
        _employeeService = employeeService; _expenseService = expenseService;
    }

    /// <summary>
    /// "N2" uses the current culture's group and decimal separators, so 1234.5 prints as "Rs.
    /// 1,234.50" under an en-US style culture and with other separators elsewhere.
    /// </summary>
    private static string Money(decimal amount) => "Rs. " + amount.ToString("N2");

    /// <summary>
    /// Used only for table header rows: a light grey fill with 4-point padding on all sides, and no
    /// border.
    /// </summary>
    private static IContainer HeaderCellStyle(IContainer container) =>
        container.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// Body cells get a thin bottom rule instead of a fill, so rows are separated by lines while
    /// headers stand out by background.
    /// </summary>
    private static IContainer CellStyle(IContainer container) =>
        container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// Renders a section heading at 13 points in bold blue, a bit larger than the 12-point subtitle
    /// and well above the 9-point default body text set on the page.
    /// </summary>
    private static void SectionTitle(IContainer container, string title) => container.PaddingTop(4).Text(title).FontSize(13).Bold().FontColor(Colors.Blue.Darken2);

    /// <summary>
    /// Draws label/value pairs as a borderless two-column table; callers build the rows array
    /// already formatted as strings, so this helper does no number formatting itself.
    /// </summary>
    private static void SummaryTable(IContainer container, (string Label, string Value)[] rows)
    {
        container.Table(table =>
        {
            // Relative widths 2:1 give the label two thirds of the available width and the
            // right-aligned bold value one third.
            table.ColumnsDefinition(columns => { columns.RelativeColumn(2); columns.RelativeColumn(1); });
            foreach (var row in rows)
            {
                table.Cell().Element(CellStyle).Text(row.Label);
                table.Cell().Element(CellStyle).AlignRight().Text(row.Value).Bold();
            }
        });
    }

    /// <summary>
    /// All data is fetched before Document.Create so the layout code never awaits; the token is
    /// passed to each fetch but not to PDF rendering, so a cancel after the last query no longer
    /// stops the method.
    /// </summary>
    public async Task<byte[]> GenerateMonthlyPackageAsync(int year, int month, CancellationToken ct = default)
    {
        // Throws ArgumentOutOfRangeException when month is outside 1 to 12 or year is outside the
        // DateTime range, before any query runs.
        var fromDate = new DateTime(year, month, 1);
        // Gives midnight at the start of the month's last day; for month 2 of a non-leap year,
        // AddMonths(1) lands on day 1 of month 3 and AddDays(-1) steps back to day 28.
        var toDate = fromDate.AddMonths(1).AddDays(-1);
        var asOfDate = toDate; // month-end snapshot for balance sheet / stock valuation / trial balance
        var periodLabel = fromDate.ToString("MMMM yyyy");

        // AsNoTracking fits a read-only lookup; FirstOrDefaultAsync yields null when no row has
        // the key "Business.Name".
        var businessSetting = await _db.SystemSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "Business.Name", ct);
        // Falls back to a fixed name both when the settings row is missing and when its Value is
        // null.
        var businessName = businessSetting?.Value ?? "QuadeLia Business";

        // Each call is awaited before the next begins, so no two queries are in flight at once; an
        // EF Core context does not allow concurrent operations on the same instance.
        var dashboard = await _reportService.GetDashboardAsync(fromDate, toDate, ct);
        var profitAndLoss = await _financialReportService.GetProfitAndLossAsync(fromDate, toDate, ct);
        var balanceSheet = await _financialReportService.GetBalanceSheetAsync(asOfDate, ct);
        var trialBalance = await _financialReportService.GetTrialBalanceAsync(asOfDate, ct);
        var cashFlow = await _financialReportService.GetCashFlowStatementAsync(fromDate, toDate, ct);
        // Unlike the other calls, stock valuation receives the last tick of the month-end day, so
        // movements timed later on that day still count; the null first argument is passed as
        // given.
        var stockValuation = await _stockReportService.GetStockValuationAsync(null, asOfDate.Date.AddDays(1).AddTicks(-1), ct);
        var fuelGainLoss = await _fuelStationService.GetFuelGainLossReportAsync(fromDate, toDate, ct);
        var nozzleTests = await _fuelStationService.GetNozzleTestHistoryAsync(null, fromDate, toDate, ct);
        // Payroll is filtered by year and month rather than by the date range used for the other
        // period reports.
        var salaries = await _employeeService.GetSalaryPaymentsAsync(year, month, ct);
        var expenses = await _expenseService.SearchByDateRangeAsync(fromDate, toDate, ct);

        // Document.Create only records the layout; the lambdas below run when GeneratePdf is
        // called on the last line.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                // Header and footer are repeated on every page, so the business name and period
                // label appear at the top of each page.
                page.Header().Column(col =>
                {
                    col.Item().Text(businessName).FontSize(18).Bold();
                    col.Item().Text("Monthly Business Report - " + periodLabel).FontSize(12).FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });

                // Prints as "current / total", for example "3 / 12"; QuestPDF fills TotalPages
                // after the layout is complete.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // Puts 16 points between consecutive items, so titles, tables and summary
                    // tables stay separated without extra padding.
                    col.Spacing(16);

                    // === Sales & purchases ===
                    col.Item().Element(c => SectionTitle(c, "Sales & Purchase Summary"));
                    // Counts are shown as plain integers via ToString(), while money values go
                    // through Money for the currency prefix and two decimals.
                    col.Item().Element(c => SummaryTable(c, new (string, string)[]
                    {
                        ("Total Sales", Money(dashboard.SalesSummary.TotalSales)),
                        ("Sales Invoice Count", dashboard.SalesSummary.InvoiceCount.ToString()),
                        ("Average Sale Value", Money(dashboard.SalesSummary.AverageInvoiceValue)),
                        ("Total Purchases", Money(dashboard.PurchaseSummary.TotalPurchases)),
                        ("Purchase Invoice Count", dashboard.PurchaseSummary.InvoiceCount.ToString()),
                    }));

                    // === Fuel gain/loss ===
                    if (fuelGainLoss.Count > 0)
                    {
                        // This section and the nozzle-test section are left out entirely when
                        // their lists are empty, whereas salaries and expenses still print a
                        // placeholder line.
                        col.Item().Element(c => SectionTitle(c, "Fuel Gain / Loss by Tank"));
                        col.Item().Table(table =>
                        {
                            // Tank and product names get twice the width of each of the four
                            // numeric litre columns.
                            table.ColumnsDefinition(columns => { columns.RelativeColumn(2); columns.RelativeColumn(2); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Tank").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Product").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Opening (L)").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Receipts (L)").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Sales (L)").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Variance (L)").Bold();
                            });
                            foreach (var row in fuelGainLoss)
                            {
                                table.Cell().Element(CellStyle).Text(row.TankName);
                                table.Cell().Element(CellStyle).Text(row.ProductName);
                                table.Cell().Element(CellStyle).Text(row.OpeningStockLiters.ToString("N2"));
                                table.Cell().Element(CellStyle).Text(row.ReceiptsLiters.ToString("N2"));
                                table.Cell().Element(CellStyle).Text(row.SalesLiters.ToString("N2"));
                                table.Cell().Element(CellStyle).Text(row.OtherMovementsLiters.ToString("N2"));
                            }
                        });
                    }

                    // === Nozzle calibration test results ===
                    if (nozzleTests.Count > 0)
                    {
                        col.Item().Element(c => SectionTitle(c, "Nozzle Meter Tests - " + periodLabel));
                        // failedCount holds the failed tests themselves; its Count drives both the
                        // warning condition and the number shown in the warning.
                        var failedCount = nozzleTests.Where(t => !t.Passed).ToList();
                        if (failedCount.Count > 0)
                        {
                            // The red warning is drawn above the table only when at least one test
                            // has Passed set to false; the table still lists passing and failing
                            // tests together.
                            col.Item().Text($"{failedCount.Count} nozzle(s) failed calibration this month and likely need servicing - see below.").FontColor(Colors.Red.Darken2).Bold();
                        }
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns => { columns.RelativeColumn(1); columns.RelativeColumn(2); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Date").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Nozzle").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Container (L)").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Dispensed (L)").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Variance %").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Result").Bold();
                            });
                            foreach (var test in nozzleTests)
                            {
                                table.Cell().Element(CellStyle).Text(test.TestDate.ToString("d"));
                                table.Cell().Element(CellStyle).Text(test.NozzleLabel);
                                // Volumes use three decimals ("N3"), one more than the tank litre
                                // columns.
                                table.Cell().Element(CellStyle).Text(test.TestContainerVolume.ToString("N3"));
                                table.Cell().Element(CellStyle).Text(test.DispensedVolume.ToString("N3"));
                                // The two-section format always shows a sign: 1.234 prints
                                // "+1.23", -0.5 prints "-0.50", and zero uses the first section
                                // and prints "+0.00".
                                table.Cell().Element(CellStyle).Text(test.VariancePct.ToString("+0.00;-0.00"));
                                table.Cell().Element(CellStyle).Text(test.Passed ? "Pass" : "FAIL");
                            }
                        });
                    }

                    // === Stock valuation ===
                    col.Item().Element(c => SectionTitle(c, "Stock Valuation (as of " + asOfDate.ToString("d") + ")"));
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns => { columns.RelativeColumn(3); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCellStyle).Text("Product").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Qty on Hand").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Unit Cost").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Value").Bold();
                        });
                        // Only the first 200 lines, in the order the service returns them, are
                        // drawn to keep the table bounded.
                        foreach (var line in stockValuation.Lines.Take(200))
                        {
                            table.Cell().Element(CellStyle).Text(line.ProductName);
                            table.Cell().Element(CellStyle).Text(line.CurrentStock.ToString("N2"));
                            table.Cell().Element(CellStyle).Text(Money(line.UnitCost));
                            table.Cell().Element(CellStyle).Text(Money(line.StockValue));
                        }
                    });
                    // The total shown is TotalValue from the service, not a sum of the rows above,
                    // so it still covers any lines after the first 200.
                    col.Item().Element(c => SummaryTable(c, new (string, string)[] { ("Total Stock Value", Money(stockValuation.TotalValue)) }));

                    // === Profit & Loss ===
                    col.Item().Element(c => SectionTitle(c, "Profit & Loss"));
                    // Figures are copied from the profit-and-loss result as they are; nothing is
                    // recomputed here.
                    col.Item().Element(c => SummaryTable(c, new (string, string)[]
                    {
                        ("Revenue", Money(profitAndLoss.Revenue)),
                        ("Cost of Goods Sold", Money(profitAndLoss.CostOfGoodsSold)),
                        ("Gross Profit", Money(profitAndLoss.GrossProfit)),
                        ("Operating Expenses", Money(profitAndLoss.TotalOperatingExpenses)),
                        ("Net Profit", Money(profitAndLoss.NetProfit)),
                    }));

                    // === Balance sheet ===
                    col.Item().Element(c => SectionTitle(c, "Balance Sheet (as of " + asOfDate.ToString("d") + ")"));
                    // IsBalanced comes from the balance-sheet service; when false, the text "NO -
                    // REVIEW REQUIRED" replaces "Yes" in the value column.
                    col.Item().Element(c => SummaryTable(c, new (string, string)[]
                    {
                        ("Total Assets", Money(balanceSheet.TotalAssets)),
                        ("Total Liabilities", Money(balanceSheet.TotalLiabilities)),
                        ("Total Equity", Money(balanceSheet.TotalEquity)),
                        ("Balanced", balanceSheet.IsBalanced ? "Yes" : "NO - REVIEW REQUIRED"),
                    }));

                    // === Cash flow ===
                    col.Item().Element(c => SectionTitle(c, "Cash Flow Statement"));
                    col.Item().Element(c => SummaryTable(c, new (string, string)[]
                    {
                        ("Opening Cash & Bank Balance", Money(cashFlow.OpeningCashAndBankBalance)),
                        ("Cash from Customers", Money(cashFlow.CashFromCustomers)),
                        ("Cash Sales (Direct)", Money(cashFlow.CashSalesDirect)),
                        ("Cash Paid to Suppliers", Money(cashFlow.CashPaidToSuppliers)),
                        ("Cash Paid for Salaries", Money(cashFlow.CashPaidForSalaries)),
                        ("Cash Paid for Expenses", Money(cashFlow.CashPaidForExpenses)),
                        ("Net Cash from Operations", Money(cashFlow.NetCashFromOperations)),
                        ("Closing Cash & Bank Balance", Money(cashFlow.ClosingCashAndBankBalance)),
                    }));

                    // === Trial balance ===
                    col.Item().Element(c => SectionTitle(c, "Trial Balance (as of " + asOfDate.ToString("d") + ")"));
                    // Table headers in QuestPDF repeat on each page the table spans, which matters
                    // because the trial balance is drawn with no row limit.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns => { columns.RelativeColumn(2); columns.RelativeColumn(3); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCellStyle).Text("Code").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Account").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Debit").Bold();
                            header.Cell().Element(HeaderCellStyle).Text("Credit").Bold();
                        });
                        foreach (var line in trialBalance.Lines)
                        {
                            table.Cell().Element(CellStyle).Text(line.AccountCode);
                            table.Cell().Element(CellStyle).Text(line.AccountName);
                            // A debit or credit of exactly zero prints "-" rather than "Rs. 0.00",
                            // so each account line shows an amount only on its active side.
                            table.Cell().Element(CellStyle).Text(line.Debit == 0 ? "-" : Money(line.Debit));
                            table.Cell().Element(CellStyle).Text(line.Credit == 0 ? "-" : Money(line.Credit));
                        }
                    });
                    // Totals and the balanced flag come from the trial-balance result, not from
                    // summing the rendered lines.
                    col.Item().Element(c => SummaryTable(c, new (string, string)[]
                    {
                        ("Total Debit", Money(trialBalance.TotalDebit)),
                        ("Total Credit", Money(trialBalance.TotalCredit)),
                        ("Balanced", trialBalance.IsBalanced ? "Yes" : "NO - REVIEW REQUIRED"),
                    }));

                    // === Salaries ===
                    col.Item().Element(c => SectionTitle(c, "Salaries - " + periodLabel));
                    // An empty payroll list still gets its section title, followed by an italic
                    // note instead of a table.
                    if (salaries.Count == 0)
                    {
                        col.Item().Text("No salary payments recorded for this period.").Italic();
                    }
                    else
                    {
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns => { columns.RelativeColumn(2); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); columns.RelativeColumn(1); });
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Employee").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Basic").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Allowances").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Deductions").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Net Salary").Bold();
                            });
                            foreach (var row in salaries)
                            {
                                table.Cell().Element(CellStyle).Text(row.EmployeeName);
                                table.Cell().Element(CellStyle).Text(Money(row.BasicSalary));
                                table.Cell().Element(CellStyle).Text(Money(row.Allowances));
                                table.Cell().Element(CellStyle).Text(Money(row.Deductions));
                                table.Cell().Element(CellStyle).Text(Money(row.NetSalary));
                            }
                        });
                        // The salary total is summed here from NetSalary of the listed rows, so it
                        // always matches the table above; an empty list never reaches this line.
                        col.Item().Element(c => SummaryTable(c, new (string, string)[] { ("Total Salaries", Money(salaries.Sum(s => s.NetSalary))) }));
                    }

                    // === Expenses ===
                    col.Item().Element(c => SectionTitle(c, "Expenses - " + periodLabel));
                    // Same placeholder approach as salaries: the title is always shown, and an
                    // italic note replaces the table when there are no expenses.
                    if (expenses.Count == 0)
                    {
                        col.Item().Text("No expenses recorded for this period.").Italic();
                    }
                    else
                    {
                        col.Item().Table(table =>
                        {
                            // Type, category and payee each get twice the width of the date and
                            // amount columns.
                            table.ColumnsDefinition(columns => { columns.RelativeColumn(1); columns.RelativeColumn(2); columns.RelativeColumn(2); columns.RelativeColumn(2); columns.RelativeColumn(1); });
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Date").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Type").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Category").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Paid To").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Amount").Bold();
                            });
                            foreach (var expense in expenses)
                            {
                                table.Cell().Element(CellStyle).Text(expense.ExpenseDate.ToString("d"));
                                table.Cell().Element(CellStyle).Text(expense.ExpenseType);
                                table.Cell().Element(CellStyle).Text(expense.CategoryName);
                                table.Cell().Element(CellStyle).Text(expense.PaidTo);
                                table.Cell().Element(CellStyle).Text(Money(expense.Amount));
                            }
                        });
                        // The expense total is summed locally from the rendered rows' Amount
                        // values.
                        col.Item().Element(c => SummaryTable(c, new (string, string)[] { ("Total Expenses", Money(expenses.Sum(e => e.Amount))) }));
                    }
                });
            });
        });

        // Layout and rendering happen synchronously here and return the whole PDF as one in-memory
        // byte array.
        return document.GeneratePdf();
    }
}
