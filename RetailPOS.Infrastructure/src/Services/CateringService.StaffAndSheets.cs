using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
    /// <summary>
    /// The wages still owed, derived from the assignments on events that were held.
    /// </summary>
#if LEGACY_DUPLICATE // another version; GetUnpaidWagesAsync of CateringService.UnpaidWages.cs fills CateringUnpaidWageDto
    public async Task<IReadOnlyList<CateringUnpaidWageDto>> GetUnpaidWagesAsync(
        int? staffId = null, CancellationToken ct = default)
    {
        // Zero-wage assignments are listed here, whereas the WagesOwed total in GetStaffAsync
        // keeps only those with Wage > 0.
        var q = _db.CateringEventStaff.AsNoTracking()
            .Include(a => a.Event).Include(a => a.Staff)
            .Where(a => a.WagePaymentId == null
                    && a.Event.Status != CateringEventStatus.Cancelled
                    && a.Event.Status != CateringEventStatus.Draft);
        if (staffId.HasValue) q = q.Where(a => a.StaffId == staffId.Value);
        var rows = await q.OrderBy(a => a.Event.EventDate).ThenBy(a => a.Staff.Name).ToListAsync(ct);
        return rows.Select(a => new CateringUnpaidWageDto
        {
            AssignmentId = a.Id, StaffId = a.StaffId, StaffName = a.Staff.Name,
            EventId = a.EventId, EventNo = a.Event.EventNo, EventName = a.Event.Name,
            EventDate = a.Event.EventDate, Role = a.Role, Wage = a.Wage,
        }).ToList();
    }
#endif

#if LEGACY_DUPLICATE // another data model (money accounts, expense postings); PayWagesAsync of CateringService.WagePayments.cs stands
    /// <summary>
    /// Pay a person for some of their unpaid events, as ONE expense posting.
    /// 'Cash' draws the till, otherwise a bank wallet is credited. Payment is
    /// partial by ASSIGNMENT - each one paid is marked with the payment.
    /// </summary>
    public async Task<CateringWagePaymentDto> PayWagesAsync(
        int staffId, IReadOnlyList<int> assignmentIds, string paymentMode,
        int? moneyAccountId, string? notes, int userId, CancellationToken ct = default)
    {
        var staff = await _db.CateringStaff.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == staffId, ct)
            ?? throw new InvalidOperationException("Staff member not found.");
        // This query is tracked because WagePaymentId is written back below. Ids that do not exist
        // are dropped without an error, and a repeated id loads its row only once.
        var rows = await _db.CateringEventStaff.Include(a => a.Event)
            .Where(a => assignmentIds.Contains(a.Id)).ToListAsync(ct);
        if (rows.Count == 0) throw new InvalidOperationException("Nothing was selected to pay.");

        decimal total = 0;
        var lines = new List<string>();
        foreach (var row in rows)
        {
            // Every row is checked before anything is written, so a single bad row rejects the
            // whole selection.
            if (row.StaffId != staffId)
                throw new InvalidOperationException("All the selected rows must be the same person.");
            if (row.WagePaymentId != null)
                throw new InvalidOperationException(row.Event.EventNo + " is already paid for " + staff.Name + ".");
            if (row.Event.Status is CateringEventStatus.Cancelled or CateringEventStatus.Draft)
                throw new InvalidOperationException(row.Event.EventNo + " has not been held.");
            // A zero or negative wage is skipped for the total and the notes line, but the row is
            // still validated above and still marked with the payment below.
            if (row.Wage <= 0) continue;
            total += row.Wage;
            lines.Add(row.Event.EventNo + " " + row.Event.Name);
        }
        if (total <= 0) throw new InvalidOperationException("There is nothing to pay - no wages on the selected events.");

        // A card pays into the shop's wallet - never the supplier 'Bank' account.
        var accounts = await _db.MoneyAccounts.AsNoTracking().Where(a => a.IsActive).ToListAsync(ct);
        MoneyAccount? account;
        // Cash ignores any account that was passed in, so both the payment and the expense posting
        // carry no account.
        if (paymentMode == PaymentModes.Cash)
        {
            account = null;
            moneyAccountId = null;
        }
        else if (moneyAccountId != null)
        {
            // The given id must belong to an active account of kind BankWallet, otherwise the
            // payment is refused.
            account = accounts.FirstOrDefault(a =>
                a.Id == moneyAccountId.Value && a.Kind == MoneyAccountKind.BankWallet);
            if (account == null) throw new InvalidOperationException("Choose an active bank wallet.");
            if (account.PartnerType != null || account.PartnerId != null)
                throw new InvalidOperationException("Wage cards pay into the shop's own wallet, not a supplier account.");
        }
        else
        {
            // With no account chosen, the first account that AccountScopeFilter.ForCard returns is
            // used, and its id is stored on the payment and the posting.
            account = AccountScopeFilter.ForCard(accounts).FirstOrDefault()
                ?? throw new InvalidOperationException("No bank wallet is set up.");
            moneyAccountId = account.Id;
        }

        int day;
        // The payout day is read before anything is saved, so a failure here leaves no payment
        // behind. The error is rethrown with its message only.
        try { day = await PayoutDays.CurrentDayAsync(_db, ct); }
        catch (InvalidOperationException ex) { throw new InvalidOperationException(ex.Message); }

        var payment = new CateringWagePayment
        {
            StaffId = staffId, StaffName = staff.Name,
            PaymentMode = paymentMode, MoneyAccountId = moneyAccountId,
            Total = total,
            Notes = Opt(notes) ?? "Wages: " + string.Join("; ", lines),
        };
        _db.CateringWagePayments.Add(payment);
        await _db.SaveChangesAsync(ct);
        // The payment row is saved first because its Id only exists after the database assigns it,
        // and every selected assignment is then stamped with that Id. The loop covers all loaded
        // rows, so zero-wage assignments are marked as paid by this payment too, even though they
        // added nothing to the total.
        foreach (var row in rows) row.WagePaymentId = payment.Id;
        await _db.SaveChangesAsync(ct);

        // The expense is posted only after both saves have run. It carries the payment Id as its
        // SourceCode.
        await _expensePostings.PostAsync(new ExpenseCommand
        {
            PayoutDay = day,
            At = payment.PaidAt == default ? DateTime.UtcNow : payment.PaidAt,
            Category = ExpenseCategories.Wages, PaymentMode = paymentMode,
            MoneyAccountId = moneyAccountId, Amount = total,
            Note = payment.Notes,
            Source = ExpenseSources.CateringWages, SourceCode = payment.Id.ToString(),
        }, ct);
        return new() { StaffId = staffId, StaffName = staff.Name, Total = total,
                       PaymentMode = paymentMode, PaidAt = payment.PaidAt };
    }
