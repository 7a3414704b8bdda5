/*
 * Runs the clinic's daily work on one EF Core context: it records and lists patient vitals, issues
 * doctor-queue tokens and moves them through a fixed status map, writes prescriptions, and turns
 * them into sales invoices. A prescription is created once per request key. Dispensing takes the
 * lines that still have quantity left, picks the billed customer and warehouse, allocates stock to
 * batches by nearest expiry and works out the amount to collect. It then creates the invoice
 * through ISalesService and marks the lines dispensed, voiding that invoice if the marking save
 * fails. LoadRxAsync is the shared reader that builds the full prescription DTO for create, get,
 * cancel and render.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The clinic module's services - vitals, doctor tokens and the prescription pad.</summary>
public class ClinicalService : IClinicalService
{
    /// <summary>
    /// The single context every method reads and writes; DispenseAsync clears its change tracker,
    /// so anything tracked before that point is dropped.
    /// </summary>
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// Used only by DispenseAsync, to create the sale invoice and to void it if the prescription
    /// lines cannot be marked.
    /// </summary>
    private readonly ISalesService _sales;

    public ClinicalService(RetailPosDbContext db, ISalesService sales)
    {
        _db = db;
        _sales = sales;
    }

    // ---------------------------------------------------------------- vitals

    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>BMI from weight (kg) and height (cm), to one decimal; null when either is missing.</summary>
    private static decimal? Bmi(decimal? kg, decimal? cm) =>
        kg.HasValue && kg.Value > 0 && cm.HasValue && cm.Value > 0
            ? Math.Round(kg.Value / ((cm.Value / 100m) * (cm.Value / 100m)), 1)
            : null;

    /// <summary>
    /// Validates the reading, adds one ClinicVitals row and returns the Id that SaveChangesAsync
    /// fills in. VisitId and TokenId are stored as given, without a check here.
    /// </summary>
    public async Task<int> SaveVitalsAsync(SaveVitalsDto dto, CancellationToken ct = default)
    {
        // Only existence is checked, so unlike tokens and prescriptions an inactive patient can
        // still have vitals recorded.
        if (!await _db.ClinicPatients.AnyAsync(p => p.Id == dto.PatientId, ct))
            throw new InvalidOperationException("Patient not found.");

        // At least one measurement - an empty reading means nothing and would only pad the history.
        if (dto.SystolicBp is null && dto.DiastolicBp is null && dto.TemperatureC is null
            && dto.WeightKg is null && dto.HeightCm is null && dto.PulseBpm is null && dto.Spo2 is null)
            throw new InvalidOperationException("Enter at least one measurement.");

        // These are property patterns on nullable values, so a null field matches neither bound
        // and only values actually entered are range-checked: a systolic of 35 fails, a missing
        // systolic passes.
        if (dto.SystolicBp is < 40 or > 300 || dto.DiastolicBp is < 20 or > 200)
            throw new InvalidOperationException("The blood pressure looks wrong - check the numbers.");
        // Applies only when both values are given; equal values such as 120 over 120 are refused
        // too.
        if (dto.SystolicBp is not null && dto.DiastolicBp is not null && dto.DiastolicBp >= dto.SystolicBp)
            throw new InvalidOperationException("The lower blood pressure must be below the upper one.");

        // A Fahrenheit entry such as 98.6 fails the upper bound of 45.
        if (dto.TemperatureC is < 30 or > 45)
            throw new InvalidOperationException("The temperature must be in degrees Celsius (30 to 45).");
        // Zero is refused for weight and height, so Bmi never meets a zero height on rows saved
        // here.
        if (dto.WeightKg is <= 0 or > 500 || dto.HeightCm is <= 0 or > 260)
            throw new InvalidOperationException("The weight (kg) or height (cm) looks wrong.");
        if (dto.PulseBpm is < 20 or > 300)
            throw new InvalidOperationException("The pulse looks wrong.");
        if (dto.Spo2 is < 40 or > 100)
            throw new InvalidOperationException("SpO2 must be between 40 and 100.");

        // RecordedAt comes from the local clock, and GetVitalsAsync orders by this value.
        var v = new ClinicVitals
        {
            PatientId = dto.PatientId,
            ClinicVisitId = dto.VisitId,
            ClinicTokenId = dto.TokenId,
            RecordedAt = DateTime.Now,
            SystolicBp = dto.SystolicBp, DiastolicBp = dto.DiastolicBp, TemperatureC = dto.TemperatureC,
            WeightKg = dto.WeightKg, HeightCm = dto.HeightCm, PulseBpm = dto.PulseBpm, Spo2 = dto.Spo2,
            Notes = Opt(dto.Notes),
        };
        _db.ClinicVitals.Add(v);
        await _db.SaveChangesAsync(ct);
        return v.Id;
    }

    /// <summary>
    /// Returns the newest readings first, with take clamped to 1..200 (0 becomes 1, 500 becomes
    /// 200). The Visit include supplies the visit number, which is null when the reading has no
    /// visit.
    /// </summary>
    public async Task<IReadOnlyList<ClinicVitalsDto>> GetVitalsAsync(int patientId, int take = 20, CancellationToken ct = default)
    {
        var rows = await _db.ClinicVitals.AsNoTracking().Include(v => v.Visit)
            .Where(v => v.PatientId == patientId)
            .OrderByDescending(v => v.RecordedAt)
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync(ct);

        // BMI is worked out in memory after the query and is not stored: 70 kg and 175 cm give 70
        // / (1.75 × 1.75) = 22.857, rounded to 22.9.
        return rows.Select(v => new ClinicVitalsDto(
            v.Id, v.RecordedAt, v.SystolicBp, v.DiastolicBp, v.TemperatureC, v.WeightKg, v.HeightCm,
            v.PulseBpm, v.Spo2, Bmi(v.WeightKg, v.HeightCm), v.Notes, v.Visit?.VisitNo)).ToList();
    }

    // ---------------------------------------------------------------- tokens

    private static readonly Dictionary<ClinicTokenStatus, ClinicTokenStatus[]> Transitions = new()
    {
        [ClinicTokenStatus.Waiting] = [ClinicTokenStatus.Called, ClinicTokenStatus.InConsultation, ClinicTokenStatus.NoShow, ClinicTokenStatus.Cancelled],
        [ClinicTokenStatus.Called] = [ClinicTokenStatus.InConsultation, ClinicTokenStatus.NoShow, ClinicTokenStatus.Cancelled],
        [ClinicTokenStatus.InConsultation] = [ClinicTokenStatus.Completed],
        [ClinicTokenStatus.Completed] = [],
        [ClinicTokenStatus.NoShow] = [ClinicTokenStatus.Waiting],
        [ClinicTokenStatus.Cancelled] = [],
    };

    /// <summary>
    /// Doctor and patient names fall back to "" when the navigation is not loaded. The wait is
    /// counted only for Waiting tokens, in whole minutes rounded down: a token issued at 09:00 and
    /// viewed at 09:47:30 shows 47. A clock earlier than IssuedAt gives 0 rather than a negative
    /// number.
    /// </summary>
    private static ClinicTokenDto ToDto(ClinicToken t) => new(
        t.Id, t.TokenNo, t.TokenDate, t.DoctorId, t.Doctor?.Name ?? "", t.PatientId,
        t.Patient?.Name ?? "", t.Patient?.Mrn ?? "", t.Status.ToString(),
        t.IssuedAt, t.CalledAt, t.Reason,
        // Minutes waited since issue, for a token still in the waiting room.
        t.Status == ClinicTokenStatus.Waiting ? (int)Math.Max(0, (DateTime.Now - t.IssuedAt).TotalMinutes) : 0);

    public async Task<ClinicTokenDto> IssueTokenAsync(int patientId, int doctorId, string? reason, CancellationToken ct = default)
    {
        // Both the patient and the doctor must exist and be active before a number is handed out.
        if (!await _db.ClinicPatients.AnyAsync(p => p.Id == patientId && p.IsActive, ct))
            throw new InvalidOperationException("Choose an active patient.");
        if (!await _db.ClinicDoctors.AnyAsync(d => d.Id == doctorId && d.IsActive, ct))
            throw new InvalidOperationException("Choose an active doctor.");

        // A patient already on today's list for this doctor does not get a second number.
        var today = DateTime.Today;
        // Only open statuses block a new token, so a patient whose token today was Completed,
        // NoShow or Cancelled can be issued another one.
        var existing = await _db.ClinicTokens.AsNoTracking().FirstOrDefaultAsync(
            t => t.PatientId == patientId && t.DoctorId == doctorId && t.TokenDate == today
                 && (t.Status == ClinicTokenStatus.Waiting || t.Status == ClinicTokenStatus.Called
                     || t.Status == ClinicTokenStatus.InConsultation), ct);
        if (existing is not null)
            throw new InvalidOperationException($"This patient already has token {existing.TokenNo} with that doctor today.");

        // Two receptionists on two tills must not get the same number.
        for (var attempt = 0; ; attempt++)
        {
            // The next number is today's highest for this doctor plus one, and it includes rows
            // hidden by query filters so their numbers are not reused. The first token of the day
            // finds no maximum, so null becomes 0 and the number is 1.
            var tokenNo = (await _db.ClinicTokens.IgnoreQueryFilters()
                .Where(t => t.DoctorId == doctorId && t.TokenDate == today)
                .MaxAsync(t => (int?)t.TokenNo, ct) ?? 0) + 1;

            var token = new ClinicToken
            {
                DoctorId = doctorId,
                PatientId = patientId,
                TokenDate = today,
                TokenNo = tokenNo,
                Status = ClinicTokenStatus.Waiting,
                IssuedAt = DateTime.Now,
                Reason = Opt(reason),
            };
            // The loop has no end condition of its own. It leaves only by returning after a
            // successful save or by an exception from SaveChangesAsync.
            _db.ClinicTokens.Add(token);
            try
            {
                // A DbUpdateException on attempts 0 to 2 is caught and the loop recomputes the
                // number. On the fourth failure the filter is false and the exception reaches the
                // caller.
                await _db.SaveChangesAsync(ct);
                // Re-reads the token with its doctor and patient so the DTO carries their names;
                // the ! relies on the row having just been saved.
                return (await GetTokenAsync(token.Id, ct))!;
            }
            catch (DbUpdateException) when (attempt < 3)
            {
                // Detaching the failed token keeps it out of the next SaveChangesAsync, so only
                // the retried token is inserted.
                _db.Entry(token).State = EntityState.Detached;
            }
        }
    }

    /// <summary>
    /// Shared reader for the token methods. It loads Doctor and Patient so ToDto can fill in names,
    /// and returns null for an unknown id.
    /// </summary>
    private async Task<ClinicTokenDto?> GetTokenAsync(int id, CancellationToken ct)
    {
        var t = await _db.ClinicTokens.AsNoTracking()
            .Include(x => x.Doctor).Include(x => x.Patient)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        return t is null ? null : ToDto(t);
    }

    /// <summary>
    /// The date is cut to midnight to match TokenDate. The list is sorted by doctor and then by
    /// token number, so each doctor's queue stays together and in order.
    /// </summary>
    public async Task<IReadOnlyList<ClinicTokenDto>> GetQueueAsync(DateTime date, int? doctorId = null, CancellationToken ct = default)
    {
        var d = date.Date;
        var q = _db.ClinicTokens.AsNoTracking().Include(t => t.Doctor).Include(t => t.Patient)
            .Where(t => t.TokenDate == d);
        if (doctorId is { } did) q = q.Where(t => t.DoctorId == did);

        return (await q.OrderBy(t => t.DoctorId).ThenBy(t => t.TokenNo).ToListAsync(ct)).Select(ToDto).ToList();
    }

    public async Task<ClinicTokenDto?> CallNextAsync(int doctorId, CancellationToken ct = default)
    {
        var today = DateTime.Today;
        // Picks the lowest waiting number, not the earliest issue time. The query is tracked so
        // the status change below is saved.
        var next = await _db.ClinicTokens
            .Where(t => t.DoctorId == doctorId && t.TokenDate == today && t.Status == ClinicTokenStatus.Waiting)
            .OrderBy(t => t.TokenNo).FirstOrDefaultAsync(ct);
        // An empty waiting list returns null instead of throwing.
        if (next is null) return null;

        next.Status = ClinicTokenStatus.Called;
        next.CalledAt = DateTime.Now;
        await _db.SaveChangesAsync(ct);
        return await GetTokenAsync(next.Id, ct);
    }

    public async Task<ClinicTokenDto?> SetTokenStatusAsync(int tokenId, string status, CancellationToken ct = default)
    {
        // Enum.TryParse here is case-sensitive and also accepts numeric strings. A number with no
        // defined status still fails the transition check below.
        if (!Enum.TryParse<ClinicTokenStatus>(status, out var to))
            throw new InvalidOperationException("Unknown status.");
        var token = await _db.ClinicTokens.FirstOrDefaultAsync(t => t.Id == tokenId, ct)
                    ?? throw new InvalidOperationException("Token not found.");

        // Looks up the allowed moves for the current status. For example, a Completed or Cancelled
        // token can move nowhere, and a NoShow can only go back to Waiting.
        if (!Transitions[token.Status].Contains(to))
            throw new InvalidOperationException($"Token {token.TokenNo} is {token.Status} - it cannot become {to}.");

        token.Status = to;
        // CalledAt is stamped again on each move to Called. FinishedAt is set only for Completed
        // or Cancelled, so a NoShow has none.
        if (to == ClinicTokenStatus.Called) token.CalledAt = DateTime.Now;
        if (to is ClinicTokenStatus.Completed or ClinicTokenStatus.Cancelled) token.FinishedAt = DateTime.Now;
        await _db.SaveChangesAsync(ct);
        return await GetTokenAsync(tokenId, ct);
    }

    // ---------------------------------------------------------------- prescription pad

    /// <summary>Products the doctor can write a line for - searched by name, code, barcode and generic name.</summary>
    public async Task<IReadOnlyList<MedicineOptionDto>> SearchMedicinesAsync(string? text, int take = 30, CancellationToken ct = default)
    {
        // Blank or whitespace text means no filter, so the search lists every active non-service
        // product alphabetically, up to the clamped take of 1..100.
        var t = Opt(text);
        var q = _db.Products.AsNoTracking()
            .Where(p => p.IsActive && !p.IsService);
        if (t is not null)
            q = q.Where(p => p.Name.Contains(t) || p.Code.Contains(t) || p.Barcode.Contains(t)
                             || (p.GenericName != null && p.GenericName.Contains(t)));

        var products = await q.OrderBy(p => p.Name).Take(Math.Clamp(take, 1, 100))
            .Select(p => new { p.Id, p.Name, p.SalePrice }).ToListAsync(ct);

        var ids = products.Select(p => p.Id).ToList();
        // Stock is the sum of all ledger changes per product in base units. A product with no
        // ledger entries is missing from the dictionary, and GetValueOrDefault gives it 0.
        var stock = await _db.StockLedgerEntries.AsNoTracking().Where(e => ids.Contains(e.ProductId))
            .GroupBy(e => e.ProductId).Select(g => new { Key = g.Key, Qty = g.Sum(e => e.QuantityChangeBaseUnit) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

        return products.Select(p => new MedicineOptionDto(p.Id, p.Name, p.SalePrice, stock.GetValueOrDefault(p.Id))).ToList();
    }

    private async Task<RxDto?> LoadRxAsync(int id, CancellationToken ct)
    {
        // Shared by create, get, cancel and render; returns null for an unknown id.
        var r = await _db.ClinicPrescriptions.AsNoTracking()
            .Include(r => r.Patient).Include(r => r.Doctor).Include(r => r.Visit)
            // Without the invoice include the line's invoice number reads as null.
            .Include(r => r.Lines).ThenInclude(l => l.Product)
            .Include(r => r.Lines).ThenInclude(l => l.SalesInvoice)
            .FirstOrDefaultAsync(r => r.Id == id, ct);
        if (r is null) return null;

        // Patient is read without a null check while Doctor and Visit are optional. Lines come out
        // in SortOrder, and each line's price is the product's current sale price, not a stored
        // one.
        return new(
            r.Id, r.RxNo, r.RxDate, r.PatientId, r.Patient.Name, r.Patient.Mrn,
            ClinicService.AgeOf(r.Patient, DateTime.Today), r.Patient.Gender.ToString(), r.Patient.Allergies,
            r.DoctorId, r.Doctor?.Name, r.Doctor?.Speciality, r.Doctor?.RegistrationNo,
            r.Visit?.VisitNo, r.Diagnosis, r.Advice, r.FollowUpDate, r.State.ToString(),
            r.Lines.OrderBy(l => l.SortOrder).Select(l => new RxLineDto(
                l.Id, l.ProductId, l.MedicineName, l.Dosage, l.Frequency, l.DurationDays, l.Instructions,
                l.Quantity, l.QuantityDispensed, l.SalesInvoiceId, l.SalesInvoice?.InvoiceNo, l.Product?.SalePrice)).ToList());
    }

    public async Task<RxDto?> CreatePrescriptionAsync(CreateRxDto dto, CancellationToken ct = default)
    {
        // A save that times out cannot say whether it reached the server, so the client retries with
        // the same key - and must then get the prescription it already made, not a second one.
        if (string.IsNullOrWhiteSpace(dto.RequestKey))
            throw new InvalidOperationException("Missing request key.");
        // The request key is looked up before any other validation, so a retry returns the stored
        // prescription even if the data sent this time would now fail the checks.
        var done = await _db.ClinicPrescriptions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.RequestKey == dto.RequestKey, ct);
        if (done is not null)
            return await LoadRxAsync(done.Id, ct);

        if (dto.Lines is null || dto.Lines.Count == 0)
            throw new InvalidOperationException("Add at least one medicine.");
        // A line is valid with either a typed name or a product; a product line may leave the name
        // blank.
        if (dto.Lines.Any(l => string.IsNullOrWhiteSpace(l.MedicineName) && l.ProductId is null))
            throw new InvalidOperationException("Every line needs a medicine name.");
        // A quantity of zero is allowed; only negatives are refused.
        if (dto.Lines.Any(l => l.Quantity < 0)) throw new InvalidOperationException("A quantity cannot be negative.");
        if (dto.Lines.Any(l => l.DurationDays is < 0)) throw new InvalidOperationException("A duration cannot be negative.");

        if (!await _db.ClinicPatients.AnyAsync(p => p.Id == dto.PatientId && p.IsActive, ct))
            throw new InvalidOperationException("Choose an active patient.");
        // The doctor is optional, and when given only existence is checked, not IsActive.
        if (dto.DoctorId is { } did && !await _db.ClinicDoctors.AnyAsync(x => x.Id == did, ct))
            throw new InvalidOperationException("Doctor not found.");

        // A line tied to a product has to be one this company actually has.
        var productIds = dto.Lines.Where(l => l.ProductId is not null).Select(l => l.ProductId!.Value).Distinct().ToList();
        // Distinct means lines for products 5, 5 and 9 need exactly 2 matches. A missing id or a
        // service product leaves the count short and the request is refused.
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id) && !p.IsService)
            .ToDictionaryAsync(p => p.Id, ct);
        if (products.Count != productIds.Count)
            throw new InvalidOperationException("One of the medicines is not in the product list any more.");

        var now = DateTime.Now;
        // The number counts existing numbers with this year-month prefix, including filtered rows,
        // and adds one padded to four digits: 12 existing give "…-0013".
        var prefix = $"RX-{now:yyMM}-";
        var rx = new ClinicPrescription
        {
            PatientId = dto.PatientId, DoctorId = dto.DoctorId, ClinicVisitId = dto.VisitId,
            RxDate = now, Diagnosis = Opt(dto.Diagnosis), Advice = Opt(dto.Advice),
            FollowUpDate = dto.FollowUpDate?.Date, RequestKey = dto.RequestKey,
            RxNo = prefix + ((await _db.ClinicPrescriptions.IgnoreQueryFilters().CountAsync(r => r.RxNo.StartsWith(prefix), ct)) + 1).ToString("D4"),
        };

        // SortOrder runs 0, 1, 2… in the order the lines were sent.
        var order = 0;
        foreach (var l in dto.Lines)
        {
            // The product name is looked up only when the typed name is blank, and the earlier
            // checks ensure such a line has a product. Free-text lines get quantity 0, and
            // dispensing skips lines with no product.
            rx.Lines.Add(new ClinicPrescriptionLine
            {
                SortOrder = order++,
                ProductId = l.ProductId,
                // A product line left without a typed name takes the product's own name.
                MedicineName = Opt(l.MedicineName) ?? products[l.ProductId!.Value].Name,
                Dosage = Opt(l.Dosage), Frequency = Opt(l.Frequency), DurationDays = l.DurationDays,
                Instructions = Opt(l.Instructions),
                Quantity = l.ProductId is null ? 0 : l.Quantity,
            });
        }

        _db.ClinicPrescriptions.Add(rx);
        await _db.SaveChangesAsync(ct);
        return await LoadRxAsync(rx.Id, ct);
    }

    /// <summary>
    /// The upper bound is midnight after toDate and is exclusive, so from and to on the same day
    /// cover that whole day. At most 500 rows come back, newest first, with Id breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<RxListItemDto>> GetPrescriptionsAsync(DateTime fromDate, DateTime toDate,
        int? patientId = null, int? doctorId = null, CancellationToken ct = default)
    {
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        var q = _db.ClinicPrescriptions.AsNoTracking().Include(r => r.Patient).Include(r => r.Doctor).Include(r => r.Lines)
            .Where(r => r.RxDate >= from && r.RxDate < to);
        if (patientId is { } p) q = q.Where(r => r.PatientId == p);
        if (doctorId is { } d) q = q.Where(r => r.DoctorId == d);

        // The dispensed count is the number of lines with any quantity dispensed, including partly
        // dispensed ones.
        return (await q.OrderByDescending(r => r.RxDate).ThenByDescending(r => r.Id).Take(500).ToListAsync(ct)).Select(r => new RxListItemDto(
            r.Id, r.RxNo, r.RxDate, r.PatientId, r.Patient.Name, r.Patient.Mrn, r.Doctor?.Name, r.Lines.Count,
            r.Lines.Count(l => l.QuantityDispensed > 0), r.State.ToString())).ToList();
    }

    public Task<RxDto?> GetPrescriptionAsync(int id, CancellationToken ct = default) => LoadRxAsync(id, ct);

    public async Task<RxDto?> CancelPrescriptionAsync(int id, CancellationToken ct = default)
    {
        // A tracked load with lines, so the state change saves and the dispensed check can see
        // every line.
        var rx = await _db.ClinicPrescriptions.Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == id, ct)
                 ?? throw new InvalidOperationException("Prescription not found.");

        if (rx.State == PrescriptionState.Cancelled) throw new InvalidOperationException(rx.RxNo + " is already cancelled.");
        // Any dispensed quantity on any line blocks cancellation.
        if (rx.Lines.Any(l => l.QuantityDispensed > 0))
            throw new InvalidOperationException(rx.RxNo + " was already dispensed (at least in part) - it cannot be cancelled.");

        rx.State = PrescriptionState.Cancelled;
        await _db.SaveChangesAsync(ct);
        return await LoadRxAsync(id, ct);
    }

    public async Task<DispenseResultDto> DispenseAsync(DispenseRxDto dto, CancellationToken ct = default)
    {
        // Loads the patient, lines, products and tax rates in one tracked graph; each line's
        // Product is relied on later when it has a ProductId.
        var rx = await _db.ClinicPrescriptions.Include(r => r.Patient).Include(r => r.Lines)
                     .ThenInclude(l => l.Product).ThenInclude(p => p!.TaxRate)
                     .FirstOrDefaultAsync(r => r.Id == dto.RxId, ct)
                 ?? throw new InvalidOperationException("Prescription not found.");
        if (rx.State == PrescriptionState.Cancelled) throw new InvalidOperationException(rx.RxNo + " is cancelled.");

        // Payment names are matched exactly, case included; "Credit" is handled apart from the six
        // modes that take money.
        var credit = dto.PaymentMode == "Credit";
        string[] reals = ["Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque"];
        if (!credit && !reals.Contains(dto.PaymentMode))
            throw new InvalidOperationException($"Unknown payment method \"{dto.PaymentMode}\".");

        // Takes product lines with quantity still left, optionally limited to LineIds. A null
        // LineIds means all lines, and ids not on this prescription are ignored.
        var lines = rx.Lines.Where(l => l.ProductId is not null && l.Quantity - l.QuantityDispensed > 0
                                        && (dto.LineIds is null || dto.LineIds.Contains(l.Id)))
            .OrderBy(l => l.SortOrder).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Nothing left to dispense on this prescription (free-text lines are not sold).");

        // Account: the patient's chosen panel, else the panel remembered for them, or a cash drawer sale.
        int customerId;
        // A credit sale bills the panel account given in the request, otherwise the one stored on
        // the patient. With neither, the sale is refused.
        if (credit)
            customerId = dto.PanelCustomerId ?? rx.Patient.PanelCustomerId
                ?? throw new InvalidOperationException("Choose the panel / credit account to bill, or take payment from the patient.");
        else
            customerId = await _db.GetWalkInCustomerIdAsync(ct);

        // FirstAsync throws when the customer row does not exist.
        var customer = await _db.Customers.AsNoTracking().FirstAsync(c => c.Id == customerId, ct);
        // Prefers the main warehouse, then the lowest Id among active ones. A result of 0 is the
        // int default and means no active warehouse was found.
        var warehouseId = await _db.Warehouses.AsNoTracking().Where(w => w.IsActive)
            .OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.Id).Select(w => w.Id).FirstOrDefaultAsync(ct);
        if (warehouseId == 0) throw new InvalidOperationException("No warehouse exists - add one first.");

        // FEFO: a batch-tracked product is sold from its nearest expiry first, and cannot be short.
        var inputs = new List<SalesInvoiceLineInputDto>();
        foreach (var l in lines)
        {
            var product = l.Product!;
            // The quantity to sell is what is still undispensed: Quantity 10 with 4 dispensed
            // gives 6.
            var qty = l.Quantity - l.QuantityDispensed;
            // Tax is 0 for a tax-exempt customer or for a product with no tax rate.
            var rate = customer.TaxExempt ? 0m : product.TaxRate?.Rate ?? 0m;

            if (!product.TracksBatches)
            {
                // Products without batches get a single line with no batch and no stock check
                // here.
                inputs.Add(new SalesInvoiceLineInputDto(product.Id, null, qty, product.BaseUnitId,
                    product.SalePrice, 0m, rate, false, 0, null, null, 0m));
                continue;
            }

            // Only batches with stock that expire today or later are used. false sorts before
            // true, so dated batches come first by soonest expiry and undated batches last.
            var batches = await _db.ProductBatches.AsNoTracking()
                .Where(b => b.ProductId == product.Id && b.QuantityOnHandBaseUnit > 0 &&
                            (b.ExpiryDate == null || b.ExpiryDate >= DateTime.Today))
                .OrderBy(b => b.ExpiryDate == null).ThenBy(b => b.ExpiryDate).ToListAsync(ct);

            var remaining = qty;
            foreach (var batch in batches)
            {
                if (remaining <= 0) break;
                // For example, needing 10 from batches holding 4 (expiring first) and 8 gives
                // lines of 4 and 6.
                var take = Math.Min(remaining, batch.QuantityOnHandBaseUnit);
                inputs.Add(new SalesInvoiceLineInputDto(product.Id, batch.Id, take, product.BaseUnitId,
                    product.SalePrice, 0m, rate, false, 0, null, null, 0m));
                remaining -= take;
            }
            // A shortfall throws before any invoice is created, so nothing is sold.
            if (remaining > 0)
                throw new InvalidOperationException($"Not enough unexpired stock of {product.Name} (short by {remaining:0.###}).");
        }

        var (includeVat, decimals) = await PricingAsync(ct);
        decimal taxable = 0, tax = 0;
        foreach (var input in inputs)
        {
            // The amount to collect is the sum of taxable and tax amounts with no discount. The
            // rounding mode sends 12.5 at 0 decimals to 13.
            var amounts = VatLineCalculator.Compute(input.Qty, input.UnitPrice, 0m, input.TaxPct, includeVat);
            taxable += amounts.TaxableAmount;
            tax += amounts.TaxAmount;
        }
        var net = Math.Round(taxable + tax, decimals, MidpointRounding.AwayFromZero);

        var notes = $"Prescription {rx.RxNo} | Patient {rx.Patient.Name} ({rx.Patient.Mrn})"
                    + (credit ? $" | Panel {customer.Name}" : "");

        // A credit sale records nothing paid and no money account. DoctorName text is sent only
        // when the prescription has no linked doctor.
        var result = await _sales.CreateInvoiceAsync(new CreateSalesInvoiceDto(
            CustomerId: customerId, WarehouseId: warehouseId,
            ShiftSessionId: dto.ShiftSessionId, SalesPersonUserId: dto.UserId,
            PriceType: "Retail Price", DiscountAmount: 0,
            PaymentMode: credit ? "Credit" : dto.PaymentMode, AmountPaid: credit ? 0 : net,
            Notes: notes, Lines: inputs,
            MoneyAccountId: credit ? null : dto.MoneyAccountId,
            Pharmacy: new PharmacySaleInfoDto(PatientId: rx.PatientId, DoctorId: rx.DoctorId,
                DoctorName: rx.DoctorId is not null ? null : $"Clinic prescription {rx.RxNo}")), ct);

        // Mark the lines dispensed - one save, and if it fails the invoice is voided in the same place.
        try
        {
            // Clearing drops the graph loaded at the start. The lines are then re-read so this
            // save touches only their two fields.
            _db.ChangeTracker.Clear();
            var ids = lines.Select(l => l.Id).ToList();
            var fresh = await _db.ClinicPrescriptionLines.Where(x => ids.Contains(x.Id)).ToListAsync(ct);
            foreach (var l in fresh)
            {
                // Dispensed is set to the full quantity, not increased. A later dispense finds
                // nothing left on these lines.
                l.QuantityDispensed = l.Quantity;
                l.SalesInvoiceId = result.Id;
            }
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception)
        {
            // The failed changes are discarded before voiding. A failure in the void is swallowed,
            // and throw; rethrows the original error.
            _db.ChangeTracker.Clear();
            try { await _sales.VoidInvoiceAsync(result.Id, dto.UserId, "Prescription " + rx.RxNo + " could not be marked dispensed"); }
            catch { /* the void's own failure must not hide the real one */ }
            throw;
        }

        return new DispenseResultDto(result.Id, result.InvoiceNo, result.NetTotal, lines.Count);
    }

    private async Task<(bool IncludeVat, int Decimals)> PricingAsync(CancellationToken ct)
    {
        // PricesIncludeVat comes from the first settings row and is false when no row exists.
        var includeVat = await _db.ZatcaSettings.AsNoTracking()
            .Select(s => (bool?)s.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;
        // Amounts use 2 decimals when the brand is Arabian, prices include VAT, or any settings
        // row is enabled; otherwise they use 0.
        var vatPricing = AppBrand.IsArabian || includeVat
                         || await _db.ZatcaSettings.AsNoTracking().AnyAsync(s => s.IsEnabled, ct);
        return (includeVat, vatPricing ? 2 : 0);
    }

    // ---------------------------------------------------------------- printable document

    public async Task<DocumentFileDto> RenderPrescriptionAsync(int id, BillShopDto shop, string language,
        IReadOnlyDictionary<string, string> words, CancellationToken ct = default)
    {
        var rx = await LoadRxAsync(id, ct) ?? throw new InvalidOperationException("Prescription not found.");
        // Only the single newest vitals reading goes on the document, and it may be null.
        var vitals = (await GetVitalsAsync(rx.PatientId, 1, ct)).FirstOrDefault();

        var data = new PrescriptionRenderer.Data(rx, vitals, shop, language, words);
        return new DocumentFileDto(rx.RxNo + ".pdf", PrescriptionRenderer.Pdf(data), PrescriptionRenderer.Images(data, 110));
    }

    // ---------------------------------------------------------------- patient history

    public async Task<ClinicPatientHistoryDto> GetPatientHistoryAsync(int patientId, CancellationToken ct = default)
    {
        // Throws for an unknown patient, whereas GetPrescriptionAsync returns null for an unknown
        // id.
        var p = await _db.ClinicPatients.AsNoTracking().Include(x => x.PanelCustomer)
                    .FirstOrDefaultAsync(x => x.Id == patientId, ct)
                ?? throw new InvalidOperationException("Patient not found.");

        var patient = new ClinicPatientDto(p.Id, p.Mrn, p.Name, p.DateOfBirth, p.AgeYears, p.Gender.ToString(),
            p.Phone, p.NationalId, p.Address, p.Allergies, p.Notes, p.PanelCustomerId, p.PanelCustomer?.Name,
            p.PanelMemberNo, p.FamilyHeadPatientId, p.IsActive, ClinicService.AgeOf(p, DateTime.Today));

        var visits = await _db.ClinicVisits.AsNoTracking()
            .Include(v => v.Doctor).Include(v => v.SalesInvoice)
            .Where(v => v.PatientId == patientId).OrderByDescending(v => v.VisitDate).Take(200)
            .ToListAsync(ct);
        // A visit without an invoice shows an empty number and payment mode and a total of 0; a
        // settled doctor share is shown when a settlement id exists.
        var visitDtos = visits.Select(v => new ClinicVisitDto(
            v.Id, v.VisitNo, v.VisitDate, v.PatientId, p.Name, p.Mrn, v.DoctorId, v.Doctor?.Name,
            v.Status.ToString(), v.SalesInvoiceId, v.SalesInvoice?.InvoiceNo ?? "",
            v.SalesInvoice?.NetTotal ?? 0, v.SalesInvoice?.PaymentMode.ToString() ?? "", null,
            v.DoctorShareAmount, v.DoctorSettlementId.HasValue, v.Complaint, v.CancelReason)).ToList();

        var rxRows = await _db.ClinicPrescriptions.AsNoTracking().Include(r => r.Doctor).Include(r => r.Lines)
            .Where(r => r.PatientId == patientId).OrderByDescending(r => r.RxDate).Take(200).ToListAsync(ct);
        var prescriptions = rxRows.Select(r => new RxListItemDto(
            r.Id, r.RxNo, r.RxDate, r.PatientId, p.Name, p.Mrn, r.Doctor?.Name, r.Lines.Count,
            r.Lines.Count(l => l.QuantityDispensed > 0), r.State.ToString())).ToList();

        // A typed referrer name wins over the linked doctor. The completed count is the number of
        // items with a result entry time.
        var labRows = await _db.LabOrders.AsNoTracking().Include(o => o.Items).Include(o => o.Visit).Include(o => o.ReferrerDoctor)
            .Where(o => o.PatientId == patientId).OrderByDescending(o => o.OrderDate).Take(200).ToListAsync(ct);
        var labOrders = labRows.Select(o => new LabOrderListItemDto(
            o.Id, o.OrderNo, o.OrderDate, o.PatientId, p.Name, p.Mrn,
            o.ReferrerName ?? o.ReferrerDoctor?.Name, o.Status.ToString(), o.Items.Count,
            o.Items.Count(i => i.ResultEnteredAt is not null), o.SampleBarcode, o.Visit?.VisitNo)).ToList();

        // The history carries the 50 newest vitals readings; visits, prescriptions and lab orders
        // are each capped at 200, newest first.
        return new ClinicPatientHistoryDto(patient, visitDtos, prescriptions, labOrders, await GetVitalsAsync(patientId, 50, ct));
    }
}
