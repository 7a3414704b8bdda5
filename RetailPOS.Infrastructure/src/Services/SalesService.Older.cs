using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class SalesService : ISalesService
{
    private readonly RetailPosDbContext _db;
    private readonly IStockService _stockService;
    private readonly IPricingEngine _pricingEngine;
    private readonly IEnumerable<ITaxComplianceProvider> _taxComplianceProviders;
    private readonly ITaxComplianceModuleService _taxComplianceModuleService;
    private readonly IControlledSubstanceService _controlledSubstanceService;
    private readonly INumberingService _numberingService;
    private readonly ICustomerService _customerService;
    private readonly ISystemSettingsService _settingsService;

    public SalesService(RetailPosDbContext db, IStockService stockService, IPricingEngine pricingEngine, IEnumerable<ITaxComplianceProvider> taxComplianceProviders, ITaxComplianceModuleService taxComplianceModuleService, IControlledSubstanceService controlledSubstanceService, INumberingService numberingService, ICustomerService customerService, ISystemSettingsService settingsService)
    {
        _db = db;
        _stockService = stockService;
        _pricingEngine = pricingEngine;
        _taxComplianceProviders = taxComplianceProviders;
        _taxComplianceModuleService = taxComplianceModuleService;
        _controlledSubstanceService = controlledSubstanceService;
        _numberingService = numberingService;
        _customerService = customerService;
        _settingsService = settingsService;
    }

    /// <summary>Automation flags are stored as "true"/"false" strings; anything else reads as false.</summary>
    private async Task<bool> AutomationFlagAsync(string key, CancellationToken ct)
    {
        // A missing key or any value other than "true"/"false" (case-insensitive) reads as false,
        // so the check stays on by default.
        return bool.TryParse(await _settingsService.GetValueAsync(key, ct), out var parsed) && parsed;
    }

    private async Task<bool> GetPricesIncludeVatAsync(CancellationToken ct)
        // ZatcaSettings is a singleton row; false (the VAT-exclusive default) when unseeded.
        => (await _db.ZatcaSettings.AsNoTracking().Select(s => (bool?)s.PricesIncludeVat).FirstOrDefaultAsync(ct)) == true;

    private async Task<int> GetTotalRoundingDecimalsAsync(bool pricesIncludeVat, CancellationToken ct)
    {
        // Prices that include VAT always get 2 decimals, so the ZATCA enabled flag is only queried
        // when prices exclude VAT.
        var zatcaEnabled = pricesIncludeVat || await _db.ZatcaSettings.AsNoTracking().AnyAsync(s => s.IsEnabled, ct);
        return zatcaEnabled ? 2 : 0;
    }

    /// <summary>
    /// Pricing guard: rejects a non-positive quantity or price, a discount outside 0-100%, a tax outside 0-100%, a tax below
    /// the product's rate (unless the customer is tax-exempt or <paramref name="skipTaxFloor"/> is set), and an achieved
    /// price below the product's floor (Product.MinSalePrice) once the line and document discounts are applied.
    /// A product with no floor set (0) has no price floor.
    /// </summary>
    private async Task ValidatePricingAsync(IReadOnlyList<SalesInvoiceLineInputDto> lines, CancellationToken ct, decimal documentDiscount = 0m, int? customerId = null, bool skipTaxFloor = false)
    {
        var customerTaxExempt = false;
        if (customerId is { } cid)
        {
            customerTaxExempt = await _db.Customers.AsNoTracking()
                .Where(c => c.Id == cid).Select(c => c.TaxExempt).FirstOrDefaultAsync(ct);
        }
        var violations = new List<string>();
        var includeVat = await GetPricesIncludeVatAsync(ct);
        // The document discount is prorated across the lines (by each line's share of the pre-discount total), so the floor
        // check sees the price actually achieved: line unit price, the line's own % discount, and its share of the document discount.
        var preDocTotal = lines.Sum(l => RetailPOS.Domain.Pricing.VatLineCalculator
            .Compute(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, includeVat).LineTotal);
        // Fraction of the pre-discount total taken by the document discount, clamped to 0-1.
        // Example: lines totalling 200 with a document discount of 20 give a share of 0.1. A zero
        // or negative total gives no share, which also avoids dividing by zero.
        var documentShare = preDocTotal > 0m ? Math.Clamp(documentDiscount / preDocTotal, 0m, 1m) : 0m;
        foreach (var line in lines)
        {
            if (line.Qty <= 0)
            {
                // Every problem is collected first and reported in one exception, so the cashier
                // sees all bad lines at once. A missing product falls back to "Product <id>".
                var prodName = (await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct))?.Name ?? ("Product " + line.ProductId);
                violations.Add(prodName + ": quantity must be greater than zero.");
                continue;
            }
            if (line.UnitPrice <= 0)
            {
                var prodName = (await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct))?.Name ?? ("Product " + line.ProductId);
                violations.Add(prodName + ": price must be greater than zero.");
                continue;
            }
            if (line.DiscountPct < 0m || line.DiscountPct > 100m)
            {
                var prodName = (await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct))?.Name ?? ("Product " + line.ProductId);
                violations.Add($"{prodName}: discount of {line.DiscountPct}% is not valid — must be between 0 and 100.");
                continue;
            }

            // Load the tax rate together with the product.
            var product = await _db.Products.AsNoTracking()
                .Include(p => p.TaxRate).FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            if (line.TaxPct < 0m || line.TaxPct > 100m)
            {
                violations.Add($"{(product?.Name ?? ("Product " + line.ProductId))}: tax of {line.TaxPct}% is not valid.");
                continue;
            }
            // Tax floor: a line can't use a tax rate below its product's rate unless the customer is tax-exempt.
            if (!skipTaxFloor)
            {
                var taxRate = product?.TaxRate;
                // An unknown product or one without a TaxRate has no tax floor. A tax-exempt
                // customer may use any rate from 0 to 100.
                if (taxRate != null && line.TaxPct < taxRate.Rate && !customerTaxExempt)
                {
                    violations.Add($"{product!.Name}: tax {line.TaxPct:0.##}% is below this product's rate of {taxRate.Rate:0.##}% - only a tax-exempt customer can be sold without it.");
                    continue;
                }
            }
            // The floor check is skipped for a line flagged to skip it, for an unknown product,
            // and for a product whose MinSalePrice is zero or less.
            if (line.SkipMinPriceCheck || product == null || product.MinSalePrice <= 0)
                continue;
            // Example: unit price 50, line discount 10% and a document share of 0.1 give 50 × 0.9
            // × 0.9 = 40.50. With a MinSalePrice of 45 this line is rejected.
            var achievedAfterDiscount = line.UnitPrice * (1m - line.DiscountPct / 100m) * (1m - documentShare);
            if (achievedAfterDiscount < product.MinSalePrice)
                violations.Add($"{product.Name}: selling at {achievedAfterDiscount:N2} but the minimum allowed price is {product.MinSalePrice:N2}.");
        }

        // Throws only after every line has been checked. Nothing has been written yet, so a
        // rejection leaves the database untouched.
        if (violations.Count > 0)
            throw new InvalidOperationException(
                "Price or tax not allowed - " + string.Join("; ", violations) +
                ". Ask a manager to adjust the product's minimum price or tax rate if this is intentional.");
    }

    /// <summary>
    /// Stamps the cashier's split breakdown onto the invoice and REPLACES (not appends to) its payment rows — so
    /// "complete a held order" re-resolving it never leaves a stale single-mode row sitting next to the new parts.
    /// Returns the resolved <see cref="SplitPaymentResult"/> (what was applied, and any change) for the rest of the
    /// sale's accounting to use in place of the simple AmountPaid/ChangeGiven formula.
    /// </summary>
    private static SplitPaymentResult ApplySplitParts(SalesInvoice invoice, IReadOnlyList<PaymentPartDto> parts)
    {
        var applied = ToPaymentParts(parts);
        var result = SplitPayment.Resolve(invoice.NetTotal, applied, true);
        // Clear first: completing a held order calls this on an invoice that may already have
        // payment rows.
        invoice.Payments.Clear();
        foreach (var p in applied)
            invoice.Payments.Add(new SalesInvoicePayment { Mode = p.Mode, Amount = p.Amount, Reference = p.Reference, MoneyAccountId = p.Mode == PaymentMode.Cash ? null : p.MoneyAccountId });
        return result;
    }

    internal static IReadOnlyList<PaymentPart> ToPaymentParts(IReadOnlyList<PaymentPartDto> parts)
        => (parts ?? Array.Empty<PaymentPartDto>()).Select(p =>
        {
            if (!Enum.TryParse<PaymentMode>(p.Mode, ignoreCase: true, out var mode))
                throw new InvalidOperationException($"'{p.Mode}' is not a payment method.");
            // Amounts are rounded to 2 decimals away from zero before being resolved, so the
            // stored parts sum to what is posted. A null list becomes an empty list, and an
            // unknown mode name rejects the whole sale.
            return new PaymentPart(mode, Math.Round(p.Amount, 2, MidpointRounding.AwayFromZero), string.IsNullOrWhiteSpace(p.Reference) ? null : p.Reference.Trim(), p.MoneyAccountId);
        }).ToList();

    /// <summary>
    /// Rejects a Credit/Split sale that would put the customer's outstanding balance over their CreditLimit,
    /// where amountPaid is the portion of the invoice settled now.
    /// </summary>
    private async Task ValidateCreditLimitAsync(int? customerId, PaymentMode paymentMode, decimal netTotal, decimal amountPaid, CancellationToken ct)
    {
        // Only Credit and Split sales with a customer are checked. Every other mode has already
        // been required to pay in full.
        if (paymentMode is not (PaymentMode.Credit or PaymentMode.Split) || customerId is not { } id)
            return;

        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
        // A customer with a limit of zero or less has no credit limit, and walk-in sales are never
        // checked.
        if (customer == null || customer.CreditLimit <= 0)
            return;

        var existingOutstanding = await _customerService.GetCurrentBalanceAsync(id, ct);
        // Only the unsettled part counts toward the limit. Example: balance 900, net 150, paid 50
        // projects 1,000; with a limit of 950 the sale is rejected. Overpayment never lowers the
        // projection below the existing balance.
        var creditPortion = Math.Max(0, netTotal - amountPaid);
        var projected = existingOutstanding + creditPortion;

        if (projected > customer.CreditLimit)
        {
            throw new InvalidOperationException(
                $"This sale would put {customer.Name}'s balance at {projected:N2}, over their credit limit of {customer.CreditLimit:N2}.");
        }
    }

    private async Task ValidateStockSufficiencyAsync(int warehouseId, IReadOnlyList<SalesInvoiceLineInputDto> lines, CancellationToken ct)
    {
        // Setting this flag to "true" skips the whole check, including the expired-batch refusal.
        if (await AutomationFlagAsync("Automation.SkipRetailStockSufficiencyCheck", ct))
            return;

        var shortages = new List<string>();
        var required = new Dictionary<(int ProductId, int? Batch), decimal>();
        var names = new Dictionary<int, string>();

        foreach (var line in lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            if (product?.IsService == true)
                continue;
            // An unknown product uses a conversion rate of 1. Stock is still checked for it, and
            // its name falls back to "Product <id>".
            var convToBase = product == null ? 1m : await _stockService.GetUnitConversionRateAsync(line.UnitId, product.BaseUnitId, ct);
            var key = (line.ProductId, line.ProductBatchId);
            // Quantities are summed per product and batch in base units, so repeated lines are
            // checked together. Example: 2 boxes of 12 plus 5 pieces require 29 base units from
            // the same stock.
            required[key] = required.GetValueOrDefault(key) + line.Qty * convToBase;
            names[line.ProductId] = product?.Name ?? ("Product " + line.ProductId);

            // Selling a batch that's already expired is a real compliance problem, not just a stock count — call it out by name.
            if (line.ProductBatchId is { } batchId)
            {
                var batch = await _db.ProductBatches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == batchId, ct);
                // A batch is expired once its expiry date falls before today's date. A batch
                // expiring today can still be sold.
                if (batch?.ExpiryDate is { } expiry && expiry < DateTime.Today)
                    shortages.Add($"{(product?.Name ?? ("Product " + line.ProductId))}: batch {batch.BatchNo} expired on {expiry:d MMM yyyy} - cannot be sold.");
            }
        }

        foreach (var ((productId, batch), qtyBase) in required)
        {
            // A batch line is checked against that batch's stock. A line without a batch is
            // checked against the product's stock in the chosen warehouse.
            var available = batch is { } b
                ? await _stockService.GetBatchStockAsync(b, ct)
                : await _stockService.GetCurrentStockAsync(productId, warehouseId, ct);

            if (qtyBase > available)
                shortages.Add($"{names[productId]}: selling {qtyBase:N2} but only {available:N2} available");
        }

        if (shortages.Count > 0)
            throw new InvalidOperationException("Not enough stock - " + string.Join("; ", shortages));
    }

    public async Task<SalesInvoiceResultDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken ct = default)
    {
        // Counts toward the DemoMode free-usage budget only for a completed sale; a hold counts when it is later completed.
        var countsInDemo = !dto.HoldInsteadOfComplete;
        // A hold is neither checked nor recorded against the demo budget. It is counted once, when
        // CompleteHeldOrderAsync finishes it.
        if (countsInDemo)
            RetailPOS.Domain.Branding.DemoMode.Check("SalesInvoices", 1);

        // Two terminals can generate the same next invoice number, which the InvoiceNo unique index rejects. Retry a
        // few times on such a collision so the sale lands under a fresh number instead of failing for good.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var result = await CreateInvoiceCoreAsync(dto, ct);
                if (countsInDemo)
                    RetailPOS.Domain.Branding.DemoMode.Record("SalesInvoices", 1);
                return result;
            }
            catch (DbUpdateException ex) when (attempt < 3 && IsInvoiceNoConflict(ex))
            {
                // Forget everything the collided attempt tracked, including the invoice with the
                // duplicate number, so the next attempt starts from an empty change tracker and
                // draws a fresh number instead of re-saving the rejected row.
                _db.ChangeTracker.Clear();
            }
            catch
            {
                // Drop whatever the failed attempt half-tracked before the exception propagates - otherwise the next
                // unrelated SaveChanges on this scoped DbContext could still persist the rejected sale's changes.
                _db.ChangeTracker.Clear();
                throw;
            }
        }

        // The loop's last attempt always returns or throws; this keeps every code path returning.
        try { var result = await CreateInvoiceCoreAsync(dto, ct); if (countsInDemo) RetailPOS.Domain.Branding.DemoMode.Record("SalesInvoices", 1); return result; }
        catch { _db.ChangeTracker.Clear(); throw; }
    }

    private static bool IsInvoiceNoConflict(DbUpdateException ex)
    {
        // The provider's unique-index message usually sits on the inner exception. Any
        // DbUpdateException whose message mentions InvoiceNo counts as a number collision and is
        // retried; every other failure goes to the general catch.
        var root = ex.InnerException?.Message ?? ex.Message;
        return root.Contains("InvoiceNo", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<SalesInvoiceResultDto> CreateInvoiceCoreAsync(CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        if (dto.Lines.Count == 0)
            throw new InvalidOperationException("Cannot save an invoice with no line items.");

        var shift = await _db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new InvalidOperationException("No shift session provided — open a shift before processing sales.");
        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("This shift is already closed. Open a new shift to continue selling.");

        var now = DateTime.Now;

        // A hold makes no financial posting (no journal entry) until it is later completed, so the period lock doesn't apply to a hold itself.
        if (!dto.HoldInsteadOfComplete)
            await _db.EnsurePeriodOpenAsync(now, ct);

        await ValidatePricingAsync(dto.Lines, ct, dto.DiscountAmount, dto.CustomerId, dto.SkipTaxFloorCheck);
        // A hold reserves nothing and moves no stock, so stock is only checked when the sale
        // completes. CompleteHeldOrderCoreAsync always runs the check and has no override.
        if (!dto.HoldInsteadOfComplete && !dto.SkipStockCheck) // SkipStockCheck = manager-confirmed POS override
            await ValidateStockSufficiencyAsync(dto.WarehouseId, dto.Lines, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // A held invoice keeps its number when it is later completed — completion edits the same row.
        var invoiceNoFormat = await _numberingService.GetFormatAsync("SalesInvoice", ct);
        // With the numbering service enabled the number is consumed here, inside the transaction.
        // Otherwise it comes from the per-month sequence in GenerateNextInvoiceNoAsync, which is the
        // source of the collisions that CreateInvoiceAsync retries.
        var invoiceNo = invoiceNoFormat?.IsEnabled == true
            ? await _numberingService.GenerateAndConsumeNextNumberAsync("SalesInvoice", ct)
            : await GenerateNextInvoiceNoAsync(ct);

        var invoice = new SalesInvoice
        {
            InvoiceNo = invoiceNo,
            InvoiceDate = now,
            CustomerId = dto.CustomerId,
            WarehouseId = dto.WarehouseId,
            ShiftSessionId = dto.ShiftSessionId,
            SalesPersonUserId = dto.SalesPersonUserId,
            PriceType = dto.PriceType,
            Status = dto.HoldInsteadOfComplete ? SalesInvoiceStatus.Held : SalesInvoiceStatus.Completed,
            PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode),
            HeldAt = dto.HoldInsteadOfComplete ? now : null,
            Notes = dto.Notes,
            IsB2B = dto.IsB2B,
            MoneyAccountId = dto.MoneyAccountId,
        };

        // Runs before any totals are computed. A B2B completion without a VAT number fails while
        // nothing has been saved yet.
        await EnsureB2BCustomerAsync(dto, ct);

        decimal subTotal = 0m, taxAmount = 0m;
        // Prices entered VAT-inclusive (PricesIncludeVat) are reverse-calculated into taxable + tax per line.
        var includeVat = await GetPricesIncludeVatAsync(ct);
        foreach (var line in dto.Lines)
        {
            var amounts = RetailPOS.Domain.Pricing.VatLineCalculator.Compute(line.Qty, line.UnitPrice, line.DiscountPct, line.TaxPct, includeVat);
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
            });
        }

        invoice.SubTotal = subTotal;
        invoice.TaxAmount = taxAmount;
        if (dto.DiscountAmount < 0)
            throw new InvalidOperationException("Discount amount cannot be negative.");
        if (dto.DiscountAmount > subTotal + taxAmount)
            throw new InvalidOperationException($"Discount amount ({dto.DiscountAmount:N2}) cannot exceed the invoice's subtotal plus tax ({subTotal + taxAmount:N2}).");
        invoice.DiscountAmount = dto.DiscountAmount;
        // Round the total to a denomination resolved from ZATCA setup:
        // ZATCA-enabled or VAT-inclusive = 2 decimal places, normal = whole number.
        var totalDecimals = await GetTotalRoundingDecimalsAsync(includeVat, ct);
        var rawNet = subTotal + taxAmount - dto.DiscountAmount;
        // Away-from-zero rounding to 0 or 2 decimals. Example with 0 decimals: raw 104.50 becomes
        // 105 and RoundingAmount is +0.50. Raw 104.49 becomes 104 and RoundingAmount is -0.49.
        // NetTotal always equals the raw total plus RoundingAmount.
        var roundedNet = Math.Round(rawNet, totalDecimals, MidpointRounding.AwayFromZero);
        invoice.RoundingAmount = roundedNet - rawNet;
        invoice.NetTotal = roundedNet;

        // A hold stores no split breakdown. The parts are resolved only when the sale is
        // completed, so a held order never carries payment rows.
        var split = !dto.HoldInsteadOfComplete && invoice.PaymentMode == PaymentMode.Split
            ? ApplySplitParts(invoice, dto.PaymentParts)
            : null;
        var amountPaid = split?.Paid ?? dto.AmountPaid;
        // Every mode except Credit and Split must cover NetTotal in full. A hold is exempt because
        // payment is taken on completion.
        if (!dto.HoldInsteadOfComplete && invoice.PaymentMode is not (PaymentMode.Credit or PaymentMode.Split) && amountPaid < invoice.NetTotal)
            throw new InvalidOperationException($"Amount Paid ({amountPaid:N2}) is less than the invoice total ({invoice.NetTotal:N2}). Select Credit or Split if this customer isn't paying in full now.");
        if (!dto.HoldInsteadOfComplete && !dto.SkipCreditLimitCheck)
            // SkipCreditLimitCheck = manager-confirmed POS override for a sale pushing a credit-limit customer over their limit
            await ValidateCreditLimitAsync(dto.CustomerId, invoice.PaymentMode, invoice.NetTotal, amountPaid - (split?.Change ?? 0m), ct);
        invoice.AmountPaid = amountPaid;
        // A split's change comes from its resolved parts.
        invoice.ChangeGiven = split?.Change ?? Math.Max(0, amountPaid - invoice.NetTotal);

        _db.SalesInvoices.Add(invoice);
        // The save assigns invoice.Id, which the stock movements and the compliance submissions
        // reference. The later stock and journal writes share this transaction, so a failure there
        // rolls back the invoice too.
        await _db.SaveChangesAsync(ct);

        if (!dto.HoldInsteadOfComplete)
        {
            await RecordStockAndJournalForCompletedSaleAsync(invoice, dto.WarehouseId, ct);
        }

        // Commit before the compliance steps. FinalizeCompletedSaleAsync swallows its own
        // failures, and running it after commit means a tax-provider or dispense-log problem can
        // never undo the stock and journal already posted.
        await transaction.CommitAsync(ct);
        if (!dto.HoldInsteadOfComplete)
            await FinalizeCompletedSaleAsync(invoice, ct);

        var result = await MapToResultDto(invoice.Id, ct);
        return result ?? throw new InvalidOperationException("Failed to reload saved invoice.");
    }

    /// <summary>
    /// Stock movements + journal entry for a sale that is actually being COMPLETED (i.e. not a hold) — shared by
    /// CreateInvoiceAsync (immediate completion) and CompleteHeldOrderAsync (a held order being paid later).
    /// </summary>
    private async Task RecordStockAndJournalForCompletedSaleAsync(SalesInvoice invoice, int warehouseId, CancellationToken ct)
    {
        foreach (var line in invoice.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            // Unknown products are treated as stock items with zero cost. Only products known to
            // be services skip the movement.
            if (product is not { IsService: true })
            {
                // cost = the product's catalog cost.
                await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, warehouseId,
                    -line.Qty, line.UnitId, product?.CostPrice ?? 0m,
                    StockReferenceType.SalesInvoice, invoice.Id, invoice.InvoiceDate, ct);
            }
        }

        await PostSalesJournalEntryAsync(invoice, ct);
    }

    /// <summary>
    /// Post-commit compliance work for a sale that has actually been completed: tax-compliance submission,
    /// controlled-substance dispense log. Shared by CreateInvoiceAsync and CompleteHeldOrderAsync — both call it only
    /// after their transaction has committed (a hold never has any of this to do).
    /// </summary>
    private async Task FinalizeCompletedSaleAsync(SalesInvoice invoice, CancellationToken ct)
    {
        try
        {
            var enabledProviderCodes = await _taxComplianceModuleService.GetEnabledProviderCodesAsync(ct);
            foreach (var provider in _taxComplianceProviders.Where(p => enabledProviderCodes.Contains(p.ProviderCode)))
                await provider.SubmitInvoiceAsync(invoice.Id, ct);
        }
        catch { /* a compliance-queue failure must never block or roll back a sale that already committed */ }

        try { await _controlledSubstanceService.LogDispenseIfControlledAsync(invoice.Id, ct); }
        catch { /* a dispense-log failure must never block or roll back a sale that already committed */ }
    }

    private async Task PostSalesJournalEntryAsync(SalesInvoice invoice, CancellationToken ct)
    {
        var cashAccount = await _db.GetSystemAccountAsync("1000", ct);
        await _db.GetSystemAccountAsync("1010", ct);
        var receivableAccount = await _db.GetSystemAccountAsync("1100", ct);
        var inventoryAccount = await _db.GetSystemAccountAsync("1200", ct);
        var vatPayableAccount = await _db.GetSystemAccountAsync("2110", ct);
        var salesRevenueAccount = await _db.GetSystemAccountAsync("4000", ct);
        var cogsAccount = await _db.GetSystemAccountAsync("5000", ct);

        // VAT is allocated from the positive lines with the document discount prorated; revenue is the Net total less that VAT.
        var includeVat = await GetPricesIncludeVatAsync(ct);
        // VAT is allocated only from positive-quantity lines, in Id order. With no such lines VAT
        // is zero and the whole NetTotal counts as revenue.
        var orderedLines = invoice.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
        var vat = orderedLines.Count == 0 ? 0m
            : RetailPOS.Domain.Pricing.TaxInvoiceAllocator.Allocate(
                orderedLines
                    .Select(l => new RetailPOS.Domain.Pricing.TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct))
                    .ToList(),
                invoice.DiscountAmount,
                includeVat).VatTotal;
        // Clamped defensively — a sale's VAT can never exceed its own Net total.
        vat = Math.Clamp(Math.Round(vat, 2, MidpointRounding.AwayFromZero), 0m, Math.Max(0m, invoice.NetTotal));
        // Revenue is derived from the rounded NetTotal, so any rounding lands in revenue. The
        // credit side therefore always equals cash, bank and receivable debits summed to NetTotal.
        var revenue = invoice.NetTotal - vat;

        // Every collected amount lands on its own account: cash parts on the cash account, each non-cash part on its
        // money account. A single-mode sale goes wholly to cash, or to the invoice's (or default) money account for a
        // card, transfer, cheque or other non-cash mode.
        var toBankByAccount = new Dictionary<int, decimal>();
        decimal toCash, toBank;
        if (invoice.PaymentMode == PaymentMode.Split && invoice.Payments.Count > 0)
        {
            var split = SplitPayment.Resolve(invoice.NetTotal,
                invoice.Payments.Select(p => new PaymentPart(p.Mode, p.Amount, p.Reference, null)).ToList(), true);
            // The cash and non-cash totals come from the resolved split, so change handed back out
            // of cash parts is excluded. The per-account amounts below are the raw part amounts.
            toCash = split.CashKept;
            toBank = split.NonCashKept;
            foreach (var part in invoice.Payments.Where(p => p.Mode != PaymentMode.Cash))
            {
                var acct = await _db.ResolveMoneyAccountAsync(part.Mode, part.MoneyAccountId, true, ct);
                toBankByAccount[acct.Id] = toBankByAccount.GetValueOrDefault(acct.Id) + part.Amount;
            }
        }
        else
        {
            // Settled = paid minus change, kept within 0 to NetTotal. Example: net 80, paid 100,
            // change 20 settles 80. Any modes not listed as bank modes (Cash, Credit) post to
            // cash, so a credit sale paying 0 puts the full amount on the receivable.
            var settled = Math.Clamp(invoice.AmountPaid - invoice.ChangeGiven, 0m, Math.Max(0m, invoice.NetTotal));
            var isBankMode = invoice.PaymentMode is PaymentMode.CreditCard or PaymentMode.BankTransfer or PaymentMode.Cheque or PaymentMode.MobileWallet or PaymentMode.OnlinePayment;
            toCash = isBankMode ? 0m : settled;
            toBank = isBankMode ? settled : 0m;
            if (toBank > 0)
            {
                var acct = await _db.ResolveMoneyAccountAsync(invoice.PaymentMode, invoice.MoneyAccountId, true, ct);
                toBankByAccount[acct.Id] = toBank;
            }
        }
        // Whatever was neither cashed nor banked becomes the customer's receivable. Example: net
        // 150, 50 cash, nothing banked leaves 100 outstanding.
        var toCustomerOutstanding = invoice.NetTotal - toCash - toBank;

        var lines = new List<JournalEntryLine>();
        if (toCash > 0)
            lines.Add(new JournalEntryLine { AccountId = cashAccount.Id, DebitAmount = toCash, CreditAmount = 0m });
        foreach (var (acctId, amt) in toBankByAccount.Where(b => b.Value > 0))
            lines.Add(new JournalEntryLine { AccountId = acctId, DebitAmount = amt, CreditAmount = 0m });

        // Customer Account Outstanding (debtors)
        if (toCustomerOutstanding > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = receivableAccount.Id, DebitAmount = toCustomerOutstanding, CreditAmount = 0m });
        }

        // Sales Revenue
        if (revenue != 0)
        {
            lines.Add(new JournalEntryLine { AccountId = salesRevenueAccount.Id, DebitAmount = 0m, CreditAmount = revenue });
        }

        // VAT Payable (Output Tax)
        if (vat > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = vatPayableAccount.Id, DebitAmount = 0m, CreditAmount = vat });
        }

        // Cost of goods sold for the non-service lines, moved out of inventory.
        decimal costOfGoodsSold = 0m;
        foreach (var line in invoice.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            if (product != null && !product.IsService)
            {
                var convToBase = await _stockService.GetUnitConversionRateAsync(line.UnitId, product.BaseUnitId, ct);
                // Cost comes from the product's current catalog CostPrice in base units, matching
                // the cost passed to the stock movement above. Example: 2 boxes of 12 at 1.50 each
                // gives 36.00.
                costOfGoodsSold += line.Qty * convToBase * product.CostPrice;
            }
        }

        costOfGoodsSold = Math.Round(costOfGoodsSold, 2, MidpointRounding.AwayFromZero);
        if (costOfGoodsSold > 0)
        {
            lines.Add(new JournalEntryLine { AccountId = cogsAccount.Id, DebitAmount = costOfGoodsSold, CreditAmount = 0m });
            lines.Add(new JournalEntryLine { AccountId = inventoryAccount.Id, DebitAmount = 0m, CreditAmount = costOfGoodsSold });
        }

        // A zero-value sale with no cost posts no journal entry at all. A later void then finds
        // nothing to reverse.
        if (lines.Count == 0)
            return;

        var journalEntry = new JournalEntry
        {
            VoucherNo = "JV-" + invoice.InvoiceNo,
            VoucherType = VoucherType.Sales,
            EntryDate = invoice.InvoiceDate,
            Description = "Sales Invoice " + invoice.InvoiceNo,
            ReferenceNo = invoice.InvoiceNo,
            Lines = lines
        };

        _db.JournalEntries.Add(journalEntry);
        await _db.SaveChangesAsync(ct);
    }

    private async Task EnsureB2BCustomerAsync(CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        if (dto.IsB2B != true || dto.HoldInsteadOfComplete) return;
        var vatNumber = await _db.Customers.AsNoTracking()
            .Where(c => c.Id == dto.CustomerId)
            .Select(c => c.VatNumber)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(vatNumber))
            throw new InvalidOperationException(
                "A B2B tax invoice needs the customer's VAT number - choose a business customer with a VAT number, or switch to B2C.");
    }

    public async Task<SalesInvoiceResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        return await MapToResultDto(id, ct);
    }

    public async Task<IReadOnlyList<HeldOrderSummaryDto>> GetHeldOrdersAsync(CancellationToken ct = default)
    {
        return await _db.SalesInvoices
            .AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Held)
            .OrderByDescending(s => s.HeldAt)
            .Select(s => new HeldOrderSummaryDto(s.Id, s.InvoiceNo, s.HeldAt ?? s.InvoiceDate,
                s.Customer != null ? s.Customer.Name : "Walk-in", s.Lines.Count, s.NetTotal,
                s.SalesPerson != null ? s.SalesPerson.FullName : "Unknown"))
            .ToListAsync(ct);
    }

    public async Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(int id, CancellationToken ct = default)
    {
        return await MapToResultDto(id, ct) ?? throw new KeyNotFoundException($"Held order {id} not found.");
    }

    /// <summary>
    /// Completes a previously-held order by EDITING THE SAME ROW — the held invoice keeps its invoice number; lines are
    /// replaced with the final basket. If a pricing/stock/credit-limit rule rejects the completion attempt, the held
    /// row is left as it was (still Held), so it can be fixed and retried.
    /// </summary>
    public async Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct = default)
    {
        // Completing a held order is a completed sale, so it counts toward DemoMode. Checked up front so a
        // limit-reached state rejects before any of the heavier validation/stock work below runs.
        RetailPOS.Domain.Branding.DemoMode.Check("SalesInvoices", 1);
        // The reset runs for every failure, so a rejected completion leaves nothing tracked. The
        // held row was only changed in memory, so it stays Held in the database.
        try
        {
            var result = await CompleteHeldOrderCoreAsync(heldInvoiceId, dto, ct);
            RetailPOS.Domain.Branding.DemoMode.Record("SalesInvoices", 1);
            return result;
        }
        catch
        {
            // Same defensive change-tracker reset as CreateInvoiceAsync's catch — drop whatever a failed completion attempt
            // half-tracked on this scoped DbContext before it propagates.
            _db.ChangeTracker.Clear();
            throw;
        }
    }

    private async Task<SalesInvoiceResultDto> CompleteHeldOrderCoreAsync(int heldInvoiceId, CreateSalesInvoiceDto dto, CancellationToken ct)
    {
        if (dto.Lines.Count == 0)
            throw new InvalidOperationException("Cannot complete a sale with no line items.");

        var invoice = await _db.SalesInvoices
            .Include(i => i.Lines)
            .FirstOrDefaultAsync(i => i.Id == heldInvoiceId && i.Status == SalesInvoiceStatus.Held, ct)
            ?? throw new InvalidOperationException($"Held order {heldInvoiceId} not found or already completed.");

        var shift = await _db.ShiftSessions.FirstOrDefaultAsync(s => s.Id == dto.ShiftSessionId, ct)
            ?? throw new InvalidOperationException("No shift session provided — open a shift before processing sales.");
        if (shift.Status == ShiftStatus.Closed)
            throw new InvalidOperationException("This shift is already closed. Open a new shift to continue selling.");

        // Completing a hold is the first financial posting, so unlike the hold itself it needs an
        // open period.
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        await ValidatePricingAsync(dto.Lines, ct, dto.DiscountAmount, dto.CustomerId, dto.SkipTaxFloorCheck);
        await ValidateStockSufficiencyAsync(dto.WarehouseId, dto.Lines, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // Held invoices keep their held number (no renumbering).
        // Edit the SAME row: clear the held lines and install the final ones on the existing invoice.
        _db.SalesInvoiceLines.RemoveRange(invoice.Lines);
        invoice.Lines.Clear();
        decimal subTotal = 0m, taxAmount = 0m;
        // Honors ZatcaSettings.PricesIncludeVat — a held sale that completes
        // afterward must use the same VAT mode as an immediately-completed
        // one, otherwise operators see different totals depending on which
        // path they choose.
        var includeVat = await GetPricesIncludeVatAsync(ct);
        foreach (var line in dto.Lines)
        {
            var amounts = RetailPOS.Domain.Pricing.VatLineCalculator.Compute(line.Qty, line.UnitPrice, line.DiscountPct, line.TaxPct, includeVat);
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
            });
        }

        invoice.CustomerId = dto.CustomerId;
        invoice.WarehouseId = dto.WarehouseId;
        invoice.ShiftSessionId = dto.ShiftSessionId;
        invoice.SalesPersonUserId = dto.SalesPersonUserId;
        invoice.PriceType = dto.PriceType;
        invoice.SubTotal = subTotal;
        invoice.TaxAmount = taxAmount;
        if (dto.DiscountAmount < 0)
            throw new InvalidOperationException("Discount amount cannot be negative.");
        if (dto.DiscountAmount > subTotal + taxAmount)
            throw new InvalidOperationException($"Discount amount ({dto.DiscountAmount:N2}) cannot exceed the invoice's subtotal plus tax ({subTotal + taxAmount:N2}).");
        invoice.DiscountAmount = dto.DiscountAmount;
        // Round the total to a denomination resolved from ZATCA setup:
        // ZATCA-enabled or VAT-inclusive = 2 decimal places, normal = whole number.
        var totalDecimals = await GetTotalRoundingDecimalsAsync(includeVat, ct);
        var rawNet = subTotal + taxAmount - dto.DiscountAmount;
        var roundedNet = Math.Round(rawNet, totalDecimals, MidpointRounding.AwayFromZero);
        invoice.RoundingAmount = roundedNet - rawNet;
        invoice.NetTotal = roundedNet;
        invoice.PaymentMode = Enum.Parse<PaymentMode>(dto.PaymentMode);
        invoice.IsB2B = dto.IsB2B;
        invoice.MoneyAccountId = dto.MoneyAccountId;
        await EnsureB2BCustomerAsync(dto, ct);
        // When completing a held order the split breakdown is always rebuilt from the final parts.
        var split = invoice.PaymentMode == PaymentMode.Split ? ApplySplitParts(invoice, dto.PaymentParts) : null;
        if (split == null)
            invoice.Payments.Clear(); // a held order that completes with a single mode must not keep a stale split breakdown
        var amountPaid = split?.Paid ?? dto.AmountPaid;
        if (invoice.PaymentMode is not (PaymentMode.Credit or PaymentMode.Split) && amountPaid < invoice.NetTotal)
            throw new InvalidOperationException($"Amount Paid ({amountPaid:N2}) is less than the invoice total ({invoice.NetTotal:N2}). Select Credit or Split if this customer isn't paying in full now.");
        await ValidateCreditLimitAsync(dto.CustomerId, invoice.PaymentMode, invoice.NetTotal, amountPaid - (split?.Change ?? 0m), ct);
        invoice.AmountPaid = amountPaid;
        invoice.ChangeGiven = split?.Change ?? Math.Max(0, amountPaid - invoice.NetTotal);
        invoice.Notes = dto.Notes;

        invoice.Status = SalesInvoiceStatus.Completed;
        invoice.HeldAt = null;
        // The invoice date moves to the completion moment, so the stock movements, journal entry
        // and period check all fall on the day the sale completed, not the day it was held.
        invoice.InvoiceDate = DateTime.Now;

        await _db.SaveChangesAsync(ct);

        await RecordStockAndJournalForCompletedSaleAsync(invoice, dto.WarehouseId, ct);

        await transaction.CommitAsync(ct);
        await FinalizeCompletedSaleAsync(invoice, ct);

        var result = await MapToResultDto(invoice.Id, ct);
        return result ?? throw new InvalidOperationException("Failed to reload saved invoice.");
    }

    public async Task DeleteHeldOrderAsync(int id, CancellationToken ct = default)
    {
        var held = await _db.SalesInvoices
            .FirstOrDefaultAsync(s => s.Id == id && s.Status == SalesInvoiceStatus.Held, ct)
            ?? throw new KeyNotFoundException($"Held order {id} not found.");

        // Only a Held row can be deleted here. Completed and voided invoices are never removed
        // this way.
        _db.SalesInvoices.Remove(held);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string> GenerateNextInvoiceNoAsync(CancellationToken ct = default)
    {
        var now = DateTime.Now;
        var prefix = $"INV-{now:yyMM}-";
        // A per-month seed from the highest existing suffix ("next = highest + 1"), not a running next-free-value counter.
        var count = (await _db.SalesInvoices
            .Where(s => s.InvoiceNo.StartsWith(prefix))
            .Select(s => s.InvoiceNo)
            .ToListAsync(ct))
            .Select(n => int.TryParse(n.Substring(prefix.Length), out var v) ? v : 0)
            .DefaultIfEmpty(0)
            .Max();
        // Example: the highest suffix with this month's "INV-yyMM-" prefix is 0041, so the next
        // number is suffix 0042. Two terminals reading at the same time both get the same suffix.
        return $"{prefix}{count + 1:D4}";
    }

    public async Task<IReadOnlyList<SalesInvoiceListItemDto>> SearchInvoicesAsync(
        DateTime? fromDate, DateTime? toDate, string? searchText, CancellationToken ct = default)
    {
        IQueryable<SalesInvoice> query = _db.SalesInvoices.AsNoTracking().Include(i => i.Customer);
        if (fromDate.HasValue)
            query = query.Where(i => i.InvoiceDate >= fromDate.Value);
        if (toDate.HasValue)
            query = query.Where(i => i.InvoiceDate < toDate.Value.Date.AddDays(1));
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The user's text goes into a LIKE pattern as given, so any % or _ inside it act as
            // wildcards.
            var pattern = $"%{searchText}%";
            query = query.Where(i => EF.Functions.Like(i.InvoiceNo, pattern)
                || (i.Customer != null && EF.Functions.Like(i.Customer.Name, pattern)));
        }

        return await query
            .OrderByDescending(i => i.InvoiceDate)
            .Take(500)
            .Select(i => new SalesInvoiceListItemDto(
                i.Id, i.InvoiceNo, i.InvoiceDate,
                i.Customer != null ? i.Customer.Name : "Walk-in",
                i.NetTotal, i.PaymentMode.ToString(), i.Status.ToString()))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Voids a completed sale: reverses its stock movements (a new, opposite movement referenced as a sales-invoice void is
    /// recorded, nothing is deleted), posts a mirrored reversing journal entry, and marks the same invoice row Voided.
    /// Tax-agency and controlled-substance submissions already filed for the original sale are NOT withdrawn.
    /// </summary>
    public async Task<SalesInvoiceResultDto> VoidInvoiceAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct = default)
    {
        try { return await VoidInvoiceCoreAsync(invoiceId, voidedByUserId, reason, ct); }
        catch { _db.ChangeTracker.Clear(); throw; }
    }

    private async Task<SalesInvoiceResultDto> VoidInvoiceCoreAsync(int invoiceId, int voidedByUserId, string reason, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("A reason is required to void a sale — this becomes part of the permanent audit trail.");

        var invoice = await _db.SalesInvoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, ct)
            ?? throw new InvalidOperationException("Invoice not found.");
        if (invoice.Status != SalesInvoiceStatus.Completed)
            throw new InvalidOperationException($"Only a Completed sale can be voided — this one is currently {invoice.Status}.");

        // A return against this same invoice already reversed part of what a void would re-reverse — block it outright
        // rather than silently double-reversing stock/journal.
        if (await _db.SalesReturns.AnyAsync(r => r.OriginalSalesInvoiceId == invoiceId, ct))
            throw new InvalidOperationException("This invoice has one or more returns recorded against it and can't be voided — the return(s) already reversed part of it. Void isn't available once any return exists for a sale.");

        // Voiding a sale posts MORE stock + journal movement today — it must not slip into a period that's already been locked.
        await _db.EnsurePeriodOpenAsync(DateTime.Now, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var voidedAt = DateTime.Now;
        foreach (var line in invoice.Lines)
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == line.ProductId, ct);
            if (product is not { IsService: true })
            {
                // Stock comes back as a new positive movement at the same cost the sale used. The
                // original movement is left in place.
                await _stockService.RecordMovementAsync(line.ProductId, line.ProductBatchId, invoice.WarehouseId,
                    line.Qty, line.UnitId, product?.CostPrice ?? 0m,
                    StockReferenceType.SalesInvoiceVoid, invoice.Id, voidedAt, ct);
            }
        }

        // The reversal mirrors the original entry line by line, swapping debit and credit, so
        // every account returns to its pre-sale balance at today's date. A sale that posted no
        // entry gets no reversal.
        var existingEntry = await _db.JournalEntries
            .Include(j => j.Lines)
            .FirstOrDefaultAsync(j => j.ReferenceNo == invoice.InvoiceNo && j.VoucherType == VoucherType.Sales, ct);
        if (existingEntry != null)
        {
            var reversingLines = existingEntry.Lines
                .Select(l => new JournalEntryLine { AccountId = l.AccountId, DebitAmount = l.CreditAmount, CreditAmount = l.DebitAmount })
                .ToList();
            _db.JournalEntries.Add(new JournalEntry
            {
                VoucherNo = "JV-VOID-" + invoice.InvoiceNo,
                VoucherType = VoucherType.Sales,
                EntryDate = voidedAt,
                Description = "Void of Sales Invoice " + invoice.InvoiceNo + " — " + reason,
                ReferenceNo = invoice.InvoiceNo,
                Lines = reversingLines,
            });
        }

        invoice.Status = SalesInvoiceStatus.Voided;
        invoice.VoidReason = reason;
        invoice.VoidedByUserId = voidedByUserId;
        invoice.VoidedAt = voidedAt;

        // A voided invoice's nozzle readings and nozzle credit sales still exist (kept for audit), but their link back is cleared.
        await _db.NozzleShiftReadings.Where(r => r.SalesInvoiceId == invoiceId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.SalesInvoiceId, (int?)null), ct);
        await _db.NozzleCreditSales.Where(s => s.SalesInvoiceId == invoiceId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.SalesInvoiceId, (int?)null), ct);

        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        return await MapToResultDto(invoiceId, ct)
            ?? throw new InvalidOperationException("Void succeeded but the invoice could not be reloaded.");
    }

    public async Task<IReadOnlyList<VoidedSaleReportItemDto>> GetVoidedSalesAsync(DateTime? fromDate, DateTime? toDate, CancellationToken ct = default)
    {
        IQueryable<SalesInvoice> query = _db.SalesInvoices.AsNoTracking().Include(i => i.Customer).Include(i => i.SalesPerson)
            .Where(i => i.Status == SalesInvoiceStatus.Voided);
        if (fromDate.HasValue) query = query.Where(i => i.VoidedAt >= fromDate.Value);
        // As in SearchInvoicesAsync, the end date covers its whole day; both bounds filter on the
        // void time.
        if (toDate.HasValue) query = query.Where(i => i.VoidedAt < toDate.Value.Date.AddDays(1));

        var invoices = await query.OrderByDescending(i => i.VoidedAt).ToListAsync(ct);

        // Names of the users who voided are loaded in one query rather than one per invoice. An id
        // with no matching user shows as "Unknown".
        var voidedByIds = invoices.Where(i => i.VoidedByUserId.HasValue).Select(i => i.VoidedByUserId!.Value).Distinct().ToList();
        var voidedByNames = await _db.Users.AsNoTracking()
            .Where(u => voidedByIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return invoices.Select(i => new VoidedSaleReportItemDto(
            i.Id, i.InvoiceNo, i.InvoiceDate, i.Customer?.Name ?? "Walk-In Customer", i.NetTotal,
            i.VoidReason ?? "",
            i.VoidedByUserId.HasValue && voidedByNames.TryGetValue(i.VoidedByUserId.Value, out var name) ? name : "Unknown",
            i.VoidedAt ?? i.InvoiceDate,
            i.SalesPerson?.FullName ?? "Unknown")).ToList();
    }

    private async Task<SalesInvoiceResultDto?> MapToResultDto(int id, CancellationToken ct)
    {
        var invoice = await _db.SalesInvoices
            .AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Unit)
            .Include(i => i.Payments)
            .Include(i => i.Lines)
                .ThenInclude(l => l.ProductBatch)
            .FirstOrDefaultAsync(i => i.Id == id, ct);

        if (invoice == null)
            return null;

        string? fbrInvoiceNumber = null;
        // If this lookup fails, the invoice still loads, just without an FBR number.
        try
        {
            var submission = await _db.FbrInvoiceSubmissions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.SalesInvoiceId == id && s.Status == FbrSubmissionStatus.Accepted, ct);
            fbrInvoiceNumber = submission?.FbrInvoiceNumber;
        }
        catch { }

        string? voidedByName = null;
        if (invoice.VoidedByUserId.HasValue)
            voidedByName = (await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == invoice.VoidedByUserId.Value, ct))?.FullName;

        return new SalesInvoiceResultDto(
            invoice.Id,
            invoice.InvoiceNo,
            invoice.InvoiceDate,
            invoice.CustomerId,
            invoice.Customer?.Name ?? "Walk-In Customer",
            invoice.SubTotal,
            invoice.DiscountAmount,
            invoice.TaxAmount,
            invoice.RoundingAmount,
            invoice.NetTotal,
            invoice.Status.ToString(),
            invoice.PaymentMode.ToString(),
            invoice.AmountPaid,
            invoice.ChangeGiven,
            invoice.Lines
                .OrderBy(l => l.Id)
                .Select(l => new SalesInvoiceLineResultDto(
                    l.ProductId,
                    l.Product?.Name ?? string.Empty,
                    l.Qty,
                    l.Unit?.Abbreviation ?? string.Empty,
                    l.UnitPrice,
                    l.DiscountPct,
                    l.TaxPct,
                    l.LineTotal,
                    l.ProductBatch?.BatchNo,
                    l.ProductBatch?.ExpiryDate,
                    l.Id))
                .ToList(),
            fbrInvoiceNumber,
            invoice.VoidReason,
            voidedByName,
            invoice.VoidedAt,
            // The invoice's payment records for every mode, in entry order.
            invoice.Payments
                .OrderBy(p => p.Id)
                .Select(p => new PaymentPartDto(p.Mode.ToString(), p.Amount, p.Reference, p.MoneyAccountId))
                .ToList());
    }
}