#endif

#if LEGACY_DUPLICATE // another version; GetWagePaymentsAsync of CateringService.Lists.cs fills CateringWagePaymentDto
    public async Task<IReadOnlyList<CateringWagePaymentDto>> GetWagePaymentsAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // Both ends are whole days. A range from 1 Mar 14:00 to 3 Mar becomes PaidAt >= 1 Mar
        // 00:00 and < 4 Mar 00:00.
        var first = fromDate.Date; var limit = toDate.Date.AddDays(1);
        return await _db.CateringWagePayments.AsNoTracking()
            .Where(p => p.PaidAt >= first && p.PaidAt < limit)
            .OrderByDescending(p => p.PaidAt)
            .Select(p => new CateringWagePaymentDto
            {
                Id = p.Id, StaffId = p.StaffId, StaffName = p.StaffName,
                PaymentMode = p.PaymentMode, Total = p.Total,
                Notes = p.Notes, PaidAt = p.PaidAt,
            }).ToListAsync(ct);
    }
#endif

    /// <summary>Issued minus everything that came back, or was written off.</summary>
    private static decimal Outstanding(CateringItemIssue i)
        => i.Issued - i.Returned - i.Broken - i.Missing;
    public async Task<IReadOnlyList<CateringHireItemDto>> GetHireItemsAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        // The set's query filters are dropped so that inactive items can be listed, and IsActive
        // is applied here instead.
        var q = _db.CateringHireItems.IgnoreQueryFilters().AsNoTracking();
        if (!includeInactive) q = q.Where(x => x.IsActive);
        var rows = await q.OrderBy(x => x.Name).ToListAsync(ct);
        // Out now: what open issues of live events still hold (issued less returned, broken, missing).
        var outNow = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.CancelledAt == null && i.Event.Status != CateringEventStatus.Cancelled)
            .GroupBy(i => i.ItemId)
            .Select(g => new { g.Key, Out = g.Sum(i => i.Issued - i.Returned - i.Broken - i.Missing) })
            .ToDictionaryAsync(x => x.Key, x => x.Out, ct);
        return rows.Select(x => new CateringHireItemDto(
            x.Id, x.Code, x.Name, x.NameLocal, x.Category, x.OwnedQty, x.ReplacementCost, x.IsActive,
            Math.Max(0m, outNow.GetValueOrDefault(x.Id)))).ToList();
    }

    /// <summary>
    /// Warnings for the events going out today - actionable, not an error.
    /// </summary>
    private async Task<IReadOnlyList<string>> ExtraAttentionAsync(
        DateTime today, CancellationToken ct)
    {
        var lines = new List<string>();
        // EventDate must equal today exactly, so a time part on either value drops the event.
        var events = await _db.CateringEvents.AsNoTracking()
            .Where(x => x.EventDate == today
                     && (x.Status == CateringEventStatus.Booked
                      || x.Status == CateringEventStatus.Loaded
                      || x.Status == CateringEventStatus.Dispatched))
            .Select(x => new { x.Id, x.EventNo })
            .ToListAsync(ct);
        if (events.Count == 0) return lines;
        var ids = events.Select(x => x.Id).ToList();

        // the vehicles going out with today's events
        var assigned = await _db.CateringEventVehicles.AsNoTracking()
            .Where(a => ids.Contains(a.EventId))
            .Join(_db.CateringVehicles.IgnoreQueryFilters().AsNoTracking(),
                  a => a.VehicleId, v => v.Id, (a, v) => new { a.EventId, v.RegistrationNo })
            .ToListAsync(ct);
        var byEvent = assigned.GroupBy(x => x.EventId).ToDictionary(g => g.Key,
            g => g.Select(x => "\"" + x.RegistrationNo + "\"").ToList());
        foreach (var ev in events)
        {
            // An event with no vehicles adds no line.
            if (!byEvent.TryGetValue(ev.Id, out var vehicles)) continue;
            foreach (var reg in vehicles)
                lines.Add("Event " + ev.EventNo + ": vehicle " + reg
                          + " is still showing its safety check - it goes out today.");
        }

#if LEGACY_DUPLICATE // another data model: hire agreements are a table this program does not have
        // an open hire agreement with no supplier to send an unreturned item to
        var open = await _db.CateringHireAgreements.AsNoTracking()
            .Where(h => h.IssuedAt != null && h.ReturnedAt == null
                     && ids.Contains(h.EventId) && h.ActionSupplierId == null)
            .ToListAsync(ct);
        // The ids filter limits agreements to events in this list, so each open agreement matches
        // one event.
        foreach (var h in open)
        {
            var ev = events.FirstOrDefault(e => e.Id == h.EventId);
            if (ev != null)
                lines.Add("Event " + ev.EventNo + ": a hire agreement comes due today and "
                          + "nowhere is set to send an unreturned item.");
        }

#endif
        return lines;
    }

    public async Task<CateringPrintFileDto> RenderPurchaseListAsync(
        DateTime fromDate, DateTime toDate, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
    {
        var lines = await GetPurchaseListAsync(fromDate, toDate, ct);
        var w = new Words(words);
        var money = await MoneyFormatAsync(shop, ct);
        var table = new CateringPrintRenderer.Section("", new[]
        {
            w.P("Ingredient", "Ingredient"), w.P("Unit", "Unit"),
            w.P("Required", "Needed"), w.P("InStock", "In stock"),
            w.P("ToBuy", "To buy"), w.P("Amount", "Amount"), w.P("Events", "Events")
        }, new float[] { 3.5f, 1.2f, 1.4f, 1.4f, 1.4f, 2f, 3f }, lines.Select(l =>
            (IReadOnlyList<string>)new[]
            {
                l.Name, l.UnitName, Qty(l.Required - l.Issued), Qty(l.OnHand),
                Qty(l.ToBuy), money(l.ToBuyCost), string.Join(", ", l.Events)
            }).ToList(), new[] { 2, 3, 4, 5 },
            w.P("NothingToBuy", "Nothing to buy for this period."));
        var doc = new CateringPrintRenderer.Doc(
            w.P("PurchaseList", "Purchase list"), null, new List<(string, string)>
            {
                (w.P("From", "From"), fromDate.ToString("dd MMM yyyy")),
                (w.P("To", "To"), toDate.ToString("dd MMM yyyy"))
            }, new[] { table },
            new List<(string, string, bool)>
            {
                (w.P("Total", "Total"), money(lines.Sum(l => l.ToBuyCost)), true)
            }, Array.Empty<string>(), null, Array.Empty<string>(), w.P("Page", "Page"));
        // The file name carries only the start date of the period.
        return CateringPrintRenderer.File(
            $"Purchase-list-{fromDate:yyyyMMdd}.pdf", doc, shop, language);
    }

    public async Task<CateringPrintFileDto> RenderEventSheetAsync(
        int eventId, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
    {
        var e = await GetEventAsync(eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        var res = await GetResourcesAsync(eventId, ct);
        var w = new Words(words);
        var info = EventInfo(e, w);
        // An untranslated status falls back to its raw name.
        info.Add((w.P("Status", "Status"), w["Catering.Status." + e.Status, e.Status]));
        if (e.DispatchedAt != null)
            info.Add((w.P("Dispatched", "Left at"), e.DispatchedAt.Value.ToString("dd MMM HH:mm")
                + (e.DispatchedBy == null ? "" : " - " + e.DispatchedBy)));

        var sections = new List<CateringPrintRenderer.Section>
        {
            MenuSection(e, w, language),
            new(w.P("Staff", "Staff"), new[]
            {
                w.P("Name", "Name"), w.P("Role", "Role"),
                w.P("Phone", "Phone"), w.P("Notes", "Notes")
            }, new float[] { 3f, 2f, 2f, 3f }, res.Staff.Select(s =>
                (IReadOnlyList<string>)new[] { s.Name, w["Catering.Role." + s.Role, s.Role],
                    s.Phone ?? "", s.Notes ?? "" }).ToList(), null,
                w.P("NoStaff", "No staff assigned yet.")),
            new(w.P("ItemsToLoad", "Items to load"), new[]
            {
                w.P("Item", "Item"), w.P("Category", "Category"),
                w.P("Planned", "Planned"), w.P("Issued", "Sent"),
                w.P("Returned", "Back"), w.P("BrokenMissing", "Broken / missing")
            }, new float[] { 3.5f, 2f, 1.4f, 1.4f, 1.4f, 2f }, res.Items.Select(i =>
                (IReadOnlyList<string>)new[]
                {
                    i.ItemName, w["Catering.ItemCategory." + i.Category, i.Category],
                    Qty(i.Planned), Qty(i.Issued), i.ReturnedAt == null ? "" : Qty(i.Returned),
                    i.Broken + i.Missing > 0 ? Qty(i.Broken + i.Missing) : ""
                }).ToList(), new[] { 2, 3, 4, 5 }, w.P("NoItems", "No items planned.")),
            new(w.P("Vehicles", "Vehicles"), new[]
            {
                w.P("Vehicle", "Vehicle"), w.P("Driver", "Driver"),
                w.P("Carries", "Carries"), w.P("Leaves", "Leaves")
            }, new float[] { 3f, 3f, 2f, 2f }, res.Vehicles.Select(v =>
                (IReadOnlyList<string>)new[]
                {
                    v.VehicleName + (v.RegistrationNo == null ? "" : " (" + v.RegistrationNo + ")"),
                    v.DriverName + " " + v.DriverPhone,
                    w["Catering.Purpose." + v.Purpose, v.Purpose],
                    v.DepartAt?.ToString("dd MMM HH:mm") ?? ""
                }).ToList(), null, w.P("NoVehicles", "No vehicles set.")),
            new(w.P("Checklist", "Checklist"), new[]
            {
                w.P("Stage", "Stage"), w.P("Task", "Task"), w.P("Done", "Done")
            }, new float[] { 2f, 6f, 1.5f }, res.Checklist.Select(c =>
                (IReadOnlyList<string>)new[]
                {
                    w["Catering.Stage." + c.Stage, c.Stage], c.Task,
                    c.IsDone ? "[x]" : "[  ]"
                }).ToList(), null, w.P("NoChecklist", "No checklist."))
        };
        var notes = new List<string>();
        // Kitchen notes come before general notes. Each line is trimmed, and blank lines are
        // dropped.
        if (!string.IsNullOrWhiteSpace(e.KitchenNotes))
            notes.AddRange(e.KitchenNotes.Split('\n').Select(s => s.Trim())
                .Where(s => s.Length > 0));
        if (!string.IsNullOrWhiteSpace(e.Notes))
            notes.AddRange(e.Notes.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
        var doc = new CateringPrintRenderer.Doc(
            w.P("EventSheet", "Event sheet / job card"), null, info, sections,
            Array.Empty<(string, string, bool)>(), notes,
            w.P("Instructions", "Instructions"),
            new[] { w.P("Supervisor", "Supervisor"), w.P("Chef", "Head cook"),
                    w.P("ClientSignature", "Client signature") },
            w.P("Page", "Page"));
        return CateringPrintRenderer.File("Event-sheet-" + e.EventNo + ".pdf", doc, shop, language);
    }

    /// <summary>
    /// A new event gets its checklist from the template in the settings, once.
    /// </summary>
    private async Task OnEventSavedAsync(int eventId, bool isNew, CancellationToken ct)
    {
        // Only a new event with no checklist rows yet is seeded, so saving again never duplicates
        // the list.
        if (!isNew || await _db.CateringChecklistItems.AnyAsync(c => c.EventId == eventId, ct)) return;
        var settings = await GetSettingsAsync(ct);
        var order = 0;
        foreach (var raw in settings.ChecklistTemplate.Split('\n').Select(s => s.Trim())
            .Where(s => s.Length > 0))
        {
            // "Stage | Task" - a line with no stage goes under "Site".
            var cut = raw.IndexOf('|');
            // The check is cut > 0, so only a '|' after at least one character splits the line.
            // "Kitchen | Pack knives" gives stage "Kitchen" and task "Pack knives". "Pack knives"
            // gives stage "Site". A line starting with '|' keeps the whole raw text as its task,
            // under "Site".
            var stage = cut > 0 ? raw[..cut].Trim() : "Site";
            var task = cut > 0 ? raw[(cut + 1)..].Trim() : raw;
            // A line such as "Kitchen |" has an empty task and adds nothing.
            if (task.Length == 0) continue;
            _db.CateringChecklistItems.Add(new CateringChecklistItem
            {
                EventId = eventId, Stage = stage.Length > 30 ? stage[..30] : stage,
                Task = task.Length > 200 ? task[..200] : task,
                SortOrder = order++
            });
        }
        await _db.SaveChangesAsync(ct);
    }

#if LEGACY_DUPLICATE // another data model (item suppliers and staff); OpenItemsAsync of CateringService.ItemIssues.cs does the job
    /// <summary>
    /// Every issued item of an event that is not yet fully accounted for, and
    /// who still has it - the venue inventory, a supplier, or a staff member.
    /// </summary>
    private async Task<List<string>> ItemsStillOutAsync(int eventId, CancellationToken ct)
    {
        var rows = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.EventId == eventId && !i.CancelledAt.HasValue)
            .ToListAsync(ct);
        var stillOut = new List<string>();
        foreach (var i in rows)
        {
            // Lines that are fully accounted for, or over-returned, are skipped.
            var open = Outstanding(i);
            if (open <= 0) continue;
            string who;
            // A supplier takes precedence over a staff member. With neither, the item is with the
            // venue.
            if (i.SupplierId.HasValue)
            {
                var s = await _db.Suppliers.AsNoTracking()
                    .Where(x => x.Id == i.SupplierId).Select(x => x.Name).FirstOrDefaultAsync(ct);
                who = "the " + (s ?? "supplier");
            }
            else if (i.StaffId.HasValue)
            {
                var s = await _db.CateringStaff.AsNoTracking()
                    .Where(x => x.Id == i.StaffId).Select(x => x.Name).FirstOrDefaultAsync(ct);
                who = "" + (s ?? "a staff member");
            }
            else who = "the venue inventory";
            stillOut.Add(CateringCost.Fmt(open) + " of #" + i.ItemId + (i.ItemName == null ? "" : " " + i.ItemName)
                     + " is still with " + who);
        }
        return stillOut;
    }
#endif

    // ── event resources ──────────────────────────────────────────────────
    // The running costs of an event - the people, and the equipment that goes
    // out with it.

#if LEGACY_DUPLICATE // another data model (equipment returns, daily costs); GetEventCostTotalsAsync of CateringService.EventCostTotals.cs does the job
    /// <summary>
    /// What an event's people, hired equipment and bought items cost, computed
    /// on the fly. Equipment with no daily cost is the venue's own and adds
    /// nothing; hire is charged for each day it is held.
    /// </summary>
    private async Task<(decimal Wages, decimal Hire, decimal Spend)> ResourceCostsAsync(
        int eventId, CancellationToken ct)
    {
        var ev = await _db.CateringEvents.AsNoTracking()
            .Where(e => e.Id == eventId).Select(e => new { e.EventDate, e.Status })
            .FirstOrDefaultAsync(ct);
        // An unknown event costs zero instead of raising an error.
        if (ev == null) return (0, 0, 0);

        // Every assignment's wage is summed here, whether it has been paid or not.
        var staffWage = await _db.CateringEventStaff.AsNoTracking()
            .Where(a => a.EventId == eventId).Select(a => a.Wage).SumAsync(ct);

        var issues = await _db.CateringItemIssues.AsNoTracking()
            .Where(i => i.EventId == eventId && !i.CancelledAt.HasValue)
            .Select(i => new { i.ItemId, i.StaffId, i.Issued, i.Source, i.UnitCost })
            .ToListAsync(ct);
        // Hire days default to 1 and are only extended once the status has reached Dispatched,
        // which relies on the enum order of CateringEventStatus.
        int day = 1; // the hire is owed for the days it is held
        if (ev.Status >= CateringEventStatus.Dispatched)
        {
            var done = await _db.CateringEquipmentReturns.AsNoTracking()
                .Where(r => r.EventId == eventId).Select(r => r.ReceivedAt).ToListAsync(ct);
            // The days run from the event date to the latest return, inclusive, with a minimum of
            // 1. For example, with the event on 10 Jun and the last return on 12 Jun 09:00,
            // TotalDays is 2.375, which truncates to 2, plus 1 gives 3 days. A return dated before
            // the event still counts as 1 day.
            if (done.Count > 0) day = Math.Max(1, (int)(done.Max() - ev.EventDate).TotalDays + 1);
        }
        var itemIds = issues.Where(i => i.ItemId != null).Select(i => i.ItemId!.Value).Distinct().ToList();
        // The query is skipped when no issue has an item.
        var items = itemIds.Count == 0 ? new() : await _db.CateringHireItems.AsNoTracking()
            .Where(h => itemIds.Contains(h.Id)).ToDictionaryAsync(h => h.Id, ct);

        decimal hire = 0, spend = 0;
        foreach (var i in issues)
        {
            // Bought items are Issued × UnitCost, with no days applied.
            if (i.Source == "Bought") { spend += i.Issued * i.UnitCost; continue; }
            // A staff issue with no cost falls back to the person's daily wage.
            if (i.StaffId != null && i.Source == "Staff")
            {
                if (i.UnitCost == 0) staffWage +=
                    await _db.CateringStaff.AsNoTracking().Where(s => s.Id == i.StaffId)
                        .Select(s => s.DailyWage).FirstOrDefaultAsync(ct);
                continue;
            }
            // Issues whose item is missing or not found add no hire.
            if (i.ItemId == null || !items.TryGetValue(i.ItemId.Value, out var it)) continue;
            if (it.DailyCost <= 0) continue; // venue-owned - valued as stock, hired for nothing
            // For example, 20 chairs at a daily cost of 1.50 held for 3 days add 90 to the hire.
            hire += i.Issued * it.DailyCost * day;
        }
        return (staffWage, hire, spend);
    }
#endif

    // ── workers (the people) ─────────────────────────────────────────────

    public async Task<IReadOnlyList<CateringStaffDto>> GetStaffAsync(
        bool includeInactive = false, CancellationToken ct = default)
    {
        var q = _db.CateringStaff.IgnoreQueryFilters().AsNoTracking();
        if (!includeInactive) q = q.Where(x => x.IsActive);
        var rows = await q.OrderBy(x => x.Name).ToListAsync(ct);
        // The count covers every assignment, including those on draft and cancelled events.
        var count = await _db.CateringEventStaff.GroupBy(a => a.StaffId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // wages earned but not yet paid - assignments with a wage, on an event
        // that was held, not yet covered by a payment.
        var owedRows = await _db.CateringEventStaff.AsNoTracking()
            .Include(a => a.Event)
            .Where(a => a.WagePaymentId == null && a.Wage > 0
                     && a.Event.Status != CateringEventStatus.Cancelled
                     && a.Event.Status != CateringEventStatus.Draft)
            .Select(a => new { a.StaffId, a.Wage })
            .ToListAsync(ct);
        var owed = owedRows.GroupBy(a => a.StaffId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Wage));
        return rows.Select(x => new CateringStaffDto(
            x.Id, x.Code, x.Name, x.Role, x.Phone, x.DailyWage, x.Notes, x.IsActive,
            owed.GetValueOrDefault(x.Id))).ToList();
    }

    public async Task<int> SaveStaffAsync(UpsertCateringStaffDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the person's name.");
        if (dto.DailyWage < 0) throw new InvalidOperationException("The wage cannot be negative.");
        CateringStaff row;
        if (dto.Id == 0)
        {
            var code = Opt(dto.Code) ?? await NextCodeAsync(
                _db.CateringStaff.IgnoreQueryFilters().Select(x => x.Code), "STF-", 3, ct);
            // The code must be unique across inactive staff as well, since query filters are
            // ignored here.
            if (await _db.CateringStaff.IgnoreQueryFilters().AnyAsync(x => x.Code == code, ct))
                throw new InvalidOperationException("Staff code " + code + " is already used.");
            row = new CateringStaff { Code = code };
            _db.CateringStaff.Add(row);
        }
        else row = await _db.CateringStaff.FirstOrDefaultAsync(x => x.Id == dto.Id, ct)
            ?? throw new InvalidOperationException("Staff member not found.");
        row.Name = dto.Name.Trim();
        // A blank role defaults to "Waiter".
        row.Role = string.IsNullOrWhiteSpace(dto.Role) ? "Waiter" : dto.Role.Trim();
        row.Phone = Opt(dto.Phone); row.DailyWage = dto.DailyWage;
        row.Notes = Opt(dto.Notes); row.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    public async Task<int> AssignStaffAsync(int eventId, int staffId, string? role,
        decimal? wage, CancellationToken ct = default)
    {
        var ev = await _db.CateringEvents.AsNoTracking().FirstOrDefaultAsync(x => x.Id == eventId, ct)
            ?? throw new InvalidOperationException("Event not found.");
        // Only cancelled events are refused here; draft events can take staff.
        if (ev.Status == CateringEventStatus.Cancelled)
            throw new InvalidOperationException("Event " + ev.EventNo + " is cancelled.");
        // Only active staff can be assigned.
        var person = await _db.CateringStaff.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == staffId && x.IsActive, ct)
            ?? throw new InvalidOperationException("Choose an active staff member.");
        if (wage != null && wage < 0) throw new InvalidOperationException("The wage cannot be negative.");
        // A person can hold only one assignment per event.
        if (await _db.CateringEventStaff.AnyAsync(
            a => a.EventId == eventId && a.StaffId == staffId, ct))
            throw new InvalidOperationException(person.Name + " is already on this event.");
        var row = new CateringEventStaff
        {
            EventId = eventId, StaffId = staffId,
            Role = Opt(role) ?? person.Role, Wage = wage ?? person.DailyWage,
        };
        _db.CateringEventStaff.Add(row);
        await _db.SaveChangesAsync(ct);
        return row.Id;
    }

    public async Task UpdateAssignmentAsync(int assignmentId, string role, decimal wage,
        string? notes, CancellationToken ct = default)
    {
        if (wage < 0) throw new InvalidOperationException("The wage cannot be negative.");
        var row = await _db.CateringEventStaff.FirstOrDefaultAsync(x => x.Id == assignmentId, ct)
            ?? throw new InvalidOperationException("Not found.");
        // A paid assignment is locked so that it keeps matching the payment total already posted.
        if (row.WagePaymentId != null)
            throw new InvalidOperationException("This wage is already paid - it cannot change.");
        // A blank role keeps the current one. Wage is always overwritten, and blank notes clear
        // the existing notes.
        row.Role = string.IsNullOrWhiteSpace(role) ? row.Role : role.Trim();
        row.Wage = wage; row.Notes = Opt(notes);
        await _db.SaveChangesAsync(ct);
    }

    public async Task RemoveStaffAsync(int assignmentId, CancellationToken ct = default)
    {
        var row = await _db.CateringEventStaff.FirstOrDefaultAsync(x => x.Id == assignmentId, ct)
            ?? throw new InvalidOperationException("Not found.");
        // A paid assignment cannot be removed, because its payment still refers to it.
        if (row.WagePaymentId != null)
            throw new InvalidOperationException("This wage is already paid - it cannot be removed.");
        _db.CateringEventStaff.Remove(row);
        await _db.SaveChangesAsync(ct);
    }
}
