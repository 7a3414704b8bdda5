/*
 * Builds a self-contained HTML account statement for one customer over a date range. It loads the
 * customer first, then the credit fuel slips of that customer's vehicles and the payments in the
 * period, each sorted by date, then a balance and the shop name from settings. One StringBuilder
 * assembles the page in a fixed order: header, fuel table with totals, payments table, balance
 * line. Text fields from the database are HTML-encoded before insertion.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpRoutineService : IPumpRoutineService
{
    public async Task<string> BuildStatementHtmlAsync(int customerId, DateTime from, DateTime to, CancellationToken ct = default)
    {
        // An unknown id throws here, before any slip or payment query runs.
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == customerId, ct)
                       ?? throw new KeyNotFoundException($"Customer {customerId} not found.");

        // Exclusive upper bound covering the whole last day. For example, to = 10 Mar 15:30 gives
        // end = 11 Mar 00:00, so a slip at 10 Mar 23:00 is still included.
        var end = to.Date.AddDays(1);

        // 1. Credit fuel slips of this customer's vehicles in the period.
        var fuel = await _db.NozzleCreditSales.AsNoTracking()
            .Where(s => s.CreditVehicle!.CustomerId == customerId && s.SlipDate >= from.Date && s.SlipDate < end)
            .OrderBy(s => s.SlipDate)
            .Select(s => new
            {
                s.SlipDate,
                s.SlipNo,
                Plate = s.CreditVehicle!.PlateNumber,
                Fuel = s.Product!.Name,
                s.LitersSold,
                s.UnitPrice,
                s.Amount
            })
            .ToListAsync(ct);

        // 2. Payments received in the period.
        var payments = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.CustomerId == customerId && p.PaymentDate >= from.Date && p.PaymentDate < end)
            .OrderBy(p => p.PaymentDate)
            .Select(p => new
            {
                p.PaymentDate,
                p.ReceiptNo,
                p.Reference,
                p.Amount
            })
            .ToListAsync(ct);

        // Only the customer id is passed, so this figure is not limited to the from–to period.
        var balance = await Customers.GetCurrentBalanceAsync(customerId, ct);

        // A missing setting gives an empty shop heading rather than an error.
        var shop = WebUtility.HtmlEncode(await _settings.GetValueAsync("General.ShopName", ct) ?? "");

        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .Append("<title>Statement</title><style>body{font-family:Segoe UI,Arial,sans-serif;margin:16px;color:#222}table{border-collapse:collapse;width:100%;font-size:14px}")
          .Append("th,td{border-bottom:1px solid #ddd;padding:6px;text-align:left}td.n{text-align:right}h1{font-size:20px}.b{font-weight:bold}</style></head><body>")
          .Append($"<h1>{shop}</h1><p class=\"b\">{WebUtility.HtmlEncode(customer.Name)}</p><p>{from:dd-MMM-yyyy} - {to:dd-MMM-yyyy}</p>")
          .Append("<h2>Fuel</h2><table><tr><th>Date</th><th>Slip</th><th>Vehicle</th><th>Fuel</th><th>Liters</th><th>Rate</th><th>Amount</th></tr>");

        foreach (var s in fuel)
        {
            sb.Append($"<tr><td>{s.SlipDate:dd-MMM}</td><td>{WebUtility.HtmlEncode(s.SlipNo ?? "")}</td><td>{WebUtility.HtmlEncode(s.Plate)}</td><td>{WebUtility.HtmlEncode(s.Fuel)}</td><td class=\"n\">{s.LitersSold:N2}</td><td class=\"n\">{s.UnitPrice:N2}</td><td class=\"n\">{s.Amount:N2}</td></tr>");
        }

        // Totals are summed in memory over the loaded list, and an empty period shows 0.00.
        // Colspan 4 covers Date to Fuel, so the sums sit under Liters and Amount.
        sb.Append($"<tr class=\"b\"><td colspan=\"4\">Total</td><td class=\"n\">{fuel.Sum(s => s.LitersSold):N2}</td><td></td><td class=\"n\">{fuel.Sum(s => s.Amount):N2}</td></tr></table>")
          .Append("<h2>Payments</h2><table><tr><th>Date</th><th>Receipt</th><th>Note</th><th>Amount</th></tr>");

        foreach (var p in payments)
        {
            sb.Append($"<tr><td>{p.PaymentDate:dd-MMM}</td><td>{WebUtility.HtmlEncode(p.ReceiptNo)}</td><td>{WebUtility.HtmlEncode(p.Reference ?? "")}</td><td class=\"n\">{p.Amount:N2}</td></tr>");
        }

        // Payments get no total row. The closing tag ends the payments table opened above.
        sb.Append($"</table><p class=\"b\">Balance now: {balance:N2}</p></body></html>");

        return sb.ToString();
    }
}
