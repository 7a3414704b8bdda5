/*
 * Records point-of-sale invoices through one Entity Framework context and turns each completed
 * sale into stock movements and a journal entry. A new sale and the completion of a held order
 * follow the same path. First come checks on prices, tax, stock, pharmacy rules and credit. Then
 * one transaction covers the invoice number, the invoice rows, stock movements and ledger posting.
 * After the commit, tax-compliance submissions and the controlled-substance log run. Held orders
 * skip stock, payment and ledger work until completed, voiding reverses a completed sale's stock
 * and journal entry, and creating, completing or voiding clears the shared change tracker on
 * failure.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.Pharmacy;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Implements ISalesService over a single RetailPosDbContext; the create, complete and void paths
/// each open an explicit transaction on that context, so all their saves commit or roll back
/// together.
/// </summary>
public class SalesService : ISalesService
{
    /// <summary>
    /// The one context every method reads and writes through; after a failed write its change
    /// tracker is cleared so a later call on the same instance doesn't save half-built entities.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly IPricingEngine _pricingEngine;
    /// <summary>
    /// Every registered provider; after a sale commits, only those whose ProviderCode appears in
    /// the enabled list receive the invoice.
    /// </summary>
    private readonly IEnumerable<ITaxComplianceProvider> _taxComplianceProviders;
    private readonly ITaxComplianceModuleService _taxComplianceModuleService;
    private readonly INumberingService _numberingService;
    private readonly ICustomerService _customerService;
    private readonly ISystemSettingsService _settingsService;
    private readonly IControlledSubstanceService _controlledSubstanceService;

    public SalesService(RetailPosDbContext db, IStockService stockService, IPricingEngine pricingEngine, IEnumerable<ITaxComplianceProvider> taxComplianceProviders, ITaxComplianceModuleService taxComplianceModuleService, INumberingService numberingService, ICustomerService customerService, ISystemSettingsService settingsService, IControlledSubstanceService controlledSubstanceService)
    {
        _db = db;
        _stockService = stockService;
        _pricingEngine = pricingEngine;
        _taxComplianceProviders = taxComplianceProviders;
        _taxComplianceModuleService = taxComplianceModuleService;
        _numberingService = numberingService;
        _customerService = customerService;
        _settingsService = settingsService;
        _controlledSubstanceService = controlledSubstanceService;
    }

    /// <summary>
    /// A setting counts as on only when its stored value parses as boolean true; a missing or
    /// unparsable value reads as off.
    /// </summary>
    private async Task<bool> AutomationFlagAsync(string key, CancellationToken ct)
        => bool.TryParse(await _settingsService.GetValueAsync(key, ct), out var on) && on;

    /// <summary>
    /// The tax-inclusive price setting: when on, every line's unit price already
    /// carries its VAT. False when no settings row exists.
    /// </summary>
    private async Task<bool> GetPricesIncludeVatAsync(CancellationToken ct)
        => await _db.ZatcaSettings.AsNoTracking().Select(s => (bool?)s.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;

    /// <summary>
    /// Decimals the invoice total is rounded to: 2 on the Arabian build, when prices
    /// include VAT, or when the tax-compliance setting is enabled; otherwise 0.
    /// </summary>
    private async Task<int> GetTotalRoundingDecimalsAsync(bool pricesIncludeVat, CancellationToken ct)
        => AppBrand.IsArabian || pricesIncludeVat || await _db.ZatcaSettings.AsNoTracking().AnyAsync(s => s.IsEnabled, ct) ? 2 : 0;

    /// <summary>
    /// Enforces sell-price floors and per-line tax floors. Doesn't throw at the first
    /// problem — gathers every offending line so the cashier sees them all at once
    /// rather than discovering them one save attempt at a time.
    ///
    /// A tax-exempt <see cref="Customer"/> can always go below a product's tax rate;
    /// everyone else only when the caller passes <paramref name="skipTaxFloor"/> = true.
    ///
    /// Min-price compares the per-unit price after the line discount and the line's
    /// share of any document-level discount.
    /// </summary>
    private async Task ValidatePricingAsync(IReadOnlyList<SalesInvoiceLineInputDto> lines, CancellationToken ct, decimal documentDiscount = 0m, int? customerId = null, bool skipTaxFloor = false)
    {
        // Messages from every line are gathered here; the method throws once at the end with all
        // of them joined by semicolons.
        var violations = new List<string>();
        // Needed to total the lines the same way the invoice itself will, so the
        // document discount's share is taken against the right subtotal.
        var pricesIncludeVat = await GetPricesIncludeVatAsync(ct);
        // Line totals are summed before any line is checked, so lines later rejected (zero
        // quantity, bad discount) still count toward this subtotal.
        var invoiceSubTotal = lines.Sum(l => VatLineCalculator.Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, pricesIncludeVat).LineTotal);
        // Fraction of each line's price removed by the document discount, clamped to 0–1. Example:
        // lines totalling 200 with a document discount of 20 give 0.1. A subtotal of zero gives 0,
        // so no division by zero happens.
        var documentShare = invoiceSubTotal > 0
            ? Math.Clamp(documentDiscount / invoiceSubTotal, 0m, 1m)
            : 0m;
        // False when no customer is given or the id matches no row, because FirstOrDefault on a
        // bool column yields false.
        var customerTaxExempt = customerId is int cid
            && await _db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.TaxExempt).FirstOrDefaultAsync(ct);

        foreach (var line in lines)
        {
            // Basic line validity first — these lines skip the rest, since the
            // price/discount numbers themselves are already known to be unusable.
            if (line.Qty <= 0)
            {
                // Only the name is fetched, for the message; a product that doesn't load is named
                // by its id instead.
                var productName = await _db.Products.AsNoTracking()
                    .Where(p => p.Id == line.ProductId)
                    .Select(p => p.Name)
                    .FirstOrDefaultAsync(ct);
                violations.Add($"{productName ?? $"Product {line.ProductId}"}: quantity must be greater than zero.");
                continue;
            }

            if (line.UnitPrice <= 0)
            {
                var productName = await _db.Products.AsNoTracking()
                    .Where(p => p.Id == line.ProductId)
                    .Select(p => p.Name)
                    .FirstOrDefaultAsync(ct);
                violations.Add($"{productName ?? $"Product {line.ProductId}"}: price must be greater than zero.");
                continue;
            }

            if (line.DiscountPct < 0 || line.DiscountPct > 100)
            {
                var productName = await _db.Products.AsNoTracking()
                    .Where(p => p.Id == line.ProductId)
                    .Select(p => p.Name)
                    .FirstOrDefaultAsync(ct);
                violations.Add($"{productName ?? $"Product {line.ProductId}"}: discount of {line.DiscountPct}% is not valid — must be between 0 and 100.");
                continue;
            }

            // The full product with its tax rate is loaded only for lines that passed the basic
            // checks. It can be null, and then the tax-floor and minimum-price checks have nothing
            // to compare against and pass.
            var product = await _db.Products
                .Include(p => p.TaxRate)
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            var productLabel = product?.Name ?? $"Product {line.ProductId}";

            // A tax percentage outside 0–100 is rejected even when the caller asked to skip the
            // tax floor.
            if (line.TaxPct < 0 || line.TaxPct > 100)
            {
                violations.Add($"{productLabel}: tax of {line.TaxPct}% is not valid.");
                continue;
            }

            // A product with no tax rate configured has no floor, so any in-range tax passes for
            // it.
            if (!skipTaxFloor
                && product?.TaxRate is { } rate
                && line.TaxPct < rate.Rate
                && !customerTaxExempt)
            {
                violations.Add($"{product.Name}: tax {line.TaxPct:0.##}% is below this product's rate of {rate.Rate:0.##}% - only a tax-exempt customer can be sold without it.");
                continue;
            }

            // Skipped when the line waives it, or when there's no product or no
            // minimum configured to check against.
            if (!line.SkipMinPriceCheck && product is not null && product.MinSalePrice > 0)
            {
                // Example: unit price 50, a 10% line discount and a document share of 0.1 give 50
                // × 0.9 × 0.9 = 40.50, which is refused against a minimum of 45.
                var effective = line.UnitPrice * (1 - line.DiscountPct / 100m) * (1 - documentShare);
                if (effective < product.MinSalePrice)
                {
                    violations.Add($"{product.Name}: selling at {effective:N2} but the minimum allowed price is {product.MinSalePrice:N2}.");
                }
            }
        }

        // Nothing has been written when this throws; both callers run it before opening their
        // transaction.
        if (violations.Count > 0)
            throw new InvalidOperationException("Price or tax not allowed - " + string.Join("; ", violations) + ". Ask a manager to adjust the product's minimum price or tax rate if this is intentional.");
    }

    /// <summary>
    /// Resolves the split parts against the invoice total and replaces the invoice's
    /// payment rows with them; a cash part carries no money account.
    /// </summary>
    private static SplitPaymentResult ApplySplitParts(SalesInvoice invoice, IReadOnlyList<PaymentPartDto> parts)
    {
        // Mapping runs first, so an unknown payment mode throws before the invoice's payment rows
        // are touched.
        var paymentParts = ToPaymentParts(parts);

        // Resolved against NetTotal, so the caller must have set the rounded NetTotal before
        // calling this.
        var result = SplitPayment.Resolve(invoice.NetTotal, paymentParts);

        // Rows already on the collection are dropped before the parts are added, so each part
        // appears once.
        invoice.Payments.Clear();
        foreach (var part in paymentParts)
        {
            invoice.Payments.Add(new SalesInvoicePayment
            {
                Mode = part.Mode,
                Amount = part.Amount,
                Reference = part.Reference,
                MoneyAccountId = part.Mode == PaymentMode.Cash ? null : part.MoneyAccountId,
            });
        }

        // Callers take Paid and Change from this result for AmountPaid, ChangeGiven and the
        // credit-limit check.
        return result;
    }

    /// <summary>
    /// DTO->domain payment-part mapping: the mode name is parsed case-insensitively,
    /// the amount rounded to 2 decimals and a blank reference dropped.
    /// </summary>
    internal static IReadOnlyList<PaymentPart> ToPaymentParts(IReadOnlyList<PaymentPartDto> parts)
        => (parts ?? []).Select(p =>
        {
            // The mode name is matched ignoring case, so "cash" and "Cash" both map; a name that
            // is not a PaymentMode aborts the whole mapping.
            if (!Enum.TryParse<PaymentMode>(p.Mode, ignoreCase: true, out var mode))
            {
                throw new InvalidOperationException($"'{p.Mode}' is not a payment method.");
            }
            // Example: an amount of 10.005 becomes 10.01 with away-from-zero rounding, and a
            // reference of "  ab " is stored as "ab".
            return new PaymentPart(mode, Math.Round(p.Amount, 2, MidpointRounding.AwayFromZero), string.IsNullOrWhiteSpace(p.Reference) ? null : p.Reference.Trim(), p.MoneyAccountId);
        }).ToList();

    /// <summary>
    /// Credit and Split sales only: the customer's current balance
    /// (<see cref="ICustomerService.GetCurrentBalanceAsync"/>) plus the part of this
    /// sale left unpaid must stay within the customer's credit limit. A customer with
    /// no limit set is not checked.
    /// </summary>
    private async Task ValidateCreditLimitAsync(int? customerId, PaymentMode paymentMode, decimal netTotal, decimal amountPaid, CancellationToken ct)
    {
        // Cash and card sales, and sales with no customer, are never checked.
        if (paymentMode is not (PaymentMode.Credit or PaymentMode.Split) || customerId is not int id)
        {
            return;
        }

        // A customer id that matches no row skips the check instead of failing the sale.
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
        if (customer is null || customer.CreditLimit <= 0)
        {
            return;
        }

        var currentBalance = await _customerService.GetCurrentBalanceAsync(id, ct);

        // Only what's actually left unpaid at the time of sale counts toward exposure.
        var exposure = Math.Max(0m, netTotal - amountPaid);
        // Example: limit 1,000, current balance 800, net total 300 and 50 kept give exposure 250
        // and a projected 1,050, so the sale is refused. Overpaying clamps exposure at zero; it
        // never lowers the projected balance.
        var projectedBalance = currentBalance + exposure;

        // The comparison is strict, so a sale that lands exactly on the limit is allowed.
        if (projectedBalance > customer.CreditLimit)
            throw new InvalidOperationException($"This sale would put {customer.Name}'s balance at {projectedBalance:N2}, over their credit limit of {customer.CreditLimit:N2}.");
    }

    private async Task ValidateStockSufficiencyAsync(int warehouseId, IReadOnlyList<SalesInvoiceLineInputDto> lines, CancellationToken ct, bool forceQuantities = false)
    {
        // Quantities are compared unless the Automation Center's skip switch is on (forcing
        // compares them anyway); batch expiry is checked either way.
        var checkQuantities = forceQuantities || !await AutomationFlagAsync("Automation.SkipRetailStockSufficiencyCheck", ct);
        // Shortage and expiry messages share one list and surface in one exception.
        var shortages = new List<string>();
        // Required quantity in base units, keyed by product and batch, so several lines on the
        // same product and batch are summed and compared once: lines of 3 and 4 against a stock of
        // 6 fail together as 7.
        var required = new Dictionary<(int ProductId, int? BatchId), decimal>();
        // Product names for the shortage messages, filled for every line that isn't a service.
        var names = new Dictionary<int, string>();

        foreach (var line in lines)
        {
            // A service product owns no stock of its own.
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            if (product?.IsService == true) continue;

            // Converts the line's unit to base units; example: 2 boxes at a rate of 12 add 24. A
            // product that doesn't load uses a rate of 1 without asking the stock service.
            var lineRate = product is null ? 1m : await _stockService.GetProductUnitRateAsync(line.ProductId, line.UnitId, ct);
            var key = (line.ProductId, line.ProductBatchId);
            required[key] = required.GetValueOrDefault(key) + line.Qty * lineRate;

            // Free bonus quantity deducts stock too, from the same batch, so it is
            // added to the same key and contends with the paid quantity. Its unit
            // falls back to the paid line's unit when none is given.
            if (line.BonusQty > 0 && product is not null)
            {
                var bonusRate = await _stockService.GetProductUnitRateAsync(line.ProductId, line.BonusUnitId ?? line.UnitId, ct);
                // Continuing the example, a bonus of 1 piece at rate 1 raises the key's
                // requirement to 25.
                required[key] = required[key] + line.BonusQty * bonusRate;
            }

            names[line.ProductId] = product?.Name ?? $"Product {line.ProductId}";

            // Expiry is checked per line even when quantities aren't compared; a batch that
            // expired before today is refused, while one expiring today still sells.
            if (line.ProductBatchId is int batchId)
            {
                var batch = await _db.ProductBatches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == batchId, ct);
                if (batch?.ExpiryDate is DateTime expiry && expiry < DateTime.Today)
                    shortages.Add($"{product?.Name ?? $"Product {line.ProductId}"}: batch {batch.BatchNo} expired on {expiry:d MMM yyyy} - cannot be sold.");
            }
        }

        // With quantity checks off the loop runs over an empty collection, so only expiry messages
        // can be raised.
        foreach (var ((productId, batchId), requiredQty) in checkQuantities ? required : [])
        {
            decimal available;
            // Batch lines are compared with that batch's own stock; lines without a batch with the
            // product's stock in the given warehouse.
            if (batchId is int id)
            {
                available = await _stockService.GetBatchStockAsync(id, ct);
            }
            else
            {
                available = await _stockService.GetCurrentStockAsync(productId, warehouseId, ct);
            }

            // Strictly greater, so selling exactly the available quantity passes.
            if (requiredQty > available)
                shortages.Add($"{names[productId]}: selling {requiredQty:N2} but only {available:N2} available");
        }

        if (shortages.Count > 0)
            throw new InvalidOperationException("Not enough stock - " + string.Join("; ", shortages));
    }

    public async Task<SalesInvoiceResultDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken ct = default)
    {
        // Demo cap: only a completed sale counts; a held order is counted when it is
        // completed later.
        var countsInDemo = !dto.HoldInsteadOfComplete;
        // The demo limit is checked before any work and recorded only after a successful save, so
        // a failed attempt is never recorded.
        if (countsInDemo) DemoMode.Check("SalesInvoices", 1);

        // Two saves can compute the same invoice number; a unique-constraint conflict
        // on InvoiceNo is retried with a cleared context.
        for (var attempt = 1; attempt <= MaxConflictRetries; attempt++)
        {
            try
            {
                // Each attempt rebuilds everything, including the invoice number, from the same
                // request. On the last pass through the loop the conflict filter is false, so even
                // a number clash falls to the general catch and is rethrown.
                var result = await CreateInvoiceCoreAsync(dto, ct);
                if (countsInDemo) DemoMode.Record("SalesInvoices", 1);
                return result;
            }
            catch (DbUpdateException ex) when (attempt < MaxConflictRetries && IsInvoiceNoConflict(ex))
            {
                // Clearing drops the failed invoice and its lines from tracking so the next
                // attempt starts from an empty context; the failed attempt's transaction was
                // disposed, and so rolled back, when CreateInvoiceCoreAsync unwound.
                _db.ChangeTracker.Clear();
            }
            catch
            {
                // Don't let a partially-updated context make the next caller's
                // request fail for an unrelated reason.
                _db.ChangeTracker.Clear();
                throw;
            }
        }

        // Last attempt — let its own exception surface unchanged.
        try
        {
            var result = await CreateInvoiceCoreAsync(dto, ct);
            if (countsInDemo) DemoMode.Record("SalesInvoices", 1);
            return result;
        }
        catch
        {
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Number of attempts for one create, counting the first; clashes on the first two are retried.
    /// </summary>
    private const int MaxConflictRetries = 3;

    private static bool IsInvoiceNoConflict(DbUpdateException ex)
    {
        // The provider's own error, usually the inner exception, is inspected; any
        // DbUpdateException whose message mentions InvoiceNo in any letter case counts as a number
        // clash.
        var message = ex.InnerException?.Message ?? ex.Message;
        return message.Contains("InvoiceNo", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<SalesInvoiceResultDto> CreateInvoiceCoreAsync(CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        // Checked before any query, so an empty cart does no database work.
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Cannot save an invoice with no line items.");
        }

        // Batch allocation for lines without an explicit batch. Held orders get it
        // when they are completed instead.
        if (!dto.HoldInsteadOfComplete)
        {
            // The record copy replaces the request's lines locally; every later step, including
            // validation and the saved rows, sees the allocated batches.
            dto = dto with { Lines = await PharmacyRules.AllocateBatchesAsync(_db, dto.Lines, ct) };
        }

        // A shift is required for held orders too; a missing or closed shift stops the save before
        // any validation.
        var shift = await _db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new InvalidOperationException("No shift session provided — open a shift before processing sales.");

        if (shift.Status == ShiftStatus.Closed)
        {
            throw new InvalidOperationException("This shift is already closed. Open a new shift to continue selling.");
        }

        // Stamped server-side, not taken from the input DTO.
        var invoiceDate = DateTime.Now;

        if (!dto.HoldInsteadOfComplete)
        {
            // Held orders skip the period check here; it runs when they are completed, against the
            // completion time.
            await _db.EnsurePeriodOpenAsync(invoiceDate, ct); // Period lock
        }

        // Pricing and tax rules apply to held orders as well as completed ones, before the
        // transaction opens.
        await ValidatePricingAsync(dto.Lines, ct, dto.DiscountAmount, dto.CustomerId, dto.SkipTaxFloorCheck);

        if (!dto.HoldInsteadOfComplete && !dto.SkipStockCheck)
        {
            // SkipStockCheck bypasses both the quantity and the expiry checks; ForceStockCheck
            // compares quantities even when the automation switch says to skip them.
            await ValidateStockSufficiencyAsync(dto.WarehouseId, dto.Lines, ct, dto.ForceStockCheck);
        }

        if (!dto.HoldInsteadOfComplete)
        {
            // The pharmacy rules see the batch-allocated lines and the request's patient and
            // prescription details.
            await PharmacyRules.EnforceAsync(_db, _settingsService, dto.Lines, dto.Pharmacy, ct);
        }

        // From here the number, invoice, pharmacy detail, stock movements and journal entry commit
        // together; any throw disposes the transaction uncommitted, which rolls them all back.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // A configured numbering format reserves the next number itself; otherwise the
        // legacy monthly sequence is used, behind the numbering lock.
        var numberingFormat = await _numberingService.GetFormatAsync("SalesInvoice", ct);
        // The application lock is taken only for the legacy sequence, and only once the
        // transaction exists, since LockInvoiceNumberingAsync does nothing outside one.
        if (numberingFormat?.IsEnabled != true)
        {
            await LockInvoiceNumberingAsync(ct);
        }

        string invoiceNo;
        if (numberingFormat?.IsEnabled == true)
        {
            // NumberAsOf picks the date the number is generated for; the stored InvoiceDate is
            // still the server time.
            invoiceNo = dto.NumberAsOf is { } asOf
                ? await _numberingService.GenerateAndConsumeNextNumberAsync("SalesInvoice", asOf, ct)
                : await _numberingService.GenerateAndConsumeNextNumberAsync("SalesInvoice", ct);
        }
        else
        {
            invoiceNo = await GenerateNextInvoiceNoAsync(ct, dto.NumberAsOf);
        }

        var invoice = new SalesInvoice
        {
            InvoiceNo = invoiceNo,
            InvoiceDate = invoiceDate,
            CustomerId = dto.CustomerId,
            WarehouseId = dto.WarehouseId,
            ShiftSessionId = dto.ShiftSessionId,
            SalesPersonUserId = dto.SalesPersonUserId,
            PriceType = dto.PriceType,
            Status = dto.HoldInsteadOfComplete ? SalesInvoiceStatus.Held : SalesInvoiceStatus.Completed,
            PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode),
            HeldAt = dto.HoldInsteadOfComplete ? invoiceDate : null,
            Notes = dto.Notes,
            IsB2B = dto.IsB2B,
            MoneyAccountId = dto.MoneyAccountId,
            CustomerNameOnBill = CleanNameOnBill(dto.CustomerNameOnBill),
        };

        // Runs after the header is built but before lines are added; held and non-B2B sales pass
        // straight through.
        await EnsureB2BCustomerAsync(dto, ct);

        decimal subTotal = 0m;
        decimal taxAmount = 0m;

        // Under tax-inclusive pricing VAT is carved out of each line's price instead
        // of added on top of it.
        var pricesIncludeVat = await GetPricesIncludeVatAsync(ct);

        foreach (var line in dto.Lines)
        {
            // The calculator yields the line's taxable amount, its tax and the stored LineTotal;
            // the first two are summed into the invoice's SubTotal and TaxAmount.
            var amounts = VatLineCalculator.Compute(line.Qty, line.UnitPrice, line.DiscountPct, line.TaxPct, pricesIncludeVat);

            subTotal += amounts.TaxableAmount;
            taxAmount += amounts.TaxAmount;

            // Negative bonus or tare quantities are stored as zero; the bonus unit falls back to
            // the paid unit, and bonus unit and sales scheme are kept only when there is a bonus.
            invoice.Lines.Add(new SalesInvoiceLine
            {
                ProductId = line.ProductId,
                ProductBatchId = line.ProductBatchId,
                Qty = line.Qty,
                UnitId = line.UnitId,
                UnitPrice = line.UnitPrice,
                DiscountPct = line.DiscountPct,
                TaxPct = line.TaxPct,
                LineTotal = amounts.LineTotal,
                BonusQty = Math.Max(0m, line.BonusQty),
                BonusUnitId = line.BonusQty > 0 ? line.BonusUnitId ?? line.UnitId : null,
                SalesSchemeId = line.BonusQty > 0 ? line.SalesSchemeId : null,
                TareQty = Math.Max(0m, line.TareQty),
            });
        }

        invoice.SubTotal = subTotal;
        invoice.TaxAmount = taxAmount;

        // Both discount checks run after the lines are built but before anything is saved, so a
        // rejection leaves the database unchanged once the transaction unwinds.
        if (dto.DiscountAmount < 0)
        {
            throw new InvalidOperationException("Discount amount cannot be negative.");
        }

        // The ceiling is subtotal plus tax, so a discount can take the net total to zero but not
        // below.
        if (dto.DiscountAmount > subTotal + taxAmount)
        {
            throw new InvalidOperationException($"Discount amount ({dto.DiscountAmount:N2}) cannot exceed the invoice's subtotal plus tax ({subTotal + taxAmount:N2}).");
        }

        invoice.DiscountAmount = dto.DiscountAmount;

        var decimals = await GetTotalRoundingDecimalsAsync(pricesIncludeVat, ct);
        var preRoundTotal = subTotal + taxAmount - dto.DiscountAmount;
        // Example: with 0 decimals a pre-round total of 102.5 becomes 103 and RoundingAmount is
        // 0.5; with 2 decimals 102.455 becomes 102.46.
        var roundedTotal = Math.Round(preRoundTotal, decimals, MidpointRounding.AwayFromZero);
        // Stored so that SubTotal + TaxAmount − DiscountAmount + RoundingAmount equals NetTotal.
        invoice.RoundingAmount = roundedTotal - preRoundTotal;

        invoice.NetTotal = roundedTotal;

        // A held order defers its payment split until it's completed.
        var splitResult = !dto.HoldInsteadOfComplete && invoice.PaymentMode == PaymentMode.Split
            ? ApplySplitParts(invoice, dto.PaymentParts)
            : null;

        // A Split sale's amounts come from the split resolution; every other mode is
        // exactly as the request stated.
        var amountPaid = splitResult?.Paid ?? dto.AmountPaid;
        // Only Credit and Split may leave part of the total unpaid; held orders aren't checked
        // because payment is taken when they are completed.
        if (!dto.HoldInsteadOfComplete && invoice.PaymentMode is not (PaymentMode.Credit or PaymentMode.Split) && amountPaid < invoice.NetTotal)
        {
            throw new InvalidOperationException($"Amount Paid ({amountPaid:N2}) is less than the invoice total ({invoice.NetTotal:N2}). Select Credit or Split if this customer isn't paying in full now.");
        }

        if (!dto.HoldInsteadOfComplete && !dto.SkipCreditLimitCheck)
        {
            // Change is subtracted so only money actually kept counts as paid; for single-mode
            // sales no change is subtracted, and exposure clamps overpayment to zero anyway.
            await ValidateCreditLimitAsync(dto.CustomerId, invoice.PaymentMode, invoice.NetTotal, amountPaid - (splitResult?.Change ?? 0m), ct);
        }

        invoice.AmountPaid = amountPaid;
        // Example: a net total of 103 paid with 110 in a single mode gives change 7; an underpaid
        // Credit sale gives change 0.
        invoice.ChangeGiven = splitResult?.Change ?? Math.Max(0m, amountPaid - invoice.NetTotal);

        _db.SalesInvoices.Add(invoice);
        // This first save assigns invoice.Id, which the pharmacy detail, stock movements and
        // journal entry all reference.
        await _db.SaveChangesAsync(ct);

        await PharmacyRules.SaveDetailAsync(_db, invoice.Id, dto.Pharmacy, !dto.HoldInsteadOfComplete, ct);

        if (!dto.HoldInsteadOfComplete)
        {
            await RecordStockAndJournalForCompletedSaleAsync(invoice, dto.WarehouseId, ct);
        }

        await transaction.CommitAsync(ct);

        // Runs after the commit, so the submissions and dispense log read a committed invoice and
        // their failures cannot roll the sale back.
        await FinalizeCompletedSaleAsync(invoice, ct);

        // The saved invoice is reloaded untracked with its related rows to build the response,
        // rather than mapped from the tracked entity.
        var result = await MapToResultDto(invoice.Id, ct);
        return result ?? throw new InvalidOperationException("Failed to reload saved invoice.");
    }

    /// <summary>
    /// The component quantities a sold line of a recipe (bill-of-materials) product
    /// consumes, as (ComponentProductId, UnitId, Qty, ComponentCostPrice) tuples —
    /// empty when the product has no active recipe. The paid plus bonus quantity, in
    /// base units, is scaled against the recipe's output quantity in base units;
    /// service components are left out.
    /// </summary>
    private async Task<List<(int ComponentProductId, int UnitId, decimal Qty, decimal ComponentCostPrice)>> RecipePartsAsync(SalesInvoiceLine line, CancellationToken ct)
    {
        // The newest active recipe for the product, by highest Id, with component products loaded
        // for their service flag and cost price.
        var bom = await _db.BillOfMaterials.AsNoTracking()
            .Where(b => b.FinishedProductId == line.ProductId && b.IsActive)
            .OrderByDescending(b => b.Id)
            .Include(b => b.Lines)
            .ThenInclude(l => l.ComponentProduct)
            .FirstOrDefaultAsync(ct);

        // A missing recipe, zero output quantity or no component lines means nothing is consumed.
        if (bom is null || bom.OutputQty <= 0 || bom.Lines.Count == 0)
            return [];

        // Paid and bonus quantities in base units; example: 3 units plus a bonus of 1, both at
        // rate 1, give 4.
        var sold = line.Qty * await _stockService.GetProductUnitRateAsync(line.ProductId, line.UnitId, ct) + line.BonusQty * await _stockService.GetProductUnitRateAsync(line.ProductId, line.BonusUnitId ?? line.UnitId, ct);
        var output = bom.OutputQty * await _stockService.GetProductUnitRateAsync(line.ProductId, bom.OutputUnitId, ct);

        if (sold <= 0 || output <= 0) return [];
        // Example: selling 4 base units of a recipe that yields 2 gives a factor of 2, so a
        // component needing 0.25 per recipe moves 0.5.
        var factor = sold / output;

        // Component quantities are rounded to four decimals and stay in each component's own unit;
        // a component whose product didn't load is dropped along with services.
        return bom.Lines
            .Where(l => l.ComponentProduct is { IsService: false })
            .Select(l => (l.ComponentProductId, l.UnitId, Qty: Math.Round(l.QtyRequired * factor, 4), ComponentCostPrice: l.ComponentProduct!.CostPrice))
            .ToList();
    }

    private async Task RecordStockAndJournalForCompletedSaleAsync(SalesInvoice invoice, int warehouseId, CancellationToken ct)
    {
        // Walks the in-memory lines of the just-saved invoice, which already carry their database
        // Ids.
        foreach (var line in invoice.Lines)
        {
            var soldProduct = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            // A service product has no stock of its own; its recipe's components are
            // moved out instead, each at its own cost price.
            if (soldProduct?.IsService == true)
            {
                foreach (var part in await RecipePartsAsync(line, ct))
                {
                    // A negative quantity takes stock out; components carry no batch, so null is
                    // passed.
                    await _stockService.RecordMovementAsync(part.ComponentProductId, null, warehouseId, -part.Qty, part.UnitId,
                        part.ComponentCostPrice, StockReferenceType.SalesInvoice, invoice.Id, invoice.InvoiceDate, ct);
                }
                continue;
            }

            // The paid quantity leaves in the line's own unit and batch, costed at the product's
            // cost price, or 0 when the product doesn't load.
            await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, warehouseId, -line.Qty, line.UnitId,
                soldProduct?.CostPrice ?? 0m, StockReferenceType.SalesInvoice, invoice.Id, invoice.InvoiceDate, ct);

            if (line.BonusQty > 0)
            {
                // Bonus stock is a separate movement from the same batch, in the bonus unit or the
                // paid unit when none is set.
                await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, warehouseId, -line.BonusQty, line.BonusUnitId ?? line.UnitId,
                    soldProduct?.CostPrice ?? 0m, StockReferenceType.SalesInvoice, invoice.Id, invoice.InvoiceDate, ct);
            }
        }

        // Posted last, inside the caller's transaction, so movements and ledger commit together.
        await PostSalesJournalEntryAsync(invoice, ct);
    }

    private async Task FinalizeCompletedSaleAsync(SalesInvoice invoice, CancellationToken ct)
    {
        // Submits the invoice to every enabled tax-compliance provider.
        try
        {
            // Providers are filtered by enabled code and called in registration order; since the
            // catch wraps the whole loop, a throw from one skips those after it.
            var enabledProviderCodes = await _taxComplianceModuleService.GetEnabledProviderCodesAsync(ct);
            foreach (var provider in _taxComplianceProviders.Where(p => enabledProviderCodes.Contains(p.ProviderCode)))
            {
                await provider.SubmitInvoiceAsync(invoice.Id, ct);
            }
        }
        catch
        {
            // A failed submission must never undo a sale that has already been
            // committed.
        }

        // A scheduled drug on the sale goes into the controlled-substance register.
        try { await _controlledSubstanceService.LogDispenseIfControlledAsync(invoice.Id, ct); }
        catch { /* a dispense-log failure must never block or roll back a sale that already committed */ }
    }

    private async Task PostSalesJournalEntryAsync(SalesInvoice invoice, CancellationToken ct)
    {
        // System accounts are looked up by code each time a sale posts.
        var cashAccount = await _db.GetSystemAccountAsync("1000", ct);
        var bankAccount = await _db.GetSystemAccountAsync("1010", ct);
        var receivableAccount = await _db.GetSystemAccountAsync("1100", ct);
        var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);
        var vatPayableAccount = await _db.GetSystemAccountAsync("2110", ct);
        var salesRevenueAccount = await _db.GetSystemAccountAsync("4000", ct);
        var cogsAccount = await _db.GetSystemAccountAsync("5000", ct);

        // The VAT share of the net total is allocated across the sold lines (after the
        // document discount); revenue is the net total less that VAT.
        var pricesIncludeVat = await GetPricesIncludeVatAsync(ct);
        // Lines with no paid quantity are left out, and ordering by Id feeds the allocator the
        // lines in a fixed order.
        var vatLines = invoice.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
        var vatTotalFromBuckets = vatLines.Count == 0
            ? 0m
            : TaxInvoiceAllocator.Allocate(
                vatLines.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
                invoice.DiscountAmount,
                pricesIncludeVat).VatTotal;
        // Rounded to cents and clamped between zero and the net total, so revenue is never
        // negative. Example: NetTotal 115 with allocated VAT 15 gives revenue 100.
        var vatTotal = Math.Clamp(Math.Round(vatTotalFromBuckets, 2, MidpointRounding.AwayFromZero), 0m, Math.Max(0m, invoice.NetTotal));
        var revenue = invoice.NetTotal - vatTotal;

        // What was received goes to cash or to the money accounts; whatever remains
        // of the net total is receivable. For single-mode sales the amount received
        // is AmountPaid - ChangeGiven, capped at the net total.
        var toBankByAccount = new Dictionary<int, decimal>();
        decimal toCash;
        decimal toBank;

        if (invoice.PaymentMode == PaymentMode.Split && invoice.Payments.Count > 0)
        {
            // Money accounts are left out of these parts; they are resolved per part below.
            var splitParts = invoice.Payments
                .Select(p => new PaymentPart(p.Mode, p.Amount, p.Reference, null))
                .ToList();
            // The stored parts are resolved again against NetTotal to split the money kept into
            // cash and non-cash amounts.
            var split = SplitPayment.Resolve(invoice.NetTotal, splitParts);
            toCash = split.CashKept;
            toBank = split.NonCashKept;

            // Non-cash parts are posted to the account their money account resolves to.
            foreach (var part in invoice.Payments.Where(p => p.Mode != PaymentMode.Cash))
            {
                var targetAccount = await _db.ResolveMoneyAccountAsync(part.Mode, part.MoneyAccountId, legacyBank: true, ct);
                // Parts that resolve to the same account are summed into one debit.
                toBankByAccount[targetAccount.Id] = toBankByAccount.GetValueOrDefault(targetAccount.Id) + part.Amount;
            }
        }
        else
        {
            // Money kept is AmountPaid minus change, clamped to 0..NetTotal. Example: NetTotal
            // 103, paid 110, change 7 gives 103; a Credit sale paid 50 gives 50.
            var actualCashReceived = Math.Clamp(invoice.AmountPaid - invoice.ChangeGiven, 0m, Math.Max(0m, invoice.NetTotal));

            switch (invoice.PaymentMode)
            {
                // Credit sales, and a Split sale with no payment rows, count whatever was received
                // as cash.
                case PaymentMode.Cash or PaymentMode.Credit or PaymentMode.Split:
                    toCash = actualCashReceived;
                    toBank = 0m;
                    break;
                default:
                    // Card and the other non-cash modes.
                    toCash = 0m;
                    toBank = actualCashReceived;
                    break;
            }

            if (toBank > 0)
            {
                // A card or other non-cash payment debits the account resolved from the mode and
                // the invoice's chosen money account.
                var targetAccount = await _db.ResolveMoneyAccountAsync(invoice.PaymentMode, invoice.MoneyAccountId, legacyBank: true, ct);
                toBankByAccount[targetAccount.Id] = toBank;
            }
        }

        // Whatever wasn't received is receivable. Example: NetTotal 115 on Credit with 50 received
        // debits cash 50 and receivable 65, against revenue 100 and VAT 15.
        var toReceivable = invoice.NetTotal - toCash - toBank;

        var lines = new List<JournalEntryLine>();
        // Zero or negative amounts add no line, so the entry lists only accounts that moved.
        if (toCash > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = cashAccount.Id, DebitAmount = toCash, CreditAmount = 0 });
        }

        foreach (var (accountId, amount) in toBankByAccount.Where(b => b.Value > 0))
        {
            lines.Add(new JournalEntryLine { AccountId = accountId, DebitAmount = amount, CreditAmount = 0 });
        }

        if (toReceivable > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = receivableAccount.Id, DebitAmount = toReceivable, CreditAmount = 0 });
        }

        if (revenue != 0)
        {
            lines.Add(new JournalEntryLine { AccountId = salesRevenueAccount.Id, DebitAmount = 0, CreditAmount = revenue });
        }

        if (vatTotal > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = vatPayableAccount.Id, DebitAmount = 0, CreditAmount = vatTotal });
        }

        // A service product's cost is its recipe components' cost.
        decimal costOfGoodsSold = 0m;
        // Each line's cost is its base-unit quantity times the product's cost price; example: 2
        // boxes at rate 12 and cost 1.50 give 36.
        foreach (var line in invoice.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            // A product that doesn't load adds no cost.
            if (product is null) continue;

            if (product.IsService)
            {
                // Each component quantity is converted to base units of the component product
                // before its cost price applies.
                foreach (var part in await RecipePartsAsync(line, ct))
                    costOfGoodsSold += part.Qty * await _stockService.GetProductUnitRateAsync(part.ComponentProductId, part.UnitId, ct) * part.ComponentCostPrice;
                continue;
            }

            costOfGoodsSold += line.Qty * await _stockService.GetProductUnitRateAsync(line.ProductId, line.UnitId, ct) * product.CostPrice;
            if (line.BonusQty > 0)
            {
                costOfGoodsSold += line.BonusQty * await _stockService.GetProductUnitRateAsync(line.ProductId, line.BonusUnitId ?? line.UnitId, ct) * product.CostPrice;
            }
        }

        // Rounded once on the total, so the cost debit and the inventory credit carry the same
        // amount.
        costOfGoodsSold = Math.Round(costOfGoodsSold, 2, MidpointRounding.AwayFromZero);
        if (costOfGoodsSold > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = cogsAccount.Id, DebitAmount = costOfGoodsSold, CreditAmount = 0 });
            lines.Add(new JournalEntryLine { AccountId = inventoryAccount.Id, DebitAmount = 0, CreditAmount = costOfGoodsSold });
        }

        // An invoice with nothing to post, such as a zero total with no cost, gets no journal
        // entry.
        if (lines.Count == 0)
        {
            return;
        }

        // ReferenceNo is the invoice number; voiding finds this entry by that number and the
        // Journal voucher type.
        var je = new JournalEntry
        {
            VoucherNo = $"JV-{invoice.InvoiceNo}",
            VoucherType = VoucherType.Journal,
            EntryDate = invoice.InvoiceDate,
            Description = $"Sales Invoice {invoice.InvoiceNo}",
            ReferenceNo = invoice.InvoiceNo,
            Lines = lines,
        };

        _db.JournalEntries.Add(je);
        // Saved inside the caller's transaction, so it commits with the sale.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>A completed B2B sale needs a customer with a VAT number.</summary>
    private async Task EnsureB2BCustomerAsync(CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        // Held orders and non-B2B sales are not checked; a held B2B order is checked when it is
        // completed.
        if (dto.IsB2B != true || dto.HoldInsteadOfComplete)
        {
            return;
        }

        // A missing customer id, or one matching no row, reads as no VAT number and is refused.
        var vatNumber = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == dto.CustomerId)
            .Select(c => c.VatNumber)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(vatNumber))
        {
            throw new InvalidOperationException("A B2B tax invoice needs the customer's VAT number - choose a business customer with a VAT number, or switch to B2C.");
        }
    }

    public async Task<SalesInvoiceResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => await MapToResultDto(id, ct);

    /// <summary>
    /// Public entry to the legacy sequence for the current date; it computes a number but reserves
    /// nothing.
    /// </summary>
    public async Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default)
        => await GenerateNextInvoiceNoAsync(ct, null);

    /// <summary>
    /// Legacy monthly sequence: INV-yyMM-nnnn, starting after the number of invoices
    /// already carrying this month's prefix and moving up past any number already taken.
    /// </summary>
    private async Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct, DateTime? asOf)
    {
        var invoiceDate = asOf ?? DateTime.Now;
        var prefix = $"INV-{invoiceDate:yyMM}-";
        // Numbers can have gaps, so search for the first unused slot rather than
        // trusting the count alone.
        var next = await _db.SalesInvoices
            .CountAsync(s => s.InvoiceNo.StartsWith(prefix), ct) + 1;
        // Example: with 7 invoices under this month's prefix the first try is 0008; if 0008
        // exists, 0009 is tried, and so on. D4 sets a minimum width, so numbers past 9999 print
        // with more digits.
        while (await _db.SalesInvoices.AnyAsync(s => s.InvoiceNo == string.Format("{0}{1:D4}", prefix, next), ct))
        {
            next++;
        }
        return $"{prefix}{next:D4}";
    }

    /// <summary>
    /// On SQL Server, takes a transaction-scoped application lock so concurrent saves
    /// don't compute the same invoice number. Skipped on SQLite and outside a
    /// transaction.
    /// </summary>
    private async Task LockInvoiceNumberingAsync(CancellationToken ct)
    {
        // SQLite offers no application locks, and a transaction-owned lock cannot be held without
        // a transaction.
        if (_db.Database.IsSqlite() || _db.Database.CurrentTransaction is null) return;
        // sp_getapplock returns a negative code on timeout, deadlock or error; this waits up to 15
        // seconds, and the lock is released when the transaction commits or rolls back.
        var rows = await _db.Database.SqlQuery<int>($"DECLARE @result int; EXEC @result = sp_getapplock @Resource = N'SalesInvoiceNo', @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000; SELECT @result AS [Value];").ToListAsync(ct);
        if (rows.First() < 0)
            throw new InvalidOperationException("The server is busy saving other sales - please press Save again.");
    }

    /// <remarks><paramref name="searchText"/> is matched anywhere in the invoice number
    /// or the customer's name, as a LIKE parameter. At most 500 invoices are returned,
    /// newest first.</remarks>
    public async Task<IReadOnlyList<SalesInvoiceListItemDto>> SearchInvoicesAsync(DateTime? fromDate, DateTime? toDate, string? searchText, CancellationToken ct = default)
    {
        // The customer is included so its name can be searched and shown.
        var query = _db.SalesInvoices.AsNoTracking().Include(i => i.Customer).AsQueryable();

        if (fromDate.HasValue)
        {
            // The start bound is compared with its time of day as given.
            query = query.Where(i => i.InvoiceDate >= fromDate.Value);
        }
        if (toDate.HasValue)
        {
            // The end bound is widened to midnight after its day, so all of that day's invoices
            // are included.
            query = query.Where(i => i.InvoiceDate < toDate.Value.Date.AddDays(1));
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var pattern = $"%{searchText}%";
            query = query.Where(i =>
                EF.Functions.Like(i.InvoiceNo, pattern) ||
                (i.Customer != null && EF.Functions.Like(i.Customer.Name, pattern)));
        }

        var invoices = await query
            .OrderByDescending(i => i.InvoiceDate)
            .Take(500)
            .Select(i => new SalesInvoiceListItemDto(
                i.Id,
                i.InvoiceNo,
                i.InvoiceDate,
                // Resolved on the server so the grid and its search use one string.
                i.CustomerNameOnBill ?? (i.Customer != null ? i.Customer.Name : "Walk-in"),
                i.NetTotal,
                i.PaymentMode.ToString(),
                i.Status.ToString()))
            .ToListAsync(ct);

        return invoices;
    }

    public async Task<IReadOnlyList<VoidedSaleReportItemDto>> GetVoidedSalesAsync(DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        var query = _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.SalesPerson)
            .Where(i => i.Status == SalesInvoiceStatus.Voided);

        if (fromDate.HasValue)
        {
            // Both bounds filter on when the sale was voided, not when it was sold.
            query = query.Where(i => i.VoidedAt >= fromDate.Value);
        }
        if (toDate.HasValue)
        {
            query = query.Where(i => i.VoidedAt < toDate.Value.Date.AddDays(1));
        }

        var invoices = await query
            .OrderByDescending(i => i.VoidedAt)
            .ToListAsync(ct);

        // Names of all voiding users are fetched in one query rather than one per invoice.
        var voidedByIds = invoices
            .Where(i => i.VoidedByUserId.HasValue)
            .Select(i => i.VoidedByUserId!.Value)
            .Distinct()
            .ToList();

        var voidedByNames = await _db.Users.AsNoTracking()
            .Where(u => voidedByIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return invoices.Select(i => new VoidedSaleReportItemDto(
            i.Id,
            i.InvoiceNo,
            i.InvoiceDate,
            i.Customer?.Name ?? "Walk-In Customer",
            i.NetTotal,
            i.VoidReason ?? "",
            i.VoidedByUserId.HasValue && voidedByNames.TryGetValue(i.VoidedByUserId.Value, out var name) ? name : "Unknown",
            i.VoidedAt ?? i.InvoiceDate,
            i.SalesPerson?.FullName ?? "Unknown")).ToList();
    }

    /// <remarks>All held orders, newest first, with no date filter.</remarks>
    public async Task<IReadOnlyList<HeldOrderSummaryDto>> GetHeldOrdersAsync(CancellationToken ct = default)
        => await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Held)
            .OrderByDescending(s => s.HeldAt)
            .Select(s => new HeldOrderSummaryDto(
                s.Id, s.InvoiceNo, s.HeldAt ?? s.InvoiceDate,
                s.CustomerNameOnBill ?? (s.Customer != null ? s.Customer.Name : null),
                s.Lines.Count, s.NetTotal, s.SalesPerson != null ? s.SalesPerson.FullName : null))
            .ToListAsync(ct);

    /// <remarks>Loads a held order as a full invoice result, to put back into the cart.</remarks>
    public async Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(int id, CancellationToken ct = default)
        => await MapToResultDto(id, ct) ?? throw new KeyNotFoundException($"Held order {id} not found.");

    /// <remarks>Rebuilds the held order's lines and payment from the request and
    /// completes it as a sale.</remarks>
    public async Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct = default)
    {
        // The demo limit is counted here because the hold itself wasn't counted in
        // CreateInvoiceAsync.
        DemoMode.Check("SalesInvoices", 1);
        try
        {
            var result = await CompleteHeldOrderCoreAsync(heldInvoiceId, dto, ct);
            DemoMode.Record("SalesInvoices", 1);
            return result;
        }
        catch
        {
            // Don't let a partially-updated context from the fetch/modify phase make
            // the next caller's request fail for an unrelated reason.
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    private async Task<SalesInvoiceResultDto> CompleteHeldOrderCoreAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        if (dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Cannot complete a sale with no line items.");
        }

        // Batch allocation, applied now that the sale is being completed.
        dto = dto with { Lines = await PharmacyRules.AllocateBatchesAsync(_db, dto.Lines, ct) };

        // Only a held invoice loads, so completing the same order twice fails the second time; its
        // lines are tracked so they can be removed.
        var invoice = await _db.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == heldInvoiceId && i.Status == SalesInvoiceStatus.Held, ct)
            ?? throw new InvalidOperationException($"Held order {heldInvoiceId} not found or already completed.");

        // Used for the period check; the stored InvoiceDate is stamped again just before saving.
        var invoiceDate = DateTime.Now;

        var shift = await _db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new InvalidOperationException("No shift session provided — open a shift before processing sales.");

        if (shift.Status == ShiftStatus.Closed)
        {
            throw new InvalidOperationException("This shift is already closed. Open a new shift to continue selling.");
        }

        await _db.EnsurePeriodOpenAsync(invoiceDate, ct);

        await ValidatePricingAsync(dto.Lines, ct, dto.DiscountAmount, dto.CustomerId, dto.SkipTaxFloorCheck);
        // Unlike a new sale, no skip or force flag is passed: quantities follow the automation
        // switch and expiry is always checked.
        await ValidateStockSufficiencyAsync(dto.WarehouseId, dto.Lines, ct);

        // Details sent with the completion win; otherwise those saved with the hold are reused.
        var pharmacyInfo = dto.Pharmacy ?? await LoadHeldPharmacyInfoAsync(heldInvoiceId, ct);
        await PharmacyRules.EnforceAsync(_db, _settingsService, dto.Lines, pharmacyInfo, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // Wipe the held draft's lines and rebuild
        _db.SalesInvoiceLines.RemoveRange(invoice.Lines);
        invoice.Lines.Clear();

        decimal subTotal = 0m;
        decimal taxAmount = 0m;

        // Same tax-inclusive VAT handling as a new sale.
        var pricesIncludeVat = await GetPricesIncludeVatAsync(ct);

        foreach (var line in dto.Lines)
        {
            var amounts = VatLineCalculator.Compute(line.Qty, line.UnitPrice, line.DiscountPct, line.TaxPct, pricesIncludeVat);

            subTotal += amounts.TaxableAmount;
            taxAmount += amounts.TaxAmount;

            invoice.Lines.Add(new SalesInvoiceLine
            {
                ProductId = line.ProductId,
                ProductBatchId = line.ProductBatchId,
                Qty = line.Qty,
                UnitId = line.UnitId,
                UnitPrice = line.UnitPrice,
                DiscountPct = line.DiscountPct,
                TaxPct = line.TaxPct,
                LineTotal = amounts.LineTotal,
                BonusQty = Math.Max(0m, line.BonusQty),
                BonusUnitId = line.BonusQty > 0 ? line.BonusUnitId ?? line.UnitId : null,
                SalesSchemeId = line.BonusQty > 0 ? line.SalesSchemeId : null,
                TareQty = Math.Max(0m, line.TareQty),
            });
        }

        // The header takes the request's customer, warehouse, shift, sales person and price type,
        // overwriting what was held.
        invoice.CustomerId = dto.CustomerId;
        invoice.WarehouseId = dto.WarehouseId;
        invoice.ShiftSessionId = dto.ShiftSessionId;
        invoice.SalesPersonUserId = dto.SalesPersonUserId;
        invoice.PriceType = dto.PriceType;
        invoice.SubTotal = subTotal;
        invoice.TaxAmount = taxAmount;

        if (dto.DiscountAmount < 0)
        {
            throw new InvalidOperationException("Discount amount cannot be negative.");
        }

        if (dto.DiscountAmount > subTotal + taxAmount)
        {
            throw new InvalidOperationException($"Discount amount ({dto.DiscountAmount:N2}) cannot exceed the invoice's subtotal plus tax ({subTotal + taxAmount:N2}).");
        }

        invoice.DiscountAmount = dto.DiscountAmount;

        var decimals = await GetTotalRoundingDecimalsAsync(pricesIncludeVat, ct);
        var preRoundTotal = subTotal + taxAmount - dto.DiscountAmount;
        var roundedTotal = Math.Round(preRoundTotal, decimals, MidpointRounding.AwayFromZero);
        invoice.RoundingAmount = roundedTotal - preRoundTotal;
        invoice.NetTotal = roundedTotal;

        invoice.PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode);
        invoice.IsB2B = dto.IsB2B;
        invoice.MoneyAccountId = dto.MoneyAccountId;
        invoice.CustomerNameOnBill = CleanNameOnBill(dto.CustomerNameOnBill);

        await EnsureB2BCustomerAsync(dto, ct);

        // Split parts are applied now that payment is being taken.
        var splitResult = invoice.PaymentMode == PaymentMode.Split
            ? ApplySplitParts(invoice, dto.PaymentParts)
            : null;
        // A completion that isn't Split drops any payment rows on the tracked invoice.
        if (splitResult is null)
        {
            invoice.Payments.Clear();
        }

        var amountPaid = splitResult?.Paid ?? dto.AmountPaid;
        if (invoice.PaymentMode is not (PaymentMode.Credit or PaymentMode.Split) && amountPaid < invoice.NetTotal)
        {
            throw new InvalidOperationException($"Amount Paid ({amountPaid:N2}) is less than the invoice total ({invoice.NetTotal:N2}). Select Credit or Split if this customer isn't paying in full now.");
        }

        if (!dto.SkipCreditLimitCheck)
        {
            await ValidateCreditLimitAsync(dto.CustomerId, invoice.PaymentMode, invoice.NetTotal, amountPaid - (splitResult?.Change ?? 0m), ct);
        }

        invoice.AmountPaid = amountPaid;
        invoice.ChangeGiven = splitResult?.Change ?? Math.Max(0m, amountPaid - invoice.NetTotal);
        invoice.Notes = dto.Notes;
        invoice.Status = SalesInvoiceStatus.Completed;
        invoice.HeldAt = null;
        // The sale is dated at completion, not at the hold; the invoice number issued when it was
        // held is kept.
        invoice.InvoiceDate = DateTime.Now;

        // One save deletes the old lines, inserts the new ones and updates the header.
        await _db.SaveChangesAsync(ct);

        await PharmacyRules.SaveDetailAsync(_db, invoice.Id, pharmacyInfo, completed: true, ct);

        await RecordStockAndJournalForCompletedSaleAsync(invoice, dto.WarehouseId, ct);

        await transaction.CommitAsync(ct);

        await FinalizeCompletedSaleAsync(invoice, ct);

        var result = await MapToResultDto(invoice.Id, ct);
        return result ?? throw new InvalidOperationException("Failed to reload saved invoice.");
    }

    /// <remarks>The patient/prescription details saved with a held order, if any.</remarks>
    private async Task<PharmacySaleInfoDto?> LoadHeldPharmacyInfoAsync(int invoiceId, CancellationToken ct)
    {
        var detail = await _db.PharmacySaleDetails.AsNoTracking()
            .FirstOrDefaultAsync(x => x.SalesInvoiceId == invoiceId, ct);
        return detail is null
            ? null
            : new PharmacySaleInfoDto(
                detail.PatientId, detail.PatientName, detail.PatientIdNo, detail.PatientPhone,
                detail.DoctorId, detail.DoctorName, detail.DoctorLicenseNo,
                detail.PrescriptionId, detail.InsurerCustomerId, detail.MemberNo, detail.ApprovalNo,
                detail.CoPayAmount, detail.ClaimAmount, false, null, detail.ExternalRxRef);
    }

    /// <remarks>Deletes a held order together with its pharmacy details.</remarks>
    public async Task DeleteHeldOrderAsync(int id, CancellationToken ct = default)
    {
        // Only a held order can be deleted; held orders never moved stock or posted a journal
        // entry, so nothing else needs reversing.
        var invoice = await _db.SalesInvoices.FirstOrDefaultAsync(s => s.Id == id && s.Status == SalesInvoiceStatus.Held, ct)
            ?? throw new KeyNotFoundException($"Held order {id} not found.");

        // Pharmacy details are removed in the same save as the invoice.
        _db.PharmacySaleDetails.RemoveRange(await _db.PharmacySaleDetails.Where(x => x.SalesInvoiceId == id).ToListAsync(ct));
        _db.SalesInvoices.Remove(invoice);
        await _db.SaveChangesAsync(ct);
    }

    /// <remarks>Voids a completed sale with no returns: puts its stock back, posts a
    /// reversing journal entry and marks the invoice voided.</remarks>
    public async Task<SalesInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default)
    {
        try { return await VoidInvoiceCoreAsync(invoiceId, voidedByUserId, reason, ct); }
        catch
        {
            // Don't let a partially-updated context from the fetch/modify phase make
            // the next caller's request fail for an unrelated reason.
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    private async Task<SalesInvoiceResultDto> VoidInvoiceCoreAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidOperationException("A reason is required to void a sale — this becomes part of the permanent audit trail.");
        }

        var invoice = await _db.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");

        // Held and already-voided invoices are refused.
        if (invoice.Status != SalesInvoiceStatus.Completed)
        {
            throw new InvalidOperationException($"Only a Completed sale can be voided — this one is currently {invoice.Status}.");
        }

        // Any return at all blocks the void, even a partial one.
        var hasReturn = await _db.SalesReturns.AnyAsync(r => r.OriginalSalesInvoiceId == invoiceId, ct);
        if (hasReturn)
        {
            throw new InvalidOperationException("This invoice has one or more returns recorded against it and can't be voided — the return(s) already reversed part of it. Void isn't available once any return exists for a sale.");
        }

        // The period check uses today's date because the reversal is dated now, not at the sale.
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var voidedAt = DateTime.Now;

        foreach (var line in invoice.Lines)
        {
            // Each line's product gives the service flag and cost price; a product that doesn't
            // load reverses at cost 0.
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            // A service product's recipe components go back in, mirroring the sale.
            if (product?.IsService == true)
            {
                foreach (var part in await RecipePartsAsync(line, ct))
                {
                    // Positive quantities put stock back. The movements are dated at the void, like
                    // the reversing entry.
                    await _stockService.RecordMovementAsync(part.ComponentProductId, null, invoice.WarehouseId, part.Qty, part.UnitId,
                        part.ComponentCostPrice, StockReferenceType.SalesInvoiceVoid, invoice.Id, voidedAt, ct);
                }
                continue;
            }

            // Paid and bonus quantities come back as separate positive movements, mirroring how
            // the sale took them out.
            await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, invoice.WarehouseId, line.Qty, line.UnitId,
                product?.CostPrice ?? 0m, StockReferenceType.SalesInvoiceVoid, invoice.Id, voidedAt, ct);

            if (line.BonusQty > 0)
            {
                await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, invoice.WarehouseId, line.BonusQty, line.BonusUnitId ?? line.UnitId,
                    product?.CostPrice ?? 0m, StockReferenceType.SalesInvoiceVoid, invoice.Id, voidedAt, ct);
            }
        }

        // Looked up by invoice number and Journal type before the void entry is added, so this
        // finds the sale's own entry; a sale that posted none gets no reversal.
        var originalJe = await _db.JournalEntries.Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.ReferenceNo == invoice.InvoiceNo && j.VoucherType == VoucherType.Journal, ct);
        if (originalJe is not null)
        {
            // Debit and credit are swapped on each line, so the two entries net to zero per
            // account.
            var reverseLines = originalJe.Lines.Select(l => new JournalEntryLine
            {
                AccountId = l.AccountId,
                DebitAmount = l.CreditAmount,
                CreditAmount = l.DebitAmount,
            }).ToList();

            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = $"JV-VOID-{invoice.InvoiceNo}",
                VoucherType = VoucherType.Journal,
                EntryDate = voidedAt,
                Description = $"Void of Sales Invoice {invoice.InvoiceNo} — {reason}",
                ReferenceNo = invoice.InvoiceNo,
                Lines = reverseLines,
            });
        }

        invoice.Status = SalesInvoiceStatus.Voided;
        invoice.VoidReason = reason;
        invoice.VoidedByUserId = voidedByUserId;
        invoice.VoidedAt = voidedAt;

        // Nozzle readings and credit sales linked to this invoice are detached, not deleted.
        await _db.NozzleShiftReadings.Where(r => r.SalesInvoiceId == invoiceId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.SalesInvoiceId, (int?)null), ct);
        // These bulk updates hit the database at once, inside the open transaction, rather than
        // waiting for SaveChanges.
        await _db.NozzleCreditSales.Where(s => s.SalesInvoiceId == invoiceId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SalesInvoiceId, (int?)null), ct);

        await _db.SaveChangesAsync(ct);

        // Runs before the commit, so a throw here rolls back the whole void.
        await Pharmacy.PharmacyTrackTrace.OnSaleVoidedAsync(_db, invoice.Id, invoice.InvoiceNo, ct);

        await transaction.CommitAsync(ct);

        var result = await MapToResultDto(invoiceId, ct);
        return result ?? throw new InvalidOperationException("Void succeeded but the invoice could not be reloaded.");
    }

    private async Task<SalesInvoiceResultDto?> MapToResultDto(int id, CancellationToken ct)
    {
        // Loaded untracked with customer, lines with their product, unit and batch, and payment
        // rows, purely to build the response.
        var invoice = await _db.SalesInvoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines).ThenInclude(l => l.Product)
            .Include(i => i.Lines).ThenInclude(l => l.Unit)
            .Include(i => i.Payments)
            .Include(i => i.Lines).ThenInclude(l => l.ProductBatch)
            .FirstOrDefaultAsync(i => i.Id == id, ct);

        if (invoice is null) return null;

        // Only explicit bonus units need a lookup; a bonus with no unit of its own shows the
        // line's unit abbreviation.
        var bonusUnitIds = invoice.Lines.Where(l => l.BonusQty > 0 && l.BonusUnitId is not null).Select(l => l.BonusUnitId!.Value).Distinct().ToList();
        var bonusUnits = bonusUnitIds.Count == 0
            ? new Dictionary<int, string>()
            : await _db.Units.AsNoTracking().Where(u => bonusUnitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Abbreviation, ct);

        string? fbrInvoiceNumber = null;
        try
        {
            // Only an accepted submission supplies a number; any other status leaves it null.
            var fbrSubmission = await _db.FbrInvoiceSubmissions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.SalesInvoiceId == id && s.Status == FbrSubmissionStatus.Accepted, ct);
            fbrInvoiceNumber = fbrSubmission?.FbrInvoiceNumber;
        }
        catch
        {
            // The tax-authority invoice number is informational only; a failed lookup
            // leaves it empty.
        }

        string? voidedByName = null;
        if (invoice.VoidedByUserId is int voidedBy)
        {
            voidedByName = await _db.Users.AsNoTracking()
                .Where(u => u.Id == voidedBy)
                .Select(u => u.FullName)
                .FirstOrDefaultAsync(ct);
        }

        // CustomerName prefers the name typed on the bill, then the linked customer's name, then a
        // walk-in label.
        return new SalesInvoiceResultDto(
            Id: invoice.Id,
            InvoiceNo: invoice.InvoiceNo,
            InvoiceDate: invoice.InvoiceDate,
            CustomerId: invoice.CustomerId,
            CustomerName: CleanNameOnBill(invoice.CustomerNameOnBill) ?? invoice.Customer?.Name ?? "Walk-In Customer",
            SubTotal: invoice.SubTotal,
            DiscountAmount: invoice.DiscountAmount,
            TaxAmount: invoice.TaxAmount,
            RoundingAmount: invoice.RoundingAmount,
            NetTotal: invoice.NetTotal,
            Status: invoice.Status.ToString(),
            PaymentMode: invoice.PaymentMode.ToString(),
            AmountPaid: invoice.AmountPaid,
            ChangeGiven: invoice.ChangeGiven,
            Lines: invoice.Lines.OrderBy(l => l.Id).Select(l => new SalesInvoiceLineResultDto(
                ProductId: l.ProductId,
                ProductName: l.Product?.Name ?? string.Empty,
                Qty: l.Qty,
                UnitAbbreviation: l.Unit?.Abbreviation ?? string.Empty,
                UnitPrice: l.UnitPrice,
                DiscountPct: l.DiscountPct,
                TaxPct: l.TaxPct,
                LineTotal: l.LineTotal,
                BatchNo: l.ProductBatch?.BatchNo,
                ExpiryDate: l.ProductBatch?.ExpiryDate,
                SalesInvoiceLineId: l.Id,
                BonusQty: l.BonusQty,
                BonusUnitAbbreviation: l.BonusQty > 0 ? bonusUnits.GetValueOrDefault(l.BonusUnitId ?? l.UnitId) ?? l.Unit?.Abbreviation : null,
                TareQty: l.TareQty
            )).ToList(),
            FbrInvoiceNumber: fbrInvoiceNumber,
            VoidReason: invoice.VoidReason,
            VoidedByUserName: voidedByName,
            VoidedAt: invoice.VoidedAt,
            PaymentParts: invoice.Payments.OrderBy(p => p.Id).Select(p => new PaymentPartDto(
                p.Mode.ToString(),
                p.Amount,
                p.Reference,
                p.MoneyAccountId
            )).ToList(),
            CustomerNameOnBill: CleanNameOnBill(invoice.CustomerNameOnBill)
        );
    }

    /// <remarks>A blank name collapses to null; otherwise the name is trimmed and cut
    /// to 100 characters.</remarks>
    internal static string? CleanNameOnBill(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : name.Trim()[..Math.Min(name.Trim().Length, 100)];
}
