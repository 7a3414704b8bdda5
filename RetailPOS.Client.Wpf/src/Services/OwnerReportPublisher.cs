/*
 * Builds a daily owner report as JSON from several API clients and, when cloud sync settings
 * exist, publishes it. BuildReportJsonAsync works out the business day, then queries fuel sales,
 * the ledger, the optional pump dashboard, customer statements, optional cheques and nozzle tests
 * in that order. Each result becomes a section with a heading and text lines. Failures in the pump
 * and cheque sections are swallowed, but failures in every other call propagate.
 * PublishIfConfiguredAsync reads the cloud URL and secret, builds the report and hands it to the
 * cloud client.
 */
using System.Text.Json;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
namespace RetailPOS.Client.Wpf.Services;
public sealed class OwnerReportPublisher : IOwnerReportPublisher
{
    private readonly IFuelStationApiClient _fuel;
    private readonly IAccountingApiClient _accounting;
    private readonly IStatementApiClient _statements;
    private readonly ISyncCloudApiClient _cloud;
    private readonly ISystemSettingsApiClient _settings;
    /// <summary>
    /// Optional clients: when either is null, its sections are left out of the report entirely.
    /// </summary>
    private readonly IPumpOperationsApiClient? _pump;
    private readonly ICardChequeApiClient? _cheques;
    public OwnerReportPublisher(IFuelStationApiClient fuel, IAccountingApiClient accounting, IStatementApiClient statements,
        ISyncCloudApiClient cloud, ISystemSettingsApiClient settings, IPumpOperationsApiClient? pump = null,
        ICardChequeApiClient? cheques = null)
    { _fuel = fuel; _accounting = accounting; _statements = statements; _cloud = cloud; _settings = settings; _pump = pump; _cheques = cheques; }
    /// <summary>
    /// N2 uses the current culture, so 1234.5 becomes "{symbol} 1,234.50".
    /// </summary>
    private static string Money(decimal amount)
        => $"{CurrencyDisplay.Symbol} {amount:N2}";

