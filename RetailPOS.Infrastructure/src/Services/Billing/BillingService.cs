using System.Globalization;

using Microsoft.EntityFrameworkCore;

using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// Customer billing. The <see cref="BillingEngine"/> works out what to bill; this class stores
/// the design, keeps bills and draws them into a PDF, page images or a spreadsheet.
/// </summary>
public class BillingService : IBillingService
{
    /// <summary>
    /// How many saved versions of a design to keep, the current one included.
    /// Trimmed when a new one is saved, so the history needs no background work.
    /// </summary>
    public const int KeepVersions = 20;

    /// <summary>
    /// <c>DocumentNumbering.DocumentType</c> for a bill. Where the shop has set up its own
    /// numbering under this type, bill numbers follow it.
    /// </summary>
    public const string NumberingType = "CustomerBill";

    /// <summary>
    /// Longest design (as stored JSON) we accept, so a malformed request cannot be stored at
    /// unbounded size.
    /// </summary>
    private const int MaxDefinitionLength = 300_000;

    private readonly RetailPosDbContext _db;
    private readonly ICurrentUserAccessor _currentUser;
    private readonly INumberingService? _numbering;

    public BillingService(RetailPosDbContext db, ICurrentUserAccessor currentUser, INumberingService? numbering = null)
    {
        _db = db;
        _currentUser = currentUser;
        _numbering = numbering;
    }

    public BillingCatalogDto GetCatalog() => BillingCatalog.Dto();

    public IReadOnlyList<BillingTemplateDto> GetTemplates() => BillingTemplates.All();

