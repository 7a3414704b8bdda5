/*
 * Builds the typed row lists that the report studio renders for invoices, cash shifts, shift cash
 * movements, audit entries, restaurant orders, stock and product catalogues, and customer or
 * supplier balances. Each fetcher reads `StudioLoadContext` for the date window, the focused
 * entity, the criteria, the filter map and the cancellation token. It narrows an untracked EF Core
 * query on the server and projects only the needed columns. It then shapes display values in
 * memory: user names, status labels and rounded amounts. User names come from a full `Users`
 * dictionary loaded first, and an unknown user id shows as "-".
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Source fetchers — each returns one typed row list from the DB context
/// in the load context.
/// </summary>
internal static partial class StudioSources
{
    public static async Task<List<InvoiceRow>> Invoices(StudioLoadContext ctx)
    {
        // Loads every user's name once so each row can look up its creator in memory instead of
        // joining in SQL.
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);

        // The customer or supplier restriction applies only when the focused entity matches and
        // has a positive id; otherwise the value stays null and no party filter is added.
        int? custId = ctx.Entity == "customer" && ctx.EntityId > 0 ? ctx.EntityId : null;
        int? suppId = ctx.Entity == "supplier" && ctx.EntityId > 0 ? ctx.EntityId : null;
        bool unpaid = ctx.Criteria.Status == "unpaid";

        var q = ctx.Db.Invoices.AsNoTracking()
            .Where(i => i.DateCreated >= ctx.From && i.DateCreated < ctx.To);
        // When clauses are tried in order, so the "void_or_deleted" arm that needs both codes must
        // stay above the single-code arms. A "draft" or "void_or_deleted" code whose StatusValues
        // lack the needed document codes falls through to the default arm, which keeps only
        // submitted, reported or cleared invoices. "credit_overdue" selects credit invoices paid
        // below net and due by the window end, whatever their status.
        q = ctx.Criteria.StatusCode switch
        {
            "issued" => q.Where(i => i.StatusCode != "voided"),
            "draft" when ctx.Criteria.StatusValues.Contains(InvoiceDocumentCodes.Draft) => q.Where(i => i.StatusCode == InvoiceDocumentCodes.Draft),
            "void_or_deleted" when ctx.Criteria.StatusValues.Contains(InvoiceDocumentCodes.Voided) && ctx.Criteria.StatusValues.Contains(InvoiceDocumentCodes.Deleted) => q.Where(i => i.StatusCode == InvoiceDocumentCodes.Voided || i.StatusCode == InvoiceDocumentCodes.Deleted),
            "void_or_deleted" when ctx.Criteria.StatusValues.Contains(InvoiceDocumentCodes.Voided) => q.Where(i => i.StatusCode == InvoiceDocumentCodes.Voided),
            "void_or_deleted" when ctx.Criteria.StatusValues.Contains(InvoiceDocumentCodes.Deleted) => q.Where(i => i.StatusCode == InvoiceDocumentCodes.Deleted),
            "credit_overdue" => q.Where(i => i.PaymentType == PaymentType.Credit
                && i.PaidAmount < i.NetAmount
                && i.DueDate <= ctx.To),
            _ => q.Where(i => i.StatusCode == InvoiceDocumentCodes.Submitted || i.StatusCode == InvoiceDocumentCodes.Reported || i.StatusCode == InvoiceDocumentCodes.Cleared)
        };
        // Tax category is matched by the invoice flag, while non-tax is matched by status code, so
        // the two checks use different columns.
        if (ctx.Criteria.DocumentCategory == InvoiceDocumentCategory.Tax) q = q.Where(i => i.IsTaxInvoice);
        else if (ctx.Criteria.DocumentCategory == InvoiceDocumentCategory.NonTax) q = q.Where(i => i.StatusCode == InvoiceDocumentCodes.NonTax);
        // Compared as nullable ints, which EF translates to a plain equality because the value is
        // known to be present here.
        if (custId.HasValue) q = q.Where(i => i.CustomerId == custId);
        if (suppId.HasValue) q = q.Where(i => i.SupplierId == suppId);

        // Filter values are parsed from the filter map before the query; a null result means that
        // filter is off.
        var amtF = StudioMath.Decimal(ctx.Filter, "netAmount");
        var disF = StudioMath.Decimal(ctx.Filter, "discountAmount");
        var userF = StudioMath.Int(ctx.Filter, "userId");
        var payF = StudioMath.String(ctx.Filter, "paymentType");
        var branchF = StudioMath.Int(ctx.Filter, "branchId");
        bool wantsCustomer = ctx.Columns.Any(c => c.Key == "customerName");
        // Only columns needed for display are fetched; the title prefix is chosen per row from the
        // tax flag before the invoice number is appended.
        var rows = await q.Select(i => new
        {
            Title = (i.IsTaxInvoice ? "Tax Invoice #" : "Sales Invoice #") + i.InvoiceNumber,
            Date = (DateTime?)i.DateCreated,
            Customer = i.CustomerName,
            Net = i.NetAmount,
            Discount = i.DiscountAmount,
            Paid = i.PaidAmount,
            i.PaymentType,
            i.StatusCode,
            DocumentTitle = i.DocumentTitle,
            i.CreatedByUserId,
            i.BranchId
        }).ToListAsync(ctx.Ct);

        // The user filter runs before mapping, and the amount, document title, payment, branch and
        // discount filters run on the mapped rows, all in memory after the database query. Decimal
        // places come from the layout's DecimalCount when positive, otherwise DaysDecimal clamped
        // to 0–4; for example, a DecimalCount of 0 with a DaysDecimal of 7 gives 4. Any status
        // code other than voided, deleted, draft or non-tax is labelled "Issued", and any payment
        // type other than credit shows as "Cash".
        return rows.Where(r => userF is null || r.CreatedByUserId == userF).Select(r => new InvoiceRow(r.Title, r.Date, r.Customer,
                users.GetValueOrDefault(r.CreatedByUserId, "-"),
                r.Net,
                r.Discount,
                ctx.Layout.DecimalCount > 0 ? ctx.Layout.DecimalCount : Math.Clamp(ctx.Layout.DaysDecimal, 0, 4),
                r.Paid,
                r.PaymentType == PaymentType.Credit ? "Credit" : "Cash",
                r.StatusCode == InvoiceDocumentCodes.Voided
                    ? "Voided"
                    : r.StatusCode == InvoiceDocumentCodes.Deleted
                        ? "Deleted"
                        : r.StatusCode == InvoiceDocumentCodes.Draft
                            ? "Draft"
                            : r.StatusCode == InvoiceDocumentCodes.NonTax
                                ? "Non-Tax"
                                : "Issued",
                r.DocumentTitle,
                r.BranchId))
            .OfType<InvoiceRow>()
            .Where(r => StudioMath.DecimalFilter(r, amtF))
            .Where(r => string.IsNullOrWhiteSpace(ctx.Criteria.DocumentTitle) || StudioMath.Eq(r.DocumentTitle, ctx.Criteria.DocumentTitle))
            .Where(r => payF is null || StudioMath.Eq(r.PaymentMethod, payF))
            .Where(r => branchF is null || r.BranchId == branchF)
            .Where(r => StudioMath.DecimalFilter(r.Discount, disF))
            .ToList();
    }

    /// <summary>
    /// Sessions overlapping the window (by open/close date), keyed by the day
    /// the shift opened — the day section it belongs to.
    /// </summary>
    public static async Task<List<ShiftRow>> Shifts(StudioLoadContext ctx)
    {
        // Same name dictionary as the invoice fetcher, used for the cashier column.
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);

        // Overlap test: the session opened before the window end and is either still open or
        // closed after the window start.
        var q = ctx.Db.CashSessions.AsNoTracking()
            .Where(s => s.OpenDate < ctx.To && (s.CloseDate == null || s.CloseDate > ctx.From));
        // A positive entity id is treated as a user id here, so the focused entity narrows shifts
        // to one cashier.
        if (ctx.EntityId > 0) q = q.Where(s => s.UserId == ctx.EntityId);
        var userF = StudioMath.Int(ctx.Filter, "userId");
        var branchF = StudioMath.Int(ctx.Filter, "branchId");
        // The branch filter is parsed here but applied only after mapping, on the finished rows.
        if (userF is not null) q = q.Where(s => s.UserId == userF);

        // The three sums are correlated subqueries per session, and each is cast to nullable so an
        // empty set yields 0 rather than a failed aggregate.
        var rows = await q.Select(s => new
        {
            s.Id,
            s.OpenDate,
            s.CloseDate,
            s.UserId,
            s.BranchId,
            s.OpeningCash,
            s.ClosingCash,
            s.TotalDiscount,
            // expected cash from the session's retail CASH tenders, adjusted by
            // any variances approved in the cash-session ledger
            ExpectedCash = ctx.Db.PosCheckoutPayments
                .Where(p => p.Transaction.CashSessionId == s.Id
                    && p.Transaction.Status == PosTransactionStatus.Completed
                    && p.Transaction.TransactionType != PosTransactionType.Return
                    && p.TenderDestination == TenderDestination.Retail
                    && p.MethodCode == TenderMethodCodes.Cash)
                .Sum(p => (decimal?)p.AmountPaid) ?? 0m,
            Shortage = ctx.Db.CashSessionAdjustments
                .Where(a => a.CashSessionId == s.Id
                    && a.VarianceType == CashSessionVarianceType.Missing
                    && a.Status == CashSessionAdjustmentStatus.Approved
                    && a.LedgerMethodCode == TenderMethodCodes.Cash)
                .Sum(a => (decimal?)a.AbsAmount) ?? 0m,
            Surplus = ctx.Db.CashSessionAdjustments
                .Where(a => a.CashSessionId == s.Id
                    && a.VarianceType == CashSessionVarianceType.Surplus
                    && a.Status == CashSessionAdjustmentStatus.Approved
                    && a.LedgerMethodCode == TenderMethodCodes.Cash)
                .Sum(a => (decimal?)a.AbsAmount) ?? 0m
        }).ToListAsync(ctx.Ct);

        // Rows are keyed by local open day and checked again in memory, because the SQL overlap
        // test can admit sessions that opened before the window.
        return rows.Select(s =>
        {
            // local calendar day the shift opened (the report's slice timezone)
            var day = DateOnly.FromDateTime(new DateTimeOffset(
                    DateTime.SpecifyKind(s.OpenDate, DateTimeKind.Utc), TimeSpan.Zero)
                .ToLocalTime().DateTime);
            // Both ends are inclusive by calendar day, so a shift that opened on the day the
            // window ends is still kept, while one that opened on an earlier day is dropped even
            // if it ran into the window. Returning null drops the row through the OfType filter
            // below.
            if (day < DateOnly.FromDateTime(ctx.From) || day > DateOnly.FromDateTime(ctx.To))
                return null;

            // Counted cash and duration are only set for closed sessions; an open one has neither.
            var closed = s.CloseDate is not null;
            var exists = true;
            var opening = StudioMath.Dec20(s.OpeningCash);
            // Expected drawer cash is opening float plus cash tenders, minus approved shortages
            // and plus approved surpluses. For example, an opening of 100, tenders of 500 and a
            // shortage of 20 give 580.
            var expected = StudioMath.Dec20(s.OpeningCash + s.ExpectedCash - s.Shortage + s.Surplus);
            // The variance below uses counted cash when present, else the opening float. A closed
            // shift counted at 575 against 580 gives -5, while an open shift with an opening of
            // 100 gives 100 − 580 = −480.
            var counted = closed ? StudioMath.Dec20(s.ClosingCash) : (decimal?)null;
            return new ShiftRow(
                s.Id,
                day,
                users.GetValueOrDefault(s.UserId, "-"),
                s.OpenDate,
                s.CloseDate,
                closed,
                closed && s.CloseDate is not null ? s.CloseDate.Value - s.OpenDate : null,
                !exists,
                opening,
                expected,
                counted,
                (counted ?? opening) - expected,
                StudioMath.Dec20(s.TotalDiscount),
                s.BranchId);
        }).OfType<ShiftRow>().Where(r => branchF is null || r.BranchId == branchF).ToList();
    }

    /// <summary>
    /// Lists cash-in and cash-out ledger adjustments in the window, newest first, optionally for
    /// one session.
    /// </summary>
    public static async Task<List<ShiftMovementRow>> ShiftMovements(StudioLoadContext ctx)
    {
        var q = ctx.Db.CashSessionAdjustments.AsNoTracking()
            .Where(a => a.CreatedAt >= ctx.From && a.CreatedAt < ctx.To);
        // A positive entity id here is a cash session id, not a user id.
        if (ctx.EntityId > 0) q = q.Where(a => a.CashSessionId == ctx.EntityId);
        // The filter's "type" entry wins over the criteria status value; null, empty or "all"
        // means no type restriction.
        var type = ctx.Filter.GetValueOrDefault("type").Dynamic as string
                   ?? ctx.Criteria.StatusValue;
        // Mode names match case-insensitively, and an unrecognised mode also leaves the query
        // unfiltered. Cash-in and cash-out are the money-in and money-out entries that are not
        // loans.
        if (type is null or "" or "all") { }
        else if (string.Equals(type, StudioInterop.ShiftMovementModes.LoanIn, StringComparison.OrdinalIgnoreCase))
            q = q.Where(a => a.EntryType == CashLedgerEntryType.MoneyIn
                && a.MoneyInReason == CashLedgerMoneyInReason.LoanIn);
        else if (string.Equals(type, StudioInterop.ShiftMovementModes.LoanOut, StringComparison.OrdinalIgnoreCase))
            q = q.Where(a => a.EntryType == CashLedgerEntryType.MoneyOut
                && a.MoneyOutReason == CashLedgerMoneyOutReason.LoanOut);
        else if (string.Equals(type, StudioInterop.ShiftMovementModes.CashIn, StringComparison.OrdinalIgnoreCase))
            q = q.Where(a => a.EntryType == CashLedgerEntryType.MoneyIn
                && a.MoneyInReason != CashLedgerMoneyInReason.LoanIn);
        else if (string.Equals(type, StudioInterop.ShiftMovementModes.CashOut, StringComparison.OrdinalIgnoreCase))
            q = q.Where(a => a.EntryType == CashLedgerEntryType.MoneyOut
                && a.MoneyOutReason != CashLedgerMoneyOutReason.LoanOut);
        // The counterparty falls back from the stored name to the related user, then to the
        // approver.
        var rows = await q.OrderByDescending(a => a.CreatedAt).Select(a => new
        {
            a.EntryType,
            a.MoneyInReason,
            a.MoneyOutReason,
            a.VarianceType,
            a.LedgerAmount,
            a.CreatedAt,
            CounterpartyName = a.CounterpartyName ?? (
                a.RelatedUser != null ? a.RelatedUser.FullName : (
                a.Approver != null ? a.Approver.FullName : null)),
            a.Reason,
            a.ApproverNote
        }).ToListAsync(ctx.Ct);
        // Any entry type other than money-out is shown as incoming. A blank counterparty becomes
        // null, and a blank reason is replaced by the approver's note.
        return rows.Select(a => new ShiftMovementRow(
            (a.EntryType == CashLedgerEntryType.MoneyOut ? StudioInterop.ShiftMovementTypes.Out : StudioInterop.ShiftMovementTypes.In),
            CashSessionAdjustment.MoneyReasonLabel(a.MoneyInReason, a.MoneyOutReason, a.VarianceType),
            StudioMath.Dec20(a.LedgerAmount),
            a.CreatedAt,
            string.IsNullOrWhiteSpace(a.CounterpartyName) ? null : a.CounterpartyName!.Trim(),
            string.IsNullOrWhiteSpace(a.Reason) ? a.ApproverNote: a.Reason)).ToList();
    }

    /// <summary>
    /// Audit entries in the window, sorted by time, with each user id resolved to a name.
    /// </summary>
    public static async Task<List<AuditRow>> Audit(StudioLoadContext ctx)
    {
        // A null user id and an id missing from the dictionary both show as "-".
        var users = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);

        // The window bounds are converted to UTC before comparing with audit timestamps, unlike
        // the other fetchers, which compare the bounds as given.
        var f = ctx.From.ToUniversalTime();
        var t = ctx.To.ToUniversalTime();
        var rows = await ctx.Db.AuditLogEntries.AsNoTracking()
            .Where(a => a.Timestamp >= f && a.Timestamp < t)
            .Select(a => new
            {
                a.Timestamp,
                a.UserId,
                a.Module,
                a.Action,
                a.RecordType,
                a.RecordId
            }).ToListAsync(ctx.Ct);

        // Sorting happens in memory after projection, ascending by timestamp.
        return rows.Select(a => new AuditRow(
                a.Timestamp,
                a.UserId is { } uid ? users.GetValueOrDefault(uid, "-") : "-",
                a.Module,
                a.Action.ToString(),
                a.RecordType,
                a.RecordId))
            .OrderBy(a => a.Time)
            .ToList();
    }

    /// <summary>
    /// Restaurant orders opened in the window, each with the total value removed by its item void
    /// adjustments.
    /// </summary>
    public static async Task<List<OrderRow>> Orders(StudioLoadContext ctx)
    {
        var supervisors = await ctx.Db.Users.AsNoTracking()
            .Select(u => new { u.Id, u.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName, ctx.Ct);

        var q = ctx.Db.RestaurantOrders.AsNoTracking()
            .Where(o => o.OpenedAt >= ctx.From && o.OpenedAt < ctx.To);
        // A status filter is added only when the status code is not "active" and the status value
        // parses case-insensitively as an order status; otherwise all statuses are kept.
        if (ctx.Criteria.StatusCode != "active"
            && Enum.TryParse<RestaurantOrderStatus>(ctx.Criteria.StatusValue, true, out var status))
            q = q.Where(o => o.Status == status);
        var branchF = StudioMath.Int(ctx.Filter, "branchId");
        // Unlike the shift fetcher, this branch filter is applied in SQL.
        if (branchF is not null) q = q.Where(o => o.BranchId == branchF);
        // Void adjustments from every KOT item are flattened into a per-order list so they can be
        // summed in memory.
        var rows = await q.Select(o => new
        {
            o.OrderNumber,
            o.OpenedAt,
            o.ClosedAt,
            o.OrderType,
            o.Status,
            o.TableName,
            o.WaiterName,
            o.GuestCount,
            o.BranchId,
            Adjustments = o.Kots.SelectMany(k => k.Items.SelectMany(it => it.VoidAdjustments)).Select(v => new
            {
                v.LineTotalBefore,
                v.LineTotalAfter
            }).ToList()
        }).ToListAsync(ctx.Ct);

        // Each void counts only the decrease it made; a line going from 30 to 10 adds 20, while
        // one that rose adds 0. Order type is humanised and upper-cased, status is only humanised,
        // and null type, status, table or waiter shows as "-".
        return rows.Select(o => new OrderRow(
                o.OrderNumber,
                o.OpenedAt,
                o.ClosedAt,
                o.OrderType is { } ot ? Humanize(ot.ToString()).ToUpperInvariant() : "-",
                o.Status is { } st ? Humanize(st.ToString()) : "-",
                o.TableName ?? "-",
                o.WaiterName ?? "-",
                o.GuestCount,
                StudioMath.Dec20(o.Adjustments.Sum(a =>
                    Math.Max(0m, a.LineTotalBefore - a.LineTotalAfter))),
                o.BranchId))
            .ToList();
    }

    /// <summary>Catalogue page 1 = stock, page 2 = products list.</summary>
    public static Task<List<CatalogueRow>> Catalogue(StudioLoadContext ctx) => ctx.Page == 2
        ? CatalogueProducts(ctx)
        : CatalogueStock(ctx);

    /// <summary>
    /// Returns at most one row: the focused supplier's balance when the entity is the supplier
    /// entity, otherwise the focused customer's.
    /// </summary>
    public static async Task<List<ContactBalanceRow>> ContactBalances(StudioLoadContext ctx)
    {
        bool supplier = ctx.Entity == StudioNames.Entity.Supplier;
        if (supplier)
        {
            var x = await ctx.Db.Suppliers.AsNoTracking()
                .Where(s => s.Id == ctx.EntityId)
                .Select(s => new { s.Name, s.Balance })
                .FirstOrDefaultAsync(ctx.Ct);
            // An id with no matching record yields an empty list rather than a zero-balance row.
            return x is null ? [] : [new ContactBalanceRow(x.Name, x.Balance)];
        }

        var y = await ctx.Db.Customers.AsNoTracking()
            .Where(c => c.Id == ctx.EntityId)
            .Select(c => new { c.Name, c.Balance })
            .FirstOrDefaultAsync(ctx.Ct);
        return y is null ? [] : [new ContactBalanceRow(y.Name, y.Balance)];
    }

    /// <summary>
    /// Stock levels for active products at active locations, one row per product and location.
    /// </summary>
    private static async Task<List<CatalogueRow>> CatalogueStock(StudioLoadContext ctx)
    {
        var q = ctx.Db.StockLevels.AsNoTracking()
            .Where(x => x.Product!.IsActive && x.Location!.IsActive);
        if (ctx.EntityId > 0) q = q.Where(x => x.ProductId == ctx.EntityId);
        // The location filter key is "location", not "locationId".
        int? locF = StudioMath.Int(ctx.Filter, "location");
        if (locF is not null) q = q.Where(x => x.LocationId == locF);
        // ItemType from the criteria is used as a product category; blank means every category.
        var category = ctx.Criteria.ItemType;
        if (!string.IsNullOrWhiteSpace(category)) q = q.Where(x => x.Product != null && x.Product.Category == category);
        // Quantities are rounded to four places in the query. A variant's parent is shown as "Name
        // - SKU", with "-" for a missing SKU.
        var levels = await q.Select(x => new
        {
            Name = x.Product!.Name ?? "",
            Sku = x.Product.ItemCode,
            ParentName = x.Product.MasterProduct != null ? (string?)x.Product.MasterProduct.Name : null,
            ParentSku = x.Product.MasterProduct != null ? x.Product.MasterProduct.ItemCode : null,
            LocationName = x.Location!.Name ?? "",
            StockDecimal = Math.Round(x.Quantity, 4),
            MinDecimal = x.MinStock.HasValue ? Math.Round(x.MinStock.Value, 4) : (decimal?)null,
            x.Product.Category
        }).ToListAsync(ctx.Ct);
        // Missing SKU or category shows as "-", and products without a master get no parent text.
        return levels.Select(x => new CatalogueRow(x.Name, x.Sku ?? "-", x.Category ?? "-",
            x.ParentName is null ? null : $"{x.ParentName} - {x.ParentSku ?? "-"}",
            x.LocationName, x.StockDecimal, x.MinDecimal)).ToList();
    }

    /// <summary>
    /// Active products only, optionally a single product by entity id and narrowed by the same
    /// category rule as the stock page.
    /// </summary>
    private static async Task<List<CatalogueRow>> CatalogueProducts(StudioLoadContext ctx)
    {
        var q = ctx.Db.Products.AsNoTracking().Where(p => p.IsActive);
        if (ctx.EntityId > 0) q = q.Where(p => p.Id == ctx.EntityId);
        var category = ctx.Criteria.ItemType;
        if (!string.IsNullOrWhiteSpace(category)) q = q.Where(p => p.Category == category);
        var products = await q.Select(p => new
        {
            Name = p.Name ?? "",
            Sku = p.ItemCode,
            p.Category,
            ParentName = p.MasterProduct != null ? (string?)p.MasterProduct.Name : null,
            ParentSku = p.MasterProduct != null ? p.MasterProduct.ItemCode : null,
            PriceDecimal = p.Price
        }).ToListAsync(ctx.Ct);
        // Rows carry name, SKU, category and parent label only, with the same "-" fallbacks as the
        // stock page.
        return products.Select(p => new CatalogueRow(p.Name, p.Sku ?? "-", p.Category ?? "-",
            p.ParentName is null ? null : $"{p.ParentName} - {p.ParentSku ?? "-"}")).ToList();
    }


    /// <summary>
    /// Turns underscores into spaces and inserts a space before each capital that follows a letter,
    /// so "FooBar_baz" becomes "Foo Bar baz"; a null input yields an empty string.
    /// </summary>
    private static string Humanize(string value)
        => System.Text.RegularExpressions.Regex.Replace((value ?? "").Replace("_", " "), "(?<=\\p{L})(?=\\p{Lu})", " ");
}
