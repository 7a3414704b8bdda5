/*
 * Builds customer account statements from the database and renders them as PDF. The opening
 * balance is computed from all activity before the period start. Fill-up lines come from nozzle
 * shift readings and credit pump slips, each joined to a completed sales invoice. Payments and
 * approved credit-to-account returns in the period are then listed, and the closing balance is
 * derived from these. The summary method finds customers with period activity and runs the
 * per-customer statement for each one. The PDF method renders one statement with QuestPDF. Every
 * query goes through one injected DbContext with no tracking and is awaited in sequence, which a
 * single EF Core context requires.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class StatementService : IStatementService
{
    /// <summary>
    /// The one context shared by all methods here, so the sequential awaits below must stay
    /// sequential and never run in parallel.
    /// </summary>
    private readonly RetailPosDbContext _db;

    public StatementService(RetailPosDbContext db) => _db = db;

    public async Task<CustomerStatementDto> GetCustomerStatementAsync(
        int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // A missing customer throws KeyNotFoundException before any other query runs, so the
        // summary and PDF paths fail the same way.
        var customer = await _db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == customerId, ct)
            ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // The exclusive upper bound is midnight starting the day after toDate, whatever time
        // toDate carries. A toDate of 15:00 on some day still takes in a slip at 23:59 that day.
        // fromDate is not truncated, so its time of day does cut off earlier entries.
        var toDateInclusive = toDate.Date.AddDays(1); // to is inclusive of the whole day

        // Opening balance: everything before fromDate
        var openingBalance = await GetBalanceAsOfAsync(customerId, fromDate, ct);

        // Fill-ups: every nozzle-shift reading billed + every credit-on-account pump slip
        // for this customer in the period.
        var fillUps = new List<StatementFillUpLineDto>();

        // This is an inner join on the nullable SalesInvoiceId, so readings with no invoice drop
        // out. Readings are placed in the period by the shift's OpenedAt, not by when the reading
        // was closed. Open readings with no ClosingReading are excluded.
        var shiftFillUps = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.ShiftSession)
            .Include(r => r.CreditVehicle)
            .Include(r => r.Nozzle).ThenInclude(n => n.Pump)
            .Include(r => r.Nozzle).ThenInclude(n => n.Tank).ThenInclude(t => t.Product)
            .Join(_db.SalesInvoices.AsNoTracking(), r => r.SalesInvoiceId, i => (int?)i.Id, (r, i) => new { r, i })
            .Where(x => x.r.CreditVehicle != null
                     && x.r.CreditVehicle.CustomerId == customerId
                     && x.r.ClosingReading != null
                     && x.i.Status == SalesInvoiceStatus.Completed
                     && x.r.ShiftSession.OpenedAt >= fromDate && x.r.ShiftSession.OpenedAt < toDateInclusive)
            .OrderBy(x => x.r.ShiftSession.OpenedAt)
            .Select(x => new { Reading = x.r, x.i.InvoiceNo })
            .ToListAsync(ct);

        foreach (var entry in shiftFillUps)
        {
            var r = entry.Reading;
            // The ClosingReading != null filter above guarantees a value here. For example,
            // opening 1200.5 and closing 1250.5 give 50 litres, and at a unit price of 3.10 the
            // line amount is 155.00.
            var litres = r.ClosingReading!.Value - r.OpeningReading;
            // The amount is recomputed from litres and the price stored on the reading, not read
            // from the invoice. Missing product or pump navigation falls back to placeholder text.
            fillUps.Add(new StatementFillUpLineDto(
                Date: r.ShiftSession.OpenedAt,
                VehiclePlateNumber: r.CreditVehicle!.PlateNumber,
                ProductName: r.Nozzle?.Tank?.Product?.Name ?? "Fuel",
                PumpName: r.Nozzle?.Pump?.Name ?? "?",
                Liters: litres,
                UnitPrice: r.UnitPriceAtReading,
                Amount: Math.Round(litres * r.UnitPriceAtReading, 2),
                InvoiceNo: entry.InvoiceNo));
        }

        // Credit slips must also belong to a completed invoice. They are placed in the period by
        // SlipDate, and their amount is the stored Amount rather than litres times price.
        var slipFillUps = await _db.NozzleCreditSales.AsNoTracking()
            .Include(s => s.Product)
            .Include(s => s.CreditVehicle)
            .Join(_db.SalesInvoices.AsNoTracking(), s => s.SalesInvoiceId, i => (int?)i.Id, (s, i) => new { s, i })
            .Where(x => x.s.CreditVehicle.CustomerId == customerId
                     && x.i.Status == SalesInvoiceStatus.Completed
                     && x.s.SlipDate >= fromDate && x.s.SlipDate < toDateInclusive)
            .OrderBy(x => x.s.SlipDate)
            .Select(x => new { Sale = x.s, x.i.InvoiceNo })
            .ToListAsync(ct);

        foreach (var entry in slipFillUps)
        {
            var s = entry.Sale;
            // Slips carry no pump, so PumpName is "-". Only slip lines set SlipNo and
            // IsEmergencyTransfer, which the PDF table reads.
            fillUps.Add(new StatementFillUpLineDto(
                Date: s.SlipDate,
                VehiclePlateNumber: s.CreditVehicle.PlateNumber,
                ProductName: s.Product?.Name ?? "Fuel",
                PumpName: "-",
                Liters: s.LitersSold,
                UnitPrice: s.UnitPrice,
                Amount: Math.Round(s.Amount, 2),
                InvoiceNo: entry.InvoiceNo,
                SlipNo: s.SlipNo,
                IsEmergencyTransfer: s.IsEmergencyTransfer));
        }

        // Merges both sources into one date order. OrderBy is stable, so on equal dates shift
        // lines stay ahead of slip lines.
        fillUps = fillUps.OrderBy(f => f.Date).ToList();

        // Payments received in the period
        var payments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate >= fromDate && p.PaymentDate < toDateInclusive)
            .OrderBy(p => p.PaymentDate)
            .Select(p => new StatementPaymentLineDto(
                p.PaymentDate, p.ReceiptNo, p.Amount, p.PaymentMode.ToString(), p.Reference))
            .ToListAsync(ct);

        // Account credit returns in the period
        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                     && r.RefundMode == RetailPOS.Domain.Enums.RefundMode.CreditToAccount
                     && r.ApprovalStatus == RetailPOS.Domain.Enums.ApprovalStatus.Approved
                     && r.ReturnDate >= fromDate && r.ReturnDate < toDateInclusive)
            .OrderBy(r => r.ReturnDate)
            .Select(r => new StatementPaymentLineDto(
                r.ReturnDate, r.ReturnNo, r.RefundAmount, "Account Credit Return", null))
            .ToListAsync(ct);

        // Period charges use the same invoice basis as the opening balance (net total less the
        // amount paid at the counter), so this closing balance matches the next opening balance.
        var totalFillUps = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.Status == SalesInvoiceStatus.Completed
                     && i.InvoiceDate >= fromDate && i.InvoiceDate < toDateInclusive)
            .SumAsync(i => (decimal?)(i.NetTotal - (i.AmountPaid - i.ChangeGiven)), ct) ?? 0;
        // Both totals are summed in memory from the lists already loaded, so they always match the
        // lines shown.
        var totalPayments = payments.Sum(p => p.Amount);
        var totalReturns = returns.Sum(r => r.Amount);
        // For example, opening 500 + charges 300 − payments 200 − returns 50 gives a closing
        // balance of 550. TotalFillUps is the invoice-based figure, not the sum of the FillUps
        // lines' Amount values.
        var closing = openingBalance + totalFillUps - totalPayments - totalReturns;

        return new CustomerStatementDto(
            CustomerId: customer.Id,
            CustomerName: customer.Name,
            CustomerAddress: customer.Address,
            CustomerPhone: customer.Phone,
            FromDate: fromDate,
            ToDate: toDate,
            OpeningBalance: openingBalance,
            FillUps: fillUps,
            Payments: payments,
            TotalFillUps: totalFillUps,
            TotalPayments: totalPayments,
            ClosingBalance: closing,
            Returns: returns,
            TotalReturns: totalReturns);
    }

    /// <summary>
    /// Produces one row per customer with period activity, sorted so the largest amounts due come
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<StatementSummaryRowDto>> GetStatementSummaryAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Same exclusive next-midnight bound as in the single statement, so both methods see the
        // same period.
        var toDateInclusive = toDate.Date.AddDays(1);

        // This candidate set does not require a completed invoice, so a customer found here may
        // still get a statement with no fill-up lines.
        var customerIdsWithFillUps = await _db.NozzleShiftReadings.AsNoTracking()
            .Include(r => r.ShiftSession)
            .Include(r => r.CreditVehicle)
            .Where(r => r.CreditVehicle != null
                     && r.ClosingReading != null
                     && r.ShiftSession.OpenedAt >= fromDate && r.ShiftSession.OpenedAt < toDateInclusive)
            .Select(r => r.CreditVehicle!.CustomerId)
            .Distinct()
            .ToListAsync(ct);

        // Customers whose only activity is a credit-to-account return, or who have just a carried
        // balance, are not picked up by any of these three queries.
        var customerIdsWithCreditSlips = await _db.NozzleCreditSales.AsNoTracking()
            .Include(s => s.CreditVehicle)
            .Where(s => s.CreditVehicle != null
                     && s.SlipDate >= fromDate && s.SlipDate < toDateInclusive)
            .Select(s => s.CreditVehicle!.CustomerId)
            .Distinct()
            .ToListAsync(ct);

        var customerIdsWithPayments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate >= fromDate && p.PaymentDate < toDateInclusive)
            .Select(p => p.CustomerId)
            .Distinct()
            .ToListAsync(ct);

        // Union removes duplicate ids. For example, {3,5} ∪ {5,7} ∪ {3} gives {3,5,7}.
        var allCustomerIds = customerIdsWithFillUps
            .Union(customerIdsWithCreditSlips)
            .Union(customerIdsWithPayments)
            .ToList();

        var rows = new List<StatementSummaryRowDto>();
        foreach (var id in allCustomerIds)
        {
            // Each id runs a full statement, including its own customer lookup and opening-balance
            // queries, so the query count grows with the number of customers. An id with no
            // Customers row throws and aborts the whole summary.
            var statement = await GetCustomerStatementAsync(id, fromDate, toDate, ct);
            rows.Add(new StatementSummaryRowDto(
                statement.CustomerId, statement.CustomerName, statement.OpeningBalance,
                statement.TotalFillUps, statement.TotalPayments, statement.ClosingBalance));
        }

        // Descending closing balance puts the highest amount due first. Negative balances (credit
        // in the customer's favour) sort last.
        return rows.OrderByDescending(r => r.ClosingBalance).ToList();
    }

    /// <summary>
    /// Balance = Opening + invoices before fromDate − payments before fromDate − account
    /// credit returns before fromDate. <see cref="Customer.OpeningBalance"/> carries the
    /// customer's starting balance.
    /// </summary>
    private async Task<decimal> GetBalanceAsOfAsync(int customerId, DateTime asOfDate, CancellationToken ct)
    {
        // FirstAsync throws if the customer is absent. When called from GetCustomerStatementAsync,
        // the customer has already been found.
        var customer = await _db.Customers.AsNoTracking().FirstAsync(c => c.Id == customerId, ct);

        // The nullable cast lets a SQL SUM over no rows come back as null instead of failing, and
        // ?? 0 turns it into zero.
        var totalInvoices = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate < asOfDate)
            .SumAsync(i => (decimal?)i.NetTotal, ct) ?? 0;
        // Money taken at the counter is counted net of change. An invoice of 1000 paid with 1200
        // and 200 change nets 1000 paid, so it adds nothing to the balance.
        var totalPayments = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.Status == SalesInvoiceStatus.Completed && i.InvoiceDate < asOfDate)
            .SumAsync(i => (decimal?)(i.AmountPaid - i.ChangeGiven), ct) ?? 0;
        var totalCustomerPayments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate < asOfDate)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        // Only approved returns credited to the account reduce the balance. Cash refunds and
        // unapproved returns are ignored.
        var totalAccountReturns = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                     && r.RefundMode == RetailPOS.Domain.Enums.RefundMode.CreditToAccount
                     && r.ApprovalStatus == RetailPOS.Domain.Enums.ApprovalStatus.Approved
                     && r.ReturnDate < asOfDate)
            .SumAsync(r => (decimal?)r.RefundAmount, ct) ?? 0;

        // For example, opening 100 + invoices 1000 − counter payments 400 − account payments 300 −
        // returns 50 gives 350. The invoice terms use the same NetTotal − (AmountPaid −
        // ChangeGiven) basis as the in-period charges.
        return customer.OpeningBalance + totalInvoices - totalPayments - totalCustomerPayments - totalAccountReturns;
    }

    public async Task<byte[]> GenerateStatementPdfAsync(
        int customerId, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // All figures come from the statement method, so the PDF always matches what the API
        // returns for the same arguments.
        var statement = await GetCustomerStatementAsync(customerId, fromDate, toDate, ct);

        // GeneratePdf runs synchronously after the awaited data load and returns the whole
        // document as a byte array.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The margin is in QuestPDF's default unit of points, on an A4 page.
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(col =>
                {
                    col.Item().Text("Statement of Account").FontSize(18).Bold();
                    col.Item().Text(statement.CustomerName).FontSize(13);
                    // Address and phone lines are skipped when null, empty or whitespace, so the
                    // header shrinks without leaving blank rows.
                    if (!string.IsNullOrWhiteSpace(statement.CustomerAddress))
                        col.Item().Text(statement.CustomerAddress).FontSize(10).FontColor(Colors.Grey.Darken1);
                    if (!string.IsNullOrWhiteSpace(statement.CustomerPhone))
                        col.Item().Text(statement.CustomerPhone).FontSize(10).FontColor(Colors.Grey.Darken1);
                    // The "d" format is the current culture's short date, so the rendered dates
                    // depend on the server culture.
                    col.Item().Text($"Period: {statement.FromDate:d} to {statement.ToDate:d}").FontSize(10).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                });

                // Renders the footer as "current page / total pages" on every page.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Spacing(10);

                    // Opening Balance
                    col.Item().Element(c => TwoColumnRow(c, "Opening Balance", "Rs. " + statement.OpeningBalance.ToString("N2")));

                    // Fill-ups
                    col.Item().Text("Fill-Ups").FontSize(13).Bold();
                    // An empty list shows a placeholder line instead of a header-only table.
                    if (statement.FillUps.Count == 0)
                    {
                        col.Item().Text("No fill-ups this period.").Italic();
                    }
                    else
                    {
                        // Six equal columns. Pump, unit price and invoice number are carried on
                        // the lines but not printed.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1); // Date
                                columns.RelativeColumn(1); // Vehicle
                                columns.RelativeColumn(1); // Product
                                columns.RelativeColumn(1); // Liters
                                columns.RelativeColumn(1); // Amount
                                columns.RelativeColumn(1); // Slip No
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Date").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Vehicle").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Product").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Liters").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Amount").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Slip No").Bold();
                            });

                            foreach (var f in statement.FillUps)
                            {
                                table.Cell().Element(CellStyle).Text(f.Date.ToString("d"));
                                table.Cell().Element(CellStyle).Text(f.VehiclePlateNumber);
                                // Emergency-transfer slips are flagged next to the product name,
                                // not in a column of their own.
                                table.Cell().Element(CellStyle).Text(f.ProductName + (f.IsEmergencyTransfer ? " (Emergency Transfer)" : ""));
                                table.Cell().Element(CellStyle).Text(f.Liters.ToString("N2"));
                                table.Cell().Element(CellStyle).Text("Rs. " + f.Amount.ToString("N2"));
                                // Lines without a slip number, such as shift readings, show "-".
                                table.Cell().Element(CellStyle).Text(f.SlipNo ?? "-");
                            }
                        });
                    }
                    // This prints the invoice-based total, which can differ from adding up the
                    // Amount column above.
                    col.Item().Element(c => TwoColumnRow(c, "Total Fill-Ups", "Rs. " + statement.TotalFillUps.ToString("N2")));

                    // Payments
                    col.Item().Text("Payments Received").FontSize(13).Bold();
                    if (statement.Payments.Count == 0)
                    {
                        col.Item().Text("No payments this period.").Italic();
                    }
                    else
                    {
                        // The receipt number column is twice as wide as each of the other three.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Date").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Receipt No").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Mode").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Amount").Bold();
                            });

                            foreach (var p in statement.Payments)
                            {
                                table.Cell().Element(CellStyle).Text(p.Date.ToString("d"));
                                table.Cell().Element(CellStyle).Text(p.ReceiptNo);
                                table.Cell().Element(CellStyle).Text(p.PaymentMode);
                                table.Cell().Element(CellStyle).Text("Rs. " + p.Amount.ToString("N2"));
                            }
                        });
                    }
                    col.Item().Element(c => TwoColumnRow(c, "Total Payments", "Rs. " + statement.TotalPayments.ToString("N2")));

                    // Unlike fill-ups and payments, the returns section is left out entirely when
                    // the list is null or empty. The closing balance still includes any returns.
                    if (statement.Returns is { Count: > 0 })
                    {
                        col.Item().Text("Account Credit Returns").FontSize(13).Bold();
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCellStyle).Text("Date").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Return No").Bold();
                                header.Cell().Element(HeaderCellStyle).Text("Amount").Bold();
                            });

                            foreach (var ret in statement.Returns)
                            {
                                table.Cell().Element(CellStyle).Text(ret.Date.ToString("d"));
                                // Returns reuse the payment line DTO, so ReceiptNo holds the
                                // return number here.
                                table.Cell().Element(CellStyle).Text(ret.ReceiptNo);
                                table.Cell().Element(CellStyle).Text("Rs. " + ret.Amount.ToString("N2"));
                            }
                        });
                        col.Item().Element(c => TwoColumnRow(c, "Total Returns", "Rs. " + statement.TotalReturns.ToString("N2")));
                    }

                    // Closing balance = amount due
                    col.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Black);
                    // The closing balance is drawn larger, at 14 instead of 10, below a black
                    // rule.
                    col.Item().Element(c => TwoColumnRow(c, "Closing Balance (Amount Due)", "Rs. " + statement.ClosingBalance.ToString("N2"), fontSize: 14));
                });
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// Passed to Element for table header cells: a light grey background with 4-point padding.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer HeaderCellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// Passed to Element for body cells, which are separated by a thin grey bottom border.
    /// </summary>
    private static QuestPDF.Infrastructure.IContainer CellStyle(QuestPDF.Infrastructure.IContainer container) =>
        container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>
    /// A two-column table with the bold label in two thirds of the width and the bold value
    /// right-aligned in the last third, used for every balance and total line.
    /// </summary>
    private static void TwoColumnRow(
        QuestPDF.Infrastructure.IContainer container,
        string label,
        string value,
        int fontSize = 10) =>
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(2);
                columns.RelativeColumn(1);
            });
            table.Cell().Padding(3).Text(label).FontSize(fontSize).Bold();
            table.Cell().Padding(3).AlignRight().Text(value).FontSize(fontSize).Bold();
        });
}
