using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class CateringService : ICateringService
{
	// The lines the bill can be built from.
	private static readonly (string Code, string Name)[] BillProducts =
	{
		("CAT-MENU", "Catering - menu"),
		("CAT-XGUEST", "Catering - extra guests"),
		("CAT-XDISH", "Catering - extra dishes"),
		("CAT-CHARGE", "Catering - other charges"),
		("CAT-CANCEL", "Catering - cancellation charge"),
	};

	// How a collection can be taken on the event.
	private static readonly string[] ReceiptModes = { "Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque" };

	// How a cost to a vendor can be paid.
	private static readonly string[] VoucherModes = { "Cash", "Bank", "Cheque", "Wallet", "Card" };

	public async Task<CateringEventCostDto> PayEventCostAsync(
		int costId, string paymentMode, int? moneyAccountId, int userId, CancellationToken ct = default)
	{
		if (!VoucherModes.Contains(paymentMode))
			throw new InvalidOperationException("Pay by Cash or Bank.");

		var now = DateTime.Now;
		// The period is checked against the payment's own timestamp before anything is written.
		await _db.EnsurePeriodOpenAsync(now, ct);

		// Marking the row paid, taking the cash out and the VOUCHER ENTRY journal go together.
		await using var tx = await _db.Database.BeginTransactionAsync(ct);
		try
		{
			var row = await _db.CateringEventCosts.Include(c => c.Event)
				             .FirstOrDefaultAsync(c => c.Id == costId, ct)
			          ?? throw new InvalidOperationException("Not found.");
			// A second payment would book a second journal and take the cash out twice.
			if (row.PaidAt is not null)
				throw new InvalidOperationException($"Already paid ({row.PaymentNo}).");

			var prefix = $"VP-{now:yyMM}-";
			// IgnoreQueryFilters lets numbers on filtered-out rows still count, so they are not
			// handed out again. The prefix carries the year and month.
			row.PaymentNo = await NextCodeAsync(
				                _db.CateringEventCosts.IgnoreQueryFilters()
					                .Where(c => c.PaymentNo != null).Select(c => c.PaymentNo!), prefix, 4, ct);
			row.PaidAt = now;
			row.PaymentMode = paymentMode;

			var income = DbContextMoneyAccountExtensions.ParsePaymentMode(paymentMode);
			// A chosen account is passed only for non-cash modes. Cash resolves its account
			// without one.
			var money = await _db.ResolveMoneyAccountAsync(income,
				income != PaymentMode.Cash ? moneyAccountId : null,
				legacyBank: paymentMode is "Bank" or "Cheque", ct);
			var expense = await _db.GetSystemAccountAsync(OutsideServicesAccountCode, ct);

			// Outside services is debited and the money account credited with the same amount, so
			// the entry balances.
			var journal = new JournalEntry
			{
				VoucherNo = "JV-" + row.PaymentNo,
				VoucherType = VoucherType.Journal,
				EntryDate = now,
				ReferenceNo = row.PaymentNo,
				Description = $"{row.VendorName} - {row.Description} ({row.Event.EventNo})",
				Lines = new List<JournalEntryLine>
				{
					new() { AccountId = expense.Id, DebitAmount = row.Amount, CreditAmount = 0 },
					new() { AccountId = money.Id, DebitAmount = 0, CreditAmount = row.Amount },
				},
			};
			_db.JournalEntries.Add(journal);
			// The journal is saved first so the database assigns its Id, which the cost row then
			// stores. Both saves sit inside the one transaction, so a failure at either step
			// undoes the pair.
			await _db.SaveChangesAsync(ct);
			row.JournalEntryId = journal.Id;
			await _db.SaveChangesAsync(ct);

			await tx.CommitAsync(ct);
			return new CateringEventCostDto(row.Id, row.SupplierId, row.VendorName, row.Category,
				row.Description, row.Amount, true, row.PaidAt, row.PaymentMode, row.PaymentNo);
		}
		catch
		{
			// A throw out of the using block rolls the tx back on its own, but if the context got
			// as far as a SaveChanges before failing the caller is left holding a half-marked row.
			await tx.RollbackAsync();
			// Clearing the tracker drops the pending PaymentNo, PaidAt and journal changes.
			// Without it, a later SaveChanges on this same context would write them back.
			_db.ChangeTracker.Clear();
			throw;
		}
	}

	public async Task<IReadOnlyList<CateringOptionDto>> GetSuppliersAsync(CancellationToken ct = default) =>
		(await _db.Suppliers.AsNoTracking().Where(s => s.IsActive)
			.OrderBy(s => s.Name).Select(s => new { s.Id, s.Name }).ToListAsync(ct))
		.Select(s => new CateringOptionDto(s.Id, s.Name)).ToList();

	public async Task SetChecklistItemAsync(int itemId, bool done, string? doneBy, CancellationToken ct = default)
	{
		var row = await _db.CateringChecklistItems.FirstOrDefaultAsync(c => c.Id == itemId, ct)
		          ?? throw new InvalidOperationException("Not found.");
		row.IsDone = done;
		// Unticking clears DoneAt and DoneBy so an open item carries no stale stamp.
		row.DoneAt = done ? DateTime.Now : null;
		row.DoneBy = done ? Opt(doneBy) : null;
		await _db.SaveChangesAsync(ct);
	}

	public async Task<int> AddChecklistItemAsync(int eventId, string stage, string task,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(task))
			throw new InvalidOperationException("Enter the task.");
		if (!await _db.CateringEvents.AnyAsync(e => e.Id == eventId, ct))
			throw new InvalidOperationException("Event not found.");

		// The cast to int? makes MaxAsync return null for an event with no items instead of
		// throwing. The -1 fallback then gives the first item SortOrder 0. With items 0, 1 and 2
		// present, the new item gets 3.
		var next = await _db.CateringChecklistItems.Where(c => c.EventId == eventId)
			           .MaxAsync(c => (int?)c.SortOrder, ct) ?? -1;
		var row = new CateringChecklistItem
		{
			EventId = eventId,
			Stage = string.IsNullOrWhiteSpace(stage) ? "Site" : stage.Trim(),
			Task = task.Trim(),
			SortOrder = next + 1,
		};
		_db.CateringChecklistItems.Add(row);
		await _db.SaveChangesAsync(ct);
		return row.Id;
	}

	public async Task RemoveChecklistItemAsync(int itemId, CancellationToken ct = default)
	{
		var row = await _db.CateringChecklistItems.FirstOrDefaultAsync(c => c.Id == itemId, ct)
		          ?? throw new InvalidOperationException("Not found.");
		_db.CateringChecklistItems.Remove(row);
		await _db.SaveChangesAsync(ct);
	}

	public async Task<CateringEventDto> MarkDispatchedAsync(int eventId, string? by, string? notes,
		CancellationToken ct = default)
	{
		var row = await _db.CateringEvents.FirstOrDefaultAsync(x => x.Id == eventId, ct)
		          ?? throw new InvalidOperationException("Event not found.");
		// Draft, Quoted and Cancelled events are refused. Only Confirmed moves to Dispatched.
		// Events in other statuses keep their status, but their dispatch stamp and notes are
		// overwritten.
		if (row.Status is CateringEventStatus.Draft or CateringEventStatus.Quoted or CateringEventStatus.Cancelled)
			throw new InvalidOperationException($"Confirm event {row.EventNo} before sending it out.");
		row.DispatchedAt = DateTime.Now;
		row.DispatchedBy = Opt(by);
		row.DispatchNotes = Opt(notes);
		if (row.Status == CateringEventStatus.Confirmed)
			row.Status = CateringEventStatus.Dispatched;
		await _db.SaveChangesAsync(ct);
		return await GetEventAsync(eventId, ct);
	}

	private static int Num(string key, int fallback, Dictionary<string, string> m) =>
		m.TryGetValue(SettingPrefix + key, out var v) && int.TryParse(v, out var n) ? n : fallback;

	/// <summary>
	/// Invariant culture makes "12.5" parse the same on every machine. Num parses with the current
	/// culture.
	/// </summary>
	private static decimal Dec(string key, decimal fallback, Dictionary<string, string> m) =>
		m.TryGetValue(SettingPrefix + key, out var v) && decimal.TryParse(v,
			System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
			out var n)
			? n
			: fallback;

	/// <summary>
	/// A blank stored value counts as missing.
	/// </summary>
	private static string Text(string key, string fallback, Dictionary<string, string> m) =>
		m.TryGetValue(SettingPrefix + key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

	// What a posted invoice bills before tax; anything else bills nothing.
	private static decimal BilledAmount(SalesInvoice? i) =>
		i is null || i.Status != SalesInvoiceStatus.Posted ? 0m : i.NetTotal - i.TaxAmount;

	/// <summary>
	/// Trailing zeros are dropped, so 2.500 prints as "2.5" and 3 as "3".
	/// </summary>
	private static string Qty(decimal v) => v.ToString("0.###");

	private static string Rate(decimal v) => v.ToString("0.###");

	/// <summary>
	/// At most two decimals are shown, so 12.50 prints as "12.5".
	/// </summary>
	private static string Money(decimal v) => v.ToString("0.##");

#if LEGACY_DUPLICATE // another data model (closing allocations, material usages); GetResourcesAsync of CateringService.Resources.cs stands
	public async Task<CateringResourcesDto> GetResourcesAsync(int eventId, CancellationToken ct = default)
	{
		var ev = await _db.CateringEvents.AsNoTracking().Include(e => e.Menu)
			         .FirstOrDefaultAsync(e => e.Id == eventId, ct)
		         ?? throw new InvalidOperationException("Event not found.");
		var allocs = await _db.CateringClosingAllocations.AsNoTracking().Where(a => a.EventId == eventId).ToListAsync(ct);
		IReadOnlyList<CateringBankingDto> banking = (await _db.CateringClosingAllocations.AsNoTracking()
				.Where(a => a.InvoiceId != null && a.Invoice != null && a.Invoice.EventId == eventId)
				.Select(a => new { a.Id, Invoice = a.Invoice!.InvoiceNo, DrawerDate = a.Closing.BusinessDate,
					a.Closing.Branch!.Name, a.AmountUsed, Credit = a.Invoice.TotalAdvance - a.Invoice.AdvanceApplied })
				.OrderBy(a => a.DrawerDate).ToListAsync(ct))
			.Select(a => new CateringBankingDto(a.Id, a.Invoice, a.DrawerDate, a.Name, a.AmountUsed, a.Credit))
			.ToList();
		var materials = await _db.CateringMaterialUsages.AsNoTracking().Where(m => m.EventId == eventId)
			.Select(m => new CateringMaterialDto(m.Id, m.Name, m.Quantity, m.Unit, m.CostPrice, m.SavedAt)).ToListAsync(ct);
		var checklist = await _db.CateringChecklistItems.AsNoTracking().Where(c => c.EventId == eventId)
			.OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
			.Select(c => new CateringChecklistItemDto(c.Id, c.Stage, c.Task, c.IsDone, c.DoneAt, c.DoneBy)).ToListAsync(ct);
		var trail = await _db.CateringEventLogs.AsNoTracking().Where(l => l.EventId == eventId)
			.OrderByDescending(l => l.LoggedAt).ThenByDescending(l => l.Id).Take(40)
			.Select(l => new CateringTrailDto(l.Id, l.LoggedAt, l.Action,
				l.AllocationId == null ? l.Invoice!.EventId != null : !allocs.Any(a => a.Id == l.AllocationId),
				l.OldInvoiceNo ?? (l.NewInvoiceNo != null ? l.OldInvoiceNo : null),
				l.InvoiceNo ?? l.NewInvoiceNo ?? l.OldInvoiceNo, l.CostCategory, l.Amount,
				banking.FirstOrDefault(b => b.AllocationId == l.AllocationId))).ToListAsync(ct);

		// Covers is never below 1, so the division in MaterialIssueTargets cannot be by zero.
		var covers = Math.Max(1, CeilingUnits(ev.Covers));
		var multi = ev.Menu?.IsMultiSlot == true;
		// Only Deduction allocations with a positive amount are counted. Units sum to 0 when a
		// category has none.
		var deductions = CateringResourcesDto.DeductionCategories
			.Select(c => new CateringResourceDeductionDto(c,
				allocs.Where(a => a.CostCategory == c && a.DeductionKind == CateringDeductionKind.Deduction && a.AmountUsed > 0).Sum(a => a.AmountUsed),
				allocs.Where(a => a.CostCategory == c && a.DeductionKind == CateringDeductionKind.Deduction && a.AmountUsed > 0).Sum(a => (decimal?)a.Units) ?? 0m))
			.ToList();
		var (hTarget, gTarget, total) = MaterialIssueTargets(allocs, materials, covers, multi, Dec("Stock.MaterialsPercent", 0m, await SettingsMapAsync(ct)));
		var issue = new CateringResourceIssueDto(total, hTarget, gTarget,
			hTarget - materials.Where(m => m.Name == "Honey").Sum(m => (decimal?)m.CostPrice) ?? 0m,
			gTarget - materials.Where(m => m.Name == "Ghee").Sum(m => (decimal?)m.CostPrice) ?? 0m);
		return new CateringResourcesDto(deductions, issue, banking, materials, checklist, trail,
			allocs.Any(a => a.CostCategory == ExtraExpenseCategoryNames.Trip && a.Basis == CateringBillingBasis.PerDish));
	}

	private static (decimal HoneyTarget, decimal GheeTarget, decimal Total) MaterialIssueTargets(
		IEnumerable<CateringClosingAllocation> allocs, IEnumerable<CateringMaterialDto> materials,
		int covers, bool multi, decimal percent)
	{
		decimal target;
		var trip = allocs.Where(a => a.CostCategory == ExtraExpenseCategoryNames.Trip).ToList();
		if (trip.Any(a => a.DeductionKind == CateringDeductionKind.Deduction && a.Basis == CateringBillingBasis.PerDish && a.AmountUsed > 0))
		{
			// For per-dish trip costs, the per-cover amount is the sum of rate × dishes, divided
			// by covers. For example, 20 × 5 = 100 over 50 covers gives 2 per cover. A single-slot
			// event then targets 2 × 50 = 100. A multi-slot one multiplies by the units on
			// invoiced trip rows instead.
			var perUnit = trip.Sum(a => a.AmountPerDish.GetValueOrDefault() * a.MenuDishes.GetValueOrDefault()) / covers;
			target = perUnit * (multi ? trip.Where(a => a.InvoiceId != null).Sum(a => (decimal?)a.Units) ?? 0m : covers);
		}
		else target = (allocs.Where(a => a.DeductionKind == CateringDeductionKind.Deduction).Sum(a => (decimal?)a.AmountUsed) ?? 0m) * percent / 100m;
		var materialHoney = materials.Where(m => m.Name == "Honey").Sum(m => (decimal?)m.CostPrice) ?? 0m;
		var materialGhee = materials.Where(m => m.Name == "Ghee").Sum(m => (decimal?)m.CostPrice) ?? 0m;
		// Honey takes 40% of the target, rounded to 2 places, and ghee takes the exact remainder,
		// so the two shares always add back to the target. For a target of 100.01, honey gets
		// 40.00 and ghee 60.01. Each share is added on top of what is already recorded as
		// material.
		var honey = Math.Round(target * 0.4m, 2);
		return (materialHoney + honey, materialGhee + (target - honey), materialHoney + materialGhee + target);
	}
#endif

	private sealed record Need(int ProductId, string Code, string Name, string Unit,
		decimal CostPrice, decimal Quantity, List<string> Dishes);

	private readonly record struct EventMoney(decimal Paid, decimal Billed);

	// Printout wording looked up by key; a missing, blank or untranslated text falls back to the given words.
	private sealed class Words
	{
		private readonly IReadOnlyDictionary<string, string> _w;

		public Words(IReadOnlyDictionary<string, string> w)
		{
			_w = w;
		}

		public string this[string key, string fallback] =>
			_w.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) && v != key ? v : fallback;

		/// <summary>
		/// The key is appended with no separator, so P("Title") looks up "UI.CatPrintTitle".
		/// </summary>
		public string P(string key, string fallback) => this["UI.CatPrint" + key, fallback];

		public string EventType(string type) => this["Catering.EventType." + type, type];

		public string Slot(string slot) => this["Catering.Slot." + slot, slot];

		public string Unit(string unit) => this["Catering.Unit." + unit, unit];
	}
}