    public async Task<string> BuildReportJsonAsync(CancellationToken ct = default)
    {
        // Business-day offset (DayStartHour, 0-12 hours after midnight).
        var offset = await _settings.GetValueAsync("FuelStation.DayStartHour", ct);
        // Anything unparsable or outside 0 to 12 falls back to 0, which makes the business day the
        // calendar day.
        var dayStartHour = int.TryParse(offset, out var h) && h is >= 0 and <= 12 ? h : 0;
        // With DayStartHour 6, at 03:00 on the 10th the report day is the 9th, so sales made after
        // midnight stay on the previous business day.
        var today = DateTime.Now.AddHours(-dayStartHour).Date;
        var sections = new List<object>();

        // What was sold from the tanks today - per nozzle/pump, priced.
        var fuelLines = await _fuel.GetFuelSalesReportAsync(today, today, ct);
        var fuelSection = fuelLines.Select(f => $"{f.PumpName} / Nozzle {f.NozzleNumber} ({f.ProductName}): {f.TotalLitersSold:N2} L, {Money(f.TotalSaleAmount)}").ToList();
        // The placeholder is added before the total, so a day with no sales still ends with a zero
        // total line.
        if (fuelSection.Count == 0) fuelSection.Add("No fuel sales recorded today yet.");
        fuelSection.Add($"Total: {Money(fuelLines.Sum(f => f.TotalSaleAmount))}");
        sections.Add(new { heading = "Today's Fuel Sales", lines = fuelSection });

        // Cash position, straight from the accounting ledger.
        var ledger = await _accounting.GetLedgerAsync(null, today, today, ct);
        // The closing balance is the summary's NetBalance as returned, not computed here.
        sections.Add(new { heading = "Today's Cash Position", lines = new List<string>
        {
            $"Opening Balance: {Money(ledger.Summary.OpeningBalance)}",
            $"Total In: {Money(ledger.Summary.TotalDebit)}",
            $"Total Out: {Money(ledger.Summary.TotalCredit)}",
            $"Closing Balance: {Money(ledger.Summary.NetBalance)}",
        }});

        // Fuel Station dashboard - tank stock, open shifts, cash difference and alerts. Optional
        // module: skipped silently when the pump service is not wired in or unreachable.
        if (_pump is not null)
        {
            try
            {
                var dash = await _pump.GetDashboardAsync(null, ct);
                var tankLines = dash.Tanks.Select(t => $"{t.TankName} ({t.ProductName}): {t.StockLiters:N0} L of {t.CapacityLiters:N0} ({t.PercentFull:N0}%){(t.BelowSafeStock ? " - LOW, order fuel" : "")}").ToList();
                // The tank section is dropped when there are no tanks, while the shifts section
                // below is always added.
                if (tankLines.Count > 0) sections.Add(new { heading = "Tank Stock (book)", lines = tankLines });
                var stationLines = new List<string>
                {
                    $"Shifts still open: {dash.OpenShifts}",
                    $"Cash difference today (closed shifts): {Money(dash.CashDifferenceToday)}",
                };
                // Dashboard alerts are appended as they are, after the two fixed lines.
                stationLines.AddRange(dash.Alerts);
                sections.Add(new { heading = "Shifts and Alerts", lines = stationLines });
            }
            catch { /* fuel module off or unreachable - nothing to report here */ }
        }

        // Who owes the business money - customer closing balances this month, largest first.
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // The month runs from the first of the business day's month to the business day itself.
        var statements = await _statements.GetStatementSummaryAsync(monthStart, today, ct);
        var balanceLines = statements.Count == 0
            ? new List<string> { "No credit customer activity so far this month." }
            : statements.OrderByDescending(s => s.ClosingBalance).Take(10)
                .Select(s => $"{s.CustomerName}: {Money(s.ClosingBalance)} owed").ToList();
        // The total sums every statement, not just the ten listed, so it can exceed the sum of the
        // shown lines.
        balanceLines.Add($"Total Outstanding (all credit customers): {Money(statements.Sum(s => s.ClosingBalance))}");
        sections.Add(new { heading = "Outstanding Customer Balances (Month to Date)", lines = balanceLines });

        // Due cheques, and pending ones due within the next three days.
        if (_cheques is not null)
        {
            try
            {
                // Fetches cheques from 60 days back to 7 days ahead, then keeps those flagged
                // IsDue plus Pending ones due within three days. The section is only added when
                // any remain.
                var due = (await _cheques.GetChequesAsync(today.AddDays(-60), today.AddDays(7), ct))
                    .Where(c => c.IsDue || (c.Status == "Pending" && c.DueDate <= today.AddDays(3))).ToList();
                if (due.Count > 0)
                    sections.Add(new { heading = "Cheques Due", lines = due.Select(c => $"{(c.Direction == "In" ? "From" : "To")} {c.PartyName}: {Money(c.Amount)}, cheque {c.ChequeNo ?? "-"} dated {c.DueDate:d} ({c.Status})").ToList() });
            }
            catch { /* cheque service unreachable - skip silently */ }
        }

        // Nozzle accuracy - flag any nozzle that recorded a failed test this month.
        var nozzleTests = (await _fuel.GetNozzleTestHistoryAsync(null, monthStart, today, ct)).Where(t => !t.Passed).ToList();
        // The format always shows a sign, so 0.5 becomes "+0.50" and -1.2 becomes "-1.20".
        sections.Add(new { heading = "Nozzle Test Alerts (Month to Date)", lines = nozzleTests.Count == 0
            ? new List<string> { "No failed nozzle tests this month." }
            : nozzleTests.Select(t => $"{t.NozzleLabel} on {t.TestDate:d}: {t.VariancePct:+0.00;-0.00}% variance - FAILED, likely needs servicing.").ToList() });

        // generatedAtUtc is in UTC, while all section queries use the local business day.
        return JsonSerializer.Serialize(new { generatedAtUtc = DateTime.UtcNow, sections });
    }

    public async Task<bool> PublishIfConfiguredAsync(CancellationToken ct = default)
    {
        var url = await _settings.GetValueAsync("MobileSync.CloudUrl", ct);
        var secret = await _settings.GetValueAsync("MobileSync.AdminSecret", ct);
        // When either setting is missing or blank, the method returns false without building the
        // report.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret)) return false;
        var json = await BuildReportJsonAsync(ct);
        // Both settings are trimmed, and true is returned only once this call completes without
        // throwing.
        await _cloud.PublishReportAsync(url.Trim(), secret.Trim(), json, ct);
        return true;
    }
}