    public async Task<IReadOnlyList<BillCustomerDto>> GetCustomersAsync(CancellationToken ct = default)
    {
        var rows = await _db.Customers.AsNoTracking()
            .Select(c => new
            {
                c.Id, c.Code, c.Name, c.ParentCustomerId, c.CustomerGroupId,
                Group = c.CustomerGroup == null ? null : c.CustomerGroup.Name,
                c.IsActive
            }).ToListAsync(ct);

        var names = rows.ToDictionary(r => r.Id, r => r.Name);
        var subs = rows.Where(r => r.ParentCustomerId != null)
            .GroupBy(r => r.ParentCustomerId!.Value)
            .ToDictionary(g => g.Key, g => g.Count());

        return rows
            .Select(r => new BillCustomerDto(
                r.Id, r.Code, r.Name, r.ParentCustomerId,
                r.ParentCustomerId == null ? null : names.GetValueOrDefault(r.ParentCustomerId.Value),
                r.CustomerGroupId, r.Group, subs.GetValueOrDefault(r.Id), r.IsActive))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<BillGroupDto>> GetGroupsAsync(CancellationToken ct = default)
    {
        var counts = await _db.Customers.AsNoTracking()
            .Where(c => c.CustomerGroupId != null)
            .GroupBy(c => c.CustomerGroupId!.Value)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, ct);

        var groups = await _db.CustomerGroups.AsNoTracking()
            .Select(g => new { g.Id, g.Name })
            .ToListAsync(ct);

        return groups.Select(g => new BillGroupDto(g.Id, g.Name, counts.GetValueOrDefault(g.Id)))
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Find a customer group by name, creating it on first use.
    ///
    /// Filters are described by id (see <see cref="BillRequestDto"/>), so this is the one place
    /// that turns a group name into an id.
    ///
    /// Matching ignores case and surrounding space: "VIP" and "vip" are one group, not two spellings
    /// of it drifting apart over a month of use.
    /// </summary>
    public async Task<int> EnsureGroupAsync(string name, CancellationToken ct = default)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Give the customer group a name.");
        // An over-long name is cut to 100 characters rather than rejected, so two names that share
        // their first 100 characters resolve to the same group.
        if (name.Length > 100)                          // CustomerGroup.Name is StringLength(100)
            name = name[..100];

        // Query-filter aware, deliberately: a soft-deleted row does not block creating a fresh one.
        var existing = (await _db.CustomerGroups.ToListAsync(ct))
            .FirstOrDefault(g => string.Equals(g.Name.Trim(), name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null) return existing.Id;

        var group = new CustomerGroup { Name = name };
        _db.CustomerGroups.Add(group);
        await _db.SaveChangesAsync(ct);
        return group.Id;
    }

    /// <summary>Dropdown lists for the bill's filters.</summary>
    public async Task<BillFilterOptionsDto> GetFilterOptionsAsync(CancellationToken ct = default)
    {
        var products = await _db.Products.AsNoTracking()
            .OrderBy(p => p.Name)
            .Select(p => new BillOptionDto(p.Id, p.Code + " - " + p.Name))
            .ToListAsync(ct);

        var categories = await _db.Categories.AsNoTracking()
            .OrderBy(c => c.Name)
            .Select(c => new BillOptionDto(c.Id, c.Name))
            .ToListAsync(ct);

        var warehouses = await _db.Warehouses.AsNoTracking()
            .OrderBy(w => w.Name)
            .Select(w => new BillOptionDto(w.Id, w.Name))
            .ToListAsync(ct);

        return new BillFilterOptionsDto(products, categories, warehouses);
    }

    public async Task<BillDocumentDto> BuildAsync(BillRequestDto request, CancellationToken ct = default)
    {
        var bill = await new BillingEngine(_db, ct).BuildAsync(request, null);
        var overlaps = await FindOverlapsAsync(request, ct);
        // The overlap warning goes first so it comes ahead of any warnings the engine produced.
        if (overlaps.Count > 0)
            bill.Warnings.Insert(0,
                "Already billed for part of this period: " +
                string.Join(", ", overlaps.Select(o => $"{o.BillNo} ({o.PeriodFrom:dd-MM-yyyy} - {o.PeriodTo:dd-MM-yyyy})")) + ".");
        return bill;
    }

    /// <summary>
    /// Live bills whose period touches <paramref name="request"/>'s for the same customer scope.
    /// </summary>
    /// <remarks>
    /// Overlap alone does not make a duplicate: two bills can both cover 1-31 January and be for
    /// entirely different customers. So the customers have to overlap too, using the same scope the
    /// engine resolves for the request (a head account bills with its sub-accounts).
    ///
    /// The period test is two-ended (`b.PeriodFrom &lt;= to &amp;&amp; b.PeriodTo &gt;= from`), so a range
    /// entirely inside another counts, and two periods that only share an edge day count as overlapping.
    /// </remarks>
    public async Task<IReadOnlyList<CustomerBillSummaryDto>> FindOverlapsAsync(BillRequestDto request, CancellationToken ct = default)
    {
        // Only the resolved customers are used. The second value is discarded.
        var (parties, _, _, _) = await new BillingEngine(_db, ct).ResolvePartiesAsync(request.Party);
        var ids = parties.Select(p => p.Id).ToHashSet();

        // Only the dates are compared; any time part of the request is dropped.
        var from = request.From.Date;
        var to = request.To.Date;

        var live = await _db.CustomerBills.AsNoTracking()
            .Where(b => b.Status == CustomerBillStatus.Issued && b.PeriodFrom <= to && b.PeriodTo >= from)
            .ToListAsync(ct);

        var overlapping = live.Where(b => BillingService.ParseIds(b.CustomerIds).Overlaps(ids)).ToList();

        // Served as summaries, not the stored rows, so the caller also sees each bill's payment state.
        return await SummariesAsync(overlapping, ct);
    }

    public async Task<BillIssueResultDto> IssueAsync(BillRequestDto request, bool allowOverlap, CancellationToken ct = default)
    {
        var def = request.Definition ?? new BillingDefinition();
        var engine = new BillingEngine(_db, ct);

        var preview = await engine.BuildAsync(request, null);
        // Issuing is refused only when the preview shows no documents, no amount due and no
        // receipts all at once.
        if (preview.Summary.Documents == 0 && preview.Summary.AmountDue == 0 && preview.Summary.Receipts == 0)
            throw new InvalidOperationException("There is nothing to bill for this period.");

        if (!allowOverlap)
        {
            var overlaps = await FindOverlapsAsync(request, ct);
            if (overlaps.Count > 0)
                throw new BillOverlapException(overlaps);
        }

        // Allocate a number per save attempt, not once up front. Two issues can read the same highest
        // number and collide on the unique bill number; a lost race drops the failed insert and
        // retries with a fresh number, so it only costs a gap in the sequence.
        const int MaxAttempts = 3;
        for (var attempt = 0; ; attempt++)
        {
            // The year in the number comes from the requested bill date, or from today when none
            // is given.
            var billNo = await NextNumberAsync(def.NumberPrefix, (request.BillDate ?? DateTime.Today).Year, ct);

            // Built again under its number, so the number is on the bill itself.
            var bill = await engine.BuildAsync(request, billNo);

            // The saved bill is a snapshot, frozen at what was printed. The stored copy leaves out the
            // shop logo and the build-time warnings.
            var stored = BillingFiles.DeserializeBill(BillingFiles.SerializeBill(bill));
            stored.Shop = stored.Shop with { Logo = null };
            stored.Warnings.Clear();

            var designName = request.DesignId is { } designId
                ? await _db.BillingDesigns.AsNoTracking().Where(d => d.Id == designId).Select(d => d.Name).FirstOrDefaultAsync(ct) ?? def.Name
                : def.Name;

            var entity = new CustomerBill
            {
                BillNo = billNo,
                BillDate = bill.BillDate,
                DueDate = bill.DueDate,
                PeriodFrom = bill.PeriodFrom,
                PeriodTo = bill.PeriodTo,
                Scope = bill.Scope,
                CustomerId = bill.CustomerId,
                CustomerGroupId = bill.GroupId,
                BilledTo = Trim(bill.BilledTo, 150),
                CustomerIds = "," + string.Join(",", bill.CustomerIds) + ",",
                BillingDesignId = request.DesignId,
                DesignName = Trim(string.IsNullOrWhiteSpace(designName) ? "Bill" : designName, 150),
                OpeningBalance = bill.Summary.OpeningBalance,
                Charges = bill.Summary.Charges,
                PaidAtSale = bill.Summary.PaidAtSale,
                Receipts = bill.Summary.Receipts,
                Returns = bill.Summary.Returns,
                ClosingBalance = bill.Summary.ClosingBalance,
                AmountDue = bill.Summary.AmountDue,
                Documents = bill.Summary.Documents,
                Status = CustomerBillStatus.Issued,
                Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : Trim(request.Notes, 500),
                SnapshotJson = BillingFiles.SerializeBill(stored)
            };

            _db.CustomerBills.Add(entity);
            try
            {
                await _db.SaveChangesAsync(ct);
                return new BillIssueResultDto(entity.Id, billNo, bill);
            }
            catch (DbUpdateException) when (attempt < MaxAttempts - 1)
            {
                // Lost the race for the number. Clear the failed insert and take a new number.
                _db.Entry(entity).State = EntityState.Detached;
            }
        }
    }

    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// The next number, under the shop's configured numbering where there is one.
    ///
    /// When numbering for bills is set up and enabled, it issues the number. Otherwise the number
    /// is the prefix, the year and the next four-digit sequence after the highest one already used.
    /// </summary>
    private async Task<string> NextNumberAsync(string prefix, int year, CancellationToken ct)
    {
        if (_numbering is not null)
        {
            var configured = await _numbering.GetFormatAsync(NumberingType, ct);
            if (configured?.IsEnabled == true)
                return await _numbering.GenerateAndConsumeNextNumberAsync(NumberingType, ct);
        }

        prefix = string.IsNullOrWhiteSpace(prefix) ? "BILL-" : prefix.Trim();
        if (prefix.Length > KeepVersions) prefix = prefix[..KeepVersions];

        var stem = prefix + year.ToString(CultureInfo.InvariantCulture) + "-";
        var highest = (await _db.CustomerBills.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.BillNo.StartsWith(stem))
            .Select(b => b.BillNo).ToListAsync(ct))
            .Select(n => int.TryParse(n[stem.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .DefaultIfEmpty(0).Max();

        // If the highest used suffix under the stem is 0041, this returns the stem plus 0042. With
        // no matching bill it starts at 0001. Past 9999 the suffix simply grows to five digits.
        return stem + (highest + 1).ToString("0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Empty entries, unparseable parts and non-positive values are dropped, so ",3,,x,7," yields
    /// {3, 7} and an empty string yields an empty set.
    /// </summary>
    private static HashSet<int> ParseIds(string ids) =>
        ids.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .Where(v => v > 0).ToHashSet();

    // --- Issued bills --------------------------------------------------------

    public async Task<IReadOnlyList<CustomerBillSummaryDto>> ListBillsAsync(BillListFilterDto filter, CancellationToken ct = default)
    {
        IQueryable<CustomerBill> q = _db.CustomerBills.AsNoTracking();
        if (filter.From is { } f) q = q.Where(b => b.BillDate >= f.Date);
        // The upper bound is the start of the next day, exclusive, so bills at any time on the To
        // day are included.
        if (filter.To is { } t) { var end = t.Date.AddDays(1); q = q.Where(b => b.BillDate < end); }
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var s = filter.Search.Trim();
            q = q.Where(b => b.BillNo.Contains(s) || b.BilledTo.Contains(s));
        }
        if (filter.CustomerId is { } cid)
        {
            // The comma-wrapped token relies on the ",id," storage format written at issue.
            // Searching for the bare digits would also match longer ids that contain them.
            var token = "," + cid.ToString(CultureInfo.InvariantCulture) + ",";
            q = q.Where(b => b.CustomerIds.Contains(token));
        }

        // Cap the working set: the list view shows recent bills, not an archive.
        var bills = await q.OrderByDescending(b => b.BillDate).ThenByDescending(b => b.Id).Take(2000).ToListAsync(ct);
        var summaries = await SummariesAsync(bills, ct);

        // The state filter is applied after, because the state is worked out from payments rather
        // than stored - filtering on a column would miss a bill the customer has since paid off.
        return filter.State is { } state ? summaries.Where(b => b.State == state).ToList() : summaries;
    }

    /// <summary>
    /// Work out what each stored bill is worth back to the screen: has anything been paid against
    /// it, and has the date it was due gone past.
    /// </summary>
    /// <remarks>
    /// One pass over payments and refunds from the day after the earliest live bill's period end,
    /// then summed per bill in memory - not a query per bill.
    /// </remarks>
    private async Task<List<CustomerBillSummaryDto>> SummariesAsync(List<CustomerBill> bills, CancellationToken ct)
    {
        var today = DateTime.Today;
        var live = bills.Where(b => b.Status == CustomerBillStatus.Issued).ToList();

        // A payment or refund counts towards a bill when it falls after that bill's period, so
        // everything after the earliest live bill's period end is read once.
        var credits = new List<(int CustomerId, DateTime Date, decimal Amount)>();
        if (live.Count > 0)
        {
            // Everything a live bill could count is dated on or after this day, so one lower bound
            // covers every bill in the list.
            var since = live.Min(b => b.PeriodTo).AddDays(1);

            // Everyone named on a live bill.
            var named = live.SelectMany(b => ParseIds(b.CustomerIds)).Distinct().ToList();

            // Batch `named` to keep each query well below SQL Server's 2,100-parameter limit.
            const int BatchSize = 500;
            for (var off = 0; off < named.Count; off += BatchSize)
            {
                var batch = named.Skip(off).Take(BatchSize).ToList();
                var batchPayments = await _db.CustomerPayments.AsNoTracking()
                    .Where(p => batch.Contains(p.CustomerId) && p.PaymentDate >= since)
                    .Select(p => new { p.CustomerId, p.PaymentDate, p.Amount })
                    .ToListAsync(ct);
                credits.AddRange(batchPayments.Select(p => (p.CustomerId, p.PaymentDate, p.Amount)));

                // An approved refund paid back to the customer is money that left the shop and
                // settles the balance the same as a receipt does.
                var batchRefunds = await _db.SalesReturns.AsNoTracking()
                    .Where(r => batch.Contains(r.CustomerId)
                        && r.RefundMode == RefundMode.CustomerCredit
                        && r.ApprovalStatus == ApprovalStatus.Approved
                        && r.ReturnDate >= since)
                    .Select(r => new { r.CustomerId, r.ReturnDate, r.RefundAmount })
                    .ToListAsync(ct);
                credits.AddRange(batchRefunds.Select(r => (r.CustomerId, r.ReturnDate, r.RefundAmount)));
            }
        }

        return bills.Select(b =>
        {
            // A cancelled bill reports nothing applied and nothing left, whatever was paid
            // afterwards. It also adds no customers to the credit lookup above.
            if (b.Status == CustomerBillStatus.Cancelled)
                return new CustomerBillSummaryDto(
                    b.Id, b.BillNo, b.BillDate, b.DueDate, b.PeriodFrom, b.PeriodTo, b.Scope, b.BilledTo,
                    b.DesignName, b.AmountDue, 0, 0, BillPaymentState.Cancelled, b.Documents, b.CancelReason);

            var ids = BillingService.ParseIds(b.CustomerIds);
            var end = b.PeriodTo.Date.AddDays(1);
            // Only credits dated on or after the day following this bill's period end are counted.
            // That cut-off is never earlier than `since`, so the credits loaded above always cover
            // it.
            var paid = credits.Where(c => ids.Contains(c.Item1) && c.Item2 >= end).Sum(c => c.Item3);

            // Only a positive amount due can be settled.
            var txValue = Math.Max(0, b.AmountDue);
            var applied = Math.Min(txValue, paid);
            var left = txValue - applied;

            // Settled means the balance the bill was issued on has now been received. A bill
            // issued with nothing outstanding counts as settled.
            BillPaymentState state;
            // A remainder of up to 0.005 is treated as settled, so rounding leftovers below half a
            // cent do not keep a bill open. Overdue is checked before Partial, so a part-paid bill
            // past its due date shows as Overdue.
            if (!(left <= 0.005m)) { state = b.DueDate.Date < today ? BillPaymentState.Overdue : applied > 0 ? BillPaymentState.PartPaid : BillPaymentState.Unpaid; }
            else { state = BillPaymentState.Paid; }
            return new CustomerBillSummaryDto(
                b.Id, b.BillNo, b.BillDate, b.DueDate, b.PeriodFrom, b.PeriodTo, b.Scope, b.BilledTo,
                b.DesignName, b.AmountDue, applied, left, state, b.Documents, b.CancelReason);
        }).ToList();
    }

    public async Task<BillDocumentDto?> GetBillAsync(int id, CancellationToken ct = default)
    {
        // `AsNoTracking`: the stamp set below belongs only to the copy returned, never to the
        // stored snapshot.
        var row = await _db.CustomerBills.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row is null) return null;

        var doc = BillingFiles.DeserializeBill(row.SnapshotJson);
        // The single row goes through the same state logic as the list, so a bill shows the same
        // state in both places.
        var state = (await SummariesAsync([row], ct))[0].State;

        // The stamp is worked out on each read from the bill's current state rather than kept in the
        // stored snapshot, which would go stale the day a payment lands after issue.
        doc.Stamp = state switch
        {
            BillPaymentState.Paid when doc.Page.PaidStamp => doc.Words.GetValueOrDefault("Paid", "PAID"),
            BillPaymentState.Cancelled => doc.Words.GetValueOrDefault("Cancelled", "CANCELLED"),
            _ => null
        };
        return doc;
    }

    public async Task CancelBillAsync(int id, string reason, CancellationToken ct = default)
    {
        reason = (reason ?? "").Trim();
        if (reason.Length == 0) throw new InvalidOperationException("Say why the bill is cancelled.");

        var row = await _db.CustomerBills.FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException("That bill no longer exists.");
        // Cancelling an already cancelled bill does nothing and keeps the original reason and
        // time.
        if (row.Status == CustomerBillStatus.Cancelled) return;

        row.Status = CustomerBillStatus.Cancelled;
        row.CancelReason = Trim(reason, 300);
        // The cancel time is local server time, whereas design versions are stamped in UTC.
        row.CancelledAt = DateTime.Now;
        await _db.SaveChangesAsync(ct);
    }

    // --- Bill run -------------------------------------------------------------

    public async Task<IReadOnlyList<BillRunCandidateDto>> GetRunCandidatesAsync(DateTime from, DateTime to, bool byHeadAccount, int? groupId, CancellationToken ct = default)
    {
        var fromDay = from.Date;
        var end = to.Date.AddDays(1);

        var prototypes = await _db.Customers.AsNoTracking()
            .Select(c => new
            {
                c.Id, c.Code, c.Name, c.ParentCustomerId, c.CustomerGroupId, c.OpeningBalance,
                c.Type
            })
            .ToListAsync(ct);

        // Aggregates are grouped in the database and keyed by customer id.
        var inPeriod = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate >= fromDay && s.InvoiceDate < end)
            .GroupBy(s => s.CustomerId)
            .Select(g => new { g.Key, Count = g.Count(), Net = g.Sum(s => s.NetTotal) })
            .ToDictionaryAsync(g => g.Key, ct);

        var balance = prototypes.ToDictionary(c => c.Id, c => c.OpeningBalance);
        var charges = await _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate < end)
            .GroupBy(s => s.CustomerId)
            .Select(g => new { g.Key, Due = g.Sum(s => s.NetTotal - (s.AmountPaid - s.ChangeGiven)) })
            .ToListAsync(ct);
        // Balances exist only for loaded customers. Sales, payments and refunds for any other
        // customer id are ignored rather than added as new entries.
        foreach (var r in charges) if (balance.ContainsKey(r.Key)) balance[r.Key] += r.Due;

        var received = await _db.CustomerPayments.AsNoTracking()
            .Where(p => p.PaymentDate < end)
            .GroupBy(p => p.CustomerId)
            .Select(g => new { g.Key, Sum = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        foreach (var r in received) if (balance.ContainsKey(r.Key)) balance[r.Key] -= r.Sum;
        var returned = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.RefundMode == RefundMode.CustomerCredit
                     && r.ApprovalStatus == ApprovalStatus.Approved
                     && r.ReturnDate < end)
            .GroupBy(r => r.CustomerId)
            .Select(g => new { g.Key, Sum = g.Sum(x => x.RefundAmount) })
            .ToListAsync(ct);
        foreach (var r in returned) if (balance.ContainsKey(r.Key)) balance[r.Key] -= r.Sum;

        // The latest live bill number naming each customer.
        Dictionary<int, string> alreadyBilled;
        {
            var billTokens = await _db.CustomerBills.AsNoTracking()
                .Where(b => b.Status == CustomerBillStatus.Issued)
                .OrderBy(b => b.BillDate).ThenBy(b => b.Id)
                .Select(b => new { b.BillNo, b.CustomerIds })
                .ToListAsync(ct);
            alreadyBilled = new();
            foreach (var row in billTokens)
                foreach (var id in ParseIds(row.CustomerIds)) alreadyBilled[id] = row.BillNo;
        }

        var children = prototypes.Where(c => c.ParentCustomerId != null).ToLookup(c => c.ParentCustomerId!.Value, c => c.Id);

        // Open accounts only (no cash customers), within the chosen group if there is one.
        var pool = prototypes.Where(c => c.Type != CustomerAccountType.CashCustomer
            && (groupId == null || c.CustomerGroupId == groupId));

        // By head account: a head bills with all its descendants, so drop a sub-account whose
        // parent is a known customer.
        if (byHeadAccount)
        {
            var known = prototypes.Select(c => c.Id).ToHashSet();
            // A sub-account is dropped only when its parent is a known customer. One whose parent
            // id points to no loaded customer stays in the pool and is billed as its own head.
            pool = pool.Where(c => c.ParentCustomerId == null || !known.Contains(c.ParentCustomerId.Value));
        }

        // The account and all its descendants.
        List<int> Covered(int id)
        {
            var list = new List<int> { id };
            var seen = new HashSet<int> { id };
            // This is a breadth-first walk that grows the list as it reads it. The seen set stops
            // a parent loop in the data from repeating forever and counts each account once.
            for (var i = 0; i < list.Count; i++)
                foreach (var child in children[list[i]])
                    if (seen.Add(child)) list.Add(child);
            return list;
        }

        var result = new List<BillRunCandidateDto>();
        foreach (var c in pool)
        {
            var run = byHeadAccount ? Covered(c.Id) : new List<int> { c.Id };
            var covered = run.Sum(id => inPeriod.TryGetValue(id, out var p) ? p.Count : 0);
            var covAmt = run.Sum(id => inPeriod.TryGetValue(id, out var p) ? p.Net : 0m);
            var setBal = run.Sum(id => balance.GetValueOrDefault(id));

            // An account with nothing in the period and nothing to collect is not worth billing.
            if (covered == 0 && Math.Abs(setBal) < 0.005m) continue;

            result.Add(new BillRunCandidateDto(
                c.Id, c.Code, c.Name, run.Count - 1, covered, covAmt, setBal,
                alreadyBilled.GetValueOrDefault(c.Id)));
        }

        return result.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // --- Designs --------------------------------------------------------------

    public async Task<IReadOnlyList<BillingDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default)
    {
        var designs = await _db.BillingDesigns.AsNoTracking().ToListAsync(ct);
        return designs
            // Default first: it is the one a blank bill opens with. The rest follow by name.
            .OrderByDescending(d => d.IsDefault).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => new BillingDesignSummaryDto(d.Id, d.Name, d.Description, d.IsDefault, d.CurrentVersion, d.ModifiedAt ?? d.CreatedAt))
            .ToList();
    }

    public async Task<BillingDesignDto?> GetDesignAsync(int id, CancellationToken ct = default)
    {
        var d = await _db.BillingDesigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (d is null) return null;

        var json = await _db.BillingDesignVersions.AsNoTracking()
            .Where(v => v.BillingDesignId == id && v.Version == d.CurrentVersion)
            .Select(v => v.DefinitionJson).FirstOrDefaultAsync(ct);
        return json is null ? null : new BillingDesignDto(d.Id, d.Name, d.IsDefault, d.CurrentVersion, BillingFiles.Deserialize(json));
    }

    /// <summary>
    /// The design a blank bill should open with, in full, or null where none has been chosen.
    /// </summary>
    public async Task<BillingDesignDto?> GetDefaultDesignAsync(CancellationToken ct = default)
    {
        var id = await _db.BillingDesigns.AsNoTracking()
            .Where(d => d.IsDefault).Select(d => (int?)d.Id).FirstOrDefaultAsync(ct);
        // With no design flagged default this returns null. If more than one is flagged, the one
        // the query returns first wins.
        return id is { } existing ? await GetDesignAsync(existing, ct) : null;
    }

    public async Task<int> SaveDesignAsync(int? id, string name, BillingDefinition definition, CancellationToken ct = default)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("Give the bill design a name.");
        // Unlike group names, an over-long design name is rejected rather than cut.
        if (name.Length > 150) throw new InvalidOperationException("A design name can be at most 150 characters.");

        definition.Name = name;
        var json = BillingFiles.Serialize(definition);
        if (json.Length > MaxDefinitionLength) throw new InvalidOperationException("The bill design is too large to save.");

        BillingDesign design;
        if (id is { } existing)
        {
            design = await _db.BillingDesigns.FirstOrDefaultAsync(d => d.Id == existing, ct)
                ?? throw new InvalidOperationException("That bill design no longer exists - it may have been deleted.");
        }
        else
        {
            // The first design saved becomes the default.
            design = new BillingDesign { IsDefault = !await _db.BillingDesigns.AnyAsync(ct) };
            _db.BillingDesigns.Add(design);
        }

        design.Name = name;
        // The description is cut to 500 characters rather than rejected. A null description stays
        // null.
        design.Description = definition.Description is { Length: > 500 } d ? d[..500] : definition.Description;
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The version number is bumped on every save, including restores, so each saved definition
        // gets its own version row.
        design.CurrentVersion += 1;
        // The design is saved first so that a new design has its generated Id before the version
        // row is written against it.
        await _db.SaveChangesAsync(ct);

        _db.BillingDesignVersions.Add(new BillingDesignVersion
        {
            BillingDesignId = design.Id,
            Version = design.CurrentVersion,
            DefinitionJson = json,
            SavedAt = DateTime.UtcNow,
            SavedByUserId = _currentUser.UserId
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Keep the latest KeepVersions versions per design.
        var cutoff = design.CurrentVersion - KeepVersions;
        var aged = await _db.BillingDesignVersions
            .Where(v => v.BillingDesignId == design.Id && v.Version <= cutoff).ToListAsync(ct);
        if (aged.Count > 0)
        {
            _db.BillingDesignVersions.RemoveRange(aged);
            await _db.SaveChangesAsync(ct);
        }

        return design.Id;
    }

    public async Task DeleteDesignAsync(int id, CancellationToken ct = default)
    {
        var d = await _db.BillingDesigns.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (d is null) return;
        _db.BillingDesigns.Remove(d);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetDefaultDesignAsync(int id, CancellationToken ct = default)
    {
        // Whole table, because "exactly one default" is a rule over the set: setting only the new
        // default's flag would leave the old one still flagged.
        var designs = await _db.BillingDesigns.ToListAsync(ct);
        // An unknown id is rejected before any flag changes, so the existing default stays in
        // place.
        if (!designs.Any(d => d.Id == id)) throw new InvalidOperationException("That bill design no longer exists - it may have been deleted.");

        foreach (var d in designs) d.IsDefault = d.Id == id;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<BillingDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
    {
        var versions = await _db.BillingDesignVersions.AsNoTracking()
            .Where(v => v.BillingDesignId == id)
            .OrderByDescending(v => v.Version)
            .Select(v => new { v.Version, v.SavedAt, v.SavedByUserId })
            .ToListAsync(ct);

        // Who saved each version, resolved for display. The lookup ignores query filters, so a user
        // the filters would hide (such as one since deactivated) still shows by name.
        var byRow = versions.Where(v => v.SavedByUserId != null).Select(v => v.SavedByUserId!.Value).Distinct().ToList();
        // Users whose SavedByUserId is null, or who cannot be found, show with no name.
        var names = await _db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => byRow.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return versions.Select(v =>
            new BillingDesignVersionDto(v.Version, v.SavedAt.ToLocalTime(),
                v.SavedByUserId is { } by && names.TryGetValue(by, out var n) ? n : null)).ToList();
    }

    public async Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
    {
        var design = await _db.BillingDesigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException("That bill design no longer exists - it may have been deleted.");

        var json = await _db.BillingDesignVersions.AsNoTracking()
            .Where(v => v.BillingDesignId == id && v.Version == version)
            .Select(v => v.DefinitionJson).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"Version {version} is no longer in this design's history.");

        // Restoring is a new save of the old content, so the design keeps a complete history and
        // the restore is itself undoable. The default flag is not part of the definition and is left as it is.
        await SaveDesignAsync(id, design.Name, BillingFiles.Deserialize(json), ct);
    }

    // --- Rendering ------------------------------------------------------------

    public byte[] RenderPdf(BillDocumentDto bill) => BillPdfRenderer.Pdf(bill);
    public IReadOnlyList<byte[]> RenderPages(BillDocumentDto bill, int dpi) => BillPdfRenderer.Images(bill, dpi);
    public byte[] RenderXlsx(BillDocumentDto bill) => BillXlsxWriter.Write(bill);
}
