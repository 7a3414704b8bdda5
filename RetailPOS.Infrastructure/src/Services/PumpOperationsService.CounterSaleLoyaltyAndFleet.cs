using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class PumpOperationsService : IPumpOperationsService
{
    public async Task<CounterSaleResultDto> RecordCounterSaleAsync(CreateCounterSaleDto dto, CancellationToken ct = default)
    {
        // These are exact, case-sensitive matches; "cash" is rejected.
        if (dto.PaymentMode != "Cash" && dto.PaymentMode != "Card" && dto.PaymentMode != "Bank" && dto.PaymentMode != "Wallet")
            throw new InvalidOperationException("Choose Cash, Card, Bank or Wallet.");

        // A shift must be open to sell.
        var shift = await _db.ShiftSessions.AsNoTracking()
            .AnyAsync(s => s.Id == dto.ShiftSessionId && s.Status == ShiftStatus.Open, ct);
        if (!shift) throw new InvalidOperationException("No open shift - open a shift before selling.");

        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == dto.ProductId, ct)
            ?? throw new KeyNotFoundException($"Product {dto.ProductId} not found.");

        // The tank this fuel is served from — the first active one for it; stock
        // moves here on the invoice.
        var warehouseId = await _db.Tanks.AsNoTracking()
            .Where(t => t.ProductId == product.Id && t.IsActive)
            .OrderBy(t => t.Id)
            .Select(t => (int?)t.WarehouseId)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"{product.Name} has no active tank.");

        // The fuel's pump price — and if there's no price there's no sale.
        var price = await _fuel.GetCurrentFuelPriceAsync(product.Id, ct);
        // A zero or negative price is refused. It would also divide the amount by zero below.
        if (price <= 0) throw new InvalidOperationException($"{product.Name} has no price set - set it under Fuel Price first.");

        // The quantity: the litres as given, or the amount divided by the price.
        decimal liters = dto.Liters is > 0 ? Math.Round(dto.Liters.Value, 3)
                       : dto.Amount is > 0 ? Math.Round(dto.Amount.Value / price, 3)
                       : throw new InvalidOperationException("Enter the liters or the amount.");
        // An amount far below the price can round to 0.000 L. 0.001 at a price of 2.18 is an
        // example.
        if (liters <= 0) throw new InvalidOperationException("That amount is too small for even 0.001 L.");

        // The bill rounds to 2 decimals when ZATCA is on or prices include VAT,
        // else to whole units.
        var presentAsGross = await _db.ZatcaSettings.AsNoTracking()
            .AnyAsync(z => z.IsEnabled || z.PricesIncludeVat, ct);
        // With the ZATCA row absent, or both flags off, the bill is in whole units.
        int decimals = presentAsGross ? 2 : 0;

        // The fuel's own VAT.
        var vat = await FuelStationService.FuelVatAsync(_db, product.Id, ct);
        // Midpoints round away from zero: 45.5 becomes 46 at 0 decimals, and 12.345 becomes 12.35
        // at 2.
        var gross = Math.Round(FuelStationService.FuelLineTotal(liters, price, vat),
            decimals, MidpointRounding.AwayFromZero);

        // Loyalty: an attached customer earns points, and may redeem a balance of
        // points against this bill.
        int customerId = 1;
        Customer? loyalty = null;
        var (pointsPerLiter, pointValue) = await LoyaltySettingsAsync(ct);
        if (!string.IsNullOrWhiteSpace(dto.LoyaltyPhone))
        {
            if (pointsPerLiter <= 0)
                throw new InvalidOperationException("Loyalty is switched off - set points per liter on the Pump Dashboard first.");
            loyalty = await FindOrCreateLoyaltyCustomerAsync(dto.LoyaltyPhone, ct);
            customerId = loyalty.Id;
        }
        int redeem = Math.Max(0, dto.RedeemPoints);
        // Redeeming without a loyalty phone, or beyond the balance, stops the sale before anything
        // is written.
        if (redeem > 0 && (loyalty is null || redeem > loyalty.LoyaltyPoints))
            throw new InvalidOperationException($"Only {loyalty?.LoyaltyPoints ?? 0} points are available to redeem.");
        // The discount is capped at the gross, so the net never goes below zero. With a point
        // value of 0.05 and whole-unit rounding, 300 points make 15. Against a gross of 12, only
        // 12 is taken, and only the 240 points that cover it are deducted.
        var discount = Math.Min(Math.Round(redeem * pointValue, decimals, MidpointRounding.AwayFromZero), gross);
        if (redeem * pointValue > gross) redeem = (int)Math.Ceiling(gross / pointValue);
        var net = gross - discount;

        // Cash: what was handed over, less the redeemed points, when that is more
        // than the bill; otherwise the bill itself.
        var paid = dto.PaymentMode == "Cash" && dto.Amount is { } tendered && tendered - discount > net
            ? tendered - discount
            : net;

        // The invoice — on the loyalty customer when there is one.
        var invoice = await _sales.CreateInvoiceAsync(new CreateSalesInvoiceDto(
            customerId,
            warehouseId,
            dto.ShiftSessionId,
            dto.UserId,
            "Retail Price",
            discount,
            dto.PaymentMode,
            paid,
            redeem > 0 ? $"Fast fuel sale - {redeem} loyalty points redeemed" : "Fast fuel sale",
            new[]
            {
                new SalesInvoiceLineInputDto(product.Id, null, liters, product.BaseUnitId, price, 0, vat.Item1, false)
            },
            false,
            false,
            false,
            null,
            true,
            null,
            // The card/bank/wallet takings go straight into the account it was paid in.
            dto.PaymentMode == "Cash" ? null : dto.MoneyAccountId), ct);

        // The sale's amount is taken from the invoice's net total, so it matches what the invoice
        // service computed.
        var sale = new FuelCounterSale
        {
            ShiftSessionId = dto.ShiftSessionId,
            ProductId = product.Id,
            Liters = liters,
            UnitPrice = price,
            Amount = invoice.NetTotal,
            PaymentMode = dto.PaymentMode,
            SalesInvoiceId = invoice.Id,
            SoldAt = DateTime.Now,
            UserId = dto.UserId
        };
        _db.FuelCounterSales.Add(sale);

        int earned = 0;
        if (loyalty is not null)
        {
            // Earned points are floored per sale, never rounded up. 12.345 L at 2 points per litre
            // is 24.69, which gives 24.
            earned = (int)Math.Floor(liters * pointsPerLiter);
            // The customer was read without tracking, so it is loaded again here, tracked, for the
            // point change to be saved.
            var cl = await _db.Customers.FirstAsync(c => c.Id == loyalty.Id, ct);
            // One net change covers both movements. 20 earned with 50 redeemed takes the balance
            // down by 30. The redeem check above keeps the result from going negative.
            cl.LoyaltyPoints += earned - redeem;
            if (redeem > 0)
                _db.LoyaltyTransactions.Add(new LoyaltyTransaction
                {
                    CustomerId = cl.Id,
                    SalesInvoiceId = invoice.Id,
                    Points = -redeem,
                    TransactionDate = sale.SoldAt,
                    Notes = "Redeemed"
                });
            if (earned > 0)
                _db.LoyaltyTransactions.Add(new LoyaltyTransaction
                {
                    CustomerId = cl.Id,
                    SalesInvoiceId = invoice.Id,
                    Points = earned,
                    TransactionDate = sale.SoldAt,
                    Notes = $"{liters:N2} L {product.Name}"
                });
            loyalty = cl;
        }
        // The counter sale, the points change and the ledger rows are saved together. This happens
        // after the invoice has been created.
        await _db.SaveChangesAsync(ct);

        return new CounterSaleResultDto(sale.Id, invoice.Id, invoice.InvoiceNo, product.Name, liters, price,
            invoice.NetTotal, dto.PaymentMode, sale.SoldAt, loyalty?.Name, earned, redeem,
            loyalty?.LoyaltyPoints ?? 0);
    }

    // A saved figure read invariantly; a missing or unreadable one counts as zero.
    private static decimal ParseDecimal(string? value)
        => decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    // The saved pair: how many points a litre earns, and how much one point is worth,
    // used both to earn on a bill and to value the points a customer holds.
    private async Task<(decimal PointsPerLiter, decimal PointValue)> LoyaltySettingsAsync(CancellationToken ct)
    {
        var perLiter = ParseDecimal(await _settings.GetValueAsync(LoyaltyPointsPerLiterSetting, ct));
        var value = ParseDecimal(await _settings.GetValueAsync(LoyaltyPointValueSetting, ct));
        return (perLiter, value);
    }

    /// <summary>
    /// Keeps only the digits, so "+966 50-123" and "96650123" compare equal.
    /// </summary>
    private static string Digits(string phone) => new(phone.Where(char.IsDigit).ToArray());

    private async Task<Customer?> FindLoyaltyCustomerEntityAsync(string phone, CancellationToken ct)
    {
        var digits = Digits(phone);
        // At least seven digits are needed, both so the number is specific and because the
        // Substring below takes the last seven.
        if (digits.Length < 7) throw new InvalidOperationException("Enter the customer's full phone number.");

        // Narrow down by the last seven digits, then match the full number.
        var candidates = await _db.Customers.AsNoTracking()
            .Where(c => c.Phone != null && c.Phone.Contains(digits.Substring(digits.Length - 7)))
            .ToListAsync(ct);
        // The Contains match is only a prefilter. The stored phone must equal these digits exactly
        // once its punctuation is stripped. If several customers share the number, the first one
        // found wins.
        return candidates.FirstOrDefault(c => Digits(c.Phone!) == digits);
    }

    private async Task<Customer> FindOrCreateLoyaltyCustomerAsync(string phone, CancellationToken ct)
    {
        var customer = await FindLoyaltyCustomerEntityAsync(phone, ct);
        if (customer is not null) return customer;

        var digits = Digits(phone);
        customer = new Customer
        {
            Code = "LOY-" + digits,
            Name = "Loyalty " + digits,
            Phone = digits,
            Type = CustomerAccountType.Cash,
            IsActive = true
        };
        _db.Customers.Add(customer);
        // A new customer is saved at once so that its Id exists before the invoice is raised on
        // it.
        await _db.SaveChangesAsync(ct);
        return customer;
    }

    public async Task<LoyaltyLookupDto?> FindLoyaltyCustomerAsync(string phone, CancellationToken ct = default)
    {
        var customer = await FindLoyaltyCustomerEntityAsync(phone, ct);
        if (customer is null) return null;
        var (_, value) = await LoyaltySettingsAsync(ct);
        return new LoyaltyLookupDto(customer.Id, customer.Name, customer.Phone ?? phone,
            customer.LoyaltyPoints, customer.LoyaltyPoints * value);
    }

    // One column of a report: its key, how to format it, and whether to total it
    // down the column.
    private static ReportColumnDto Col(string key, ReportColumnKind kind, bool total = false)
        => new(key, kind, total);

    // A table section: its columns, its rows, and — for the columns flagged Total — the
    // column sums; the other total cells stay empty.
    private static ReportResultDto Table(string id, IReadOnlyList<ReportColumnDto> columns, List<object?[]> rows)
    {
        // Any cell in a totalled column that is not a decimal, null included, adds 0 to the sum.
        var totals = columns.Select((c, i) => c.Total
            ? (object?)rows.Sum(r => r[i] is decimal v ? v : 0m)
            : null).ToArray();
        return new ReportResultDto(id, columns, rows, totals, false);
    }

    /// <summary>
    /// Sends the daily sales summary to the owner by WhatsApp, falling back to SMS
    /// when WhatsApp isn't switched on. Returns null once it's out, or a friendly
    /// line about why it couldn't be.
    /// </summary>
    public async Task<string?> SendDailySummaryToOwnerAsync(DateTime date, CancellationToken ct = default)
    {
        var phone = await _settings.GetValueAsync("General.OwnerAlertPhone", ct);
        if (string.IsNullOrWhiteSpace(phone))
            return "No owner alert phone is set (Company Data > Owner alert phone).";

        var report = await GetDailySalesReportAsync(date, ct);
        var text = BuildDailySummaryText(report);

        var whatsApp = await _whatsApp.GetSettingsAsync(ct);
        // If WhatsApp is on but its send returns a failure, the SMS route is still tried. Its
        // result, null or a message, is what comes back.
        if (whatsApp?.IsEnabled == true && await _whatsApp.SendTextMessageAsync(phone, text, ct) is null)
            return null;

        var sms = await _sms.GetSettingsAsync(ct);
        if (sms?.IsEnabled == true)
            return await _sms.SendTextMessageAsync(phone, text, ct);

        return "Neither WhatsApp nor SMS is switched on, so the summary could not be sent.";
    }

    // The same report, said in a few lines — what the owner gets on the phone.
    internal static string BuildDailySummaryText(DailySalesReportDto dsr)
    {
        // The handful of figures the summary message quotes, read back out of the
        // sections' keyed rows.
        ReportResultDto S(string key) => dsr.Sections.First(s => s.Key == key).Result;

        var lines = new List<string> { $"{"ArabianPOS"} - Daily Sales {dsr.Date:dd-MMM-yyyy}" };
        foreach (var p in S("Products").Rows)
            lines.Add($"{p[0]}: {(decimal)p[1]!:N2} L = {(decimal)p[2]!:N0}");
        lines.Add("Paid: " + string.Join(", ",
            S("Collections").Rows.Select(r => $"{r[0]} {(decimal)r[1]!:N0}")));
        // First throws if the Cash section has no CashDifference row. The casts assume decimal
        // values in these columns.
        var diff = (decimal)S("Cash").Rows.First(r => (string)r[0]! == "CashDifference")[1]!;
        lines.Add($"Cash difference: {diff:N0}");
        // Only tanks with a decimal stock figure in column 5 are listed. Rows with no reading are
        // left out.
        foreach (var t in S("Tanks").Rows.Where(r => r[5] is decimal))
            lines.Add($"{t[1]} stock: {(decimal)t[5]!:N0} L");

        return string.Join("\n", lines);
    }

    public async Task<int> SaveFleetRateAsync(SaveFleetRateDto dto, CancellationToken ct = default)
    {
        if (dto.DiscountPerLiter < 0) throw new InvalidOperationException("The discount can't be negative.");
        // Falling back to 0 means a new rate checks against every row. An edit excludes only its
        // own row. One rate per customer and fuel is allowed.
        var clash = await _db.FleetRates.AnyAsync(r => r.Id != (dto.Id ?? 0) && r.CustomerId == dto.CustomerId && r.ProductId == dto.ProductId, ct);
        if (clash) throw new InvalidOperationException("This customer already has a rate for that fuel - edit it instead.");
        FleetRate rate;
        if (dto.Id is { } id)
            rate = await _db.FleetRates.FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new KeyNotFoundException($"Fleet rate {id} not found.");
        else
            rate = _db.FleetRates.Add(new FleetRate()).Entity;
        rate.CustomerId = dto.CustomerId; rate.ProductId = dto.ProductId;
        rate.DiscountPerLiter = dto.DiscountPerLiter; rate.IsActive = dto.IsActive;
        rate.CreditVehicleId = dto.CreditVehicleId; rate.FixedPricePerLiter = dto.FixedPricePerLiter;
        await _db.SaveChangesAsync(ct);
        return rate.Id;
    }

    public async Task DeleteFleetRateAsync(int id, CancellationToken ct = default)
    {
        var rate = await _db.FleetRates.FirstOrDefaultAsync(r => r.Id == id, ct) ?? throw new KeyNotFoundException($"Fleet rate {id} not found.");
        // The rate is only flagged as deleted; the row stays.
        rate.IsDeleted = true;
        await _db.SaveChangesAsync(ct);
    }

    // The setting is a number: how many days an invoice may run before it's chased as
    // overdue — falling back to the default when it's unset or unreadable.
    private async Task<int> OverdueDaysAsync(CancellationToken ct)
    {
        var raw = await _settings.GetValueAsync("FuelStation.FleetOverdueDays", ct);
        // Zero, negative or non-numeric values all fall back to the default.
        return int.TryParse(raw, out var days) && days > 0 ? days : DefaultOverdueDays;
    }

    // The message: the account name, the balance, and the overdue part when any of it
    // is past the window.
    public async Task<FleetReminderResultDto> SendFleetRemindersAsync(
        IReadOnlyList<int> customerIds, CancellationToken ct = default)
    {
        // Ids that match no fleet account are dropped without being counted as skipped.
        var accounts = (await GetFleetAccountsAsync(ct)).Where(a => customerIds.Contains(a.CustomerId)).ToList();

        var whatsApp = await _whatsApp.GetSettingsAsync(ct);
        var sms = await _sms.GetSettingsAsync(ct);
        const string header = "ArabianPOS";
        // Here every matched account is reported as skipped and nothing is sent.
        if (whatsApp?.IsEnabled != true && sms?.IsEnabled != true)
            return new FleetReminderResultDto(0, accounts.Count, new[] { "Neither WhatsApp nor SMS is switched on." });

        var sent = 0;
        var skipped = 0;
        var problems = new List<string>();
        foreach (var a in accounts)
        {
            // Accounts with no balance owed, or no phone, are counted as skipped rather than as
            // problems.
            if (a.Balance <= 0 || string.IsNullOrWhiteSpace(a.Phone)) { skipped++; continue; }

            var text = $"{header}: Dear {a.CustomerName}, your fuel account balance is {a.Balance:N2}" +
                       (a.OverdueAmount > 0 ? $", of which {a.OverdueAmount:N2} is more than {a.OverdueDays} days old" : "") +
                       ". Kindly arrange payment. Thank you.";

            string? failure = null;
            if (whatsApp?.IsEnabled == true) failure = await _whatsApp.SendTextMessageAsync(a.Phone!, text, ct);
            // SMS is used when WhatsApp is off, or when WhatsApp failed. A WhatsApp failure
            // followed by an SMS success counts as sent.
            if ((whatsApp?.IsEnabled != true || failure is not null) && sms?.IsEnabled == true)
                failure = await _sms.SendTextMessageAsync(a.Phone!, text, ct);

            if (failure is null) sent++;
            else problems.Add($"{a.CustomerName}: {failure}");
        }
        return new FleetReminderResultDto(sent, skipped, problems);
    }

    public async Task<bool> HasManagerPinAsync(CancellationToken ct = default)
        => !string.IsNullOrWhiteSpace(await _settings.GetValueAsync(ManagerPinSetting, ct));

    // Sets the PIN, but only with the current one when there is one — so a forgotten
    // PIN is reset by the admin at Settings, not by whoever sits at the dashboard.
    public async Task SetManagerPinAsync(string newPin, string? currentPin, CancellationToken ct = default)
    {
        // Length is checked before the digits test. Digits here means any Unicode decimal digit
        // that char.IsDigit accepts.
        if (string.IsNullOrWhiteSpace(newPin) || newPin.Length is < 4 or > 8
            || !newPin.All(char.IsDigit))
            throw new InvalidOperationException("The PIN must be 4 to 8 digits.");

        var existing = await _settings.GetValueAsync(ManagerPinSetting, ct);
        // The first PIN can be set without a current one. Once one exists, a missing or wrong
        // current PIN is refused.
        if (!string.IsNullOrWhiteSpace(existing)
            && (currentPin is null || !BCrypt.Net.BCrypt.Verify(currentPin, existing)))
            throw new InvalidOperationException("The current PIN is not right.");

        // Only the BCrypt hash is stored, so the PIN cannot be read back. It can only be checked
        // with Verify.
        await _settings.SetValueAsync(ManagerPinSetting, BCrypt.Net.BCrypt.HashPassword(newPin), ct);
    }
}
