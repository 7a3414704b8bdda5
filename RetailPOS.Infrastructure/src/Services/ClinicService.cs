using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    public const string DoctorShareAccountCode = "5310";

    private readonly RetailPosDbContext _db;
    private readonly ISalesService _sales;
    private readonly IProductService _products;
    private readonly ICustomerService _customers;

    public ClinicService(RetailPosDbContext db, ISalesService sales,
        IProductService products, ICustomerService customers)
    {
        _db = db;
        _sales = sales;
        _products = products;
        _customers = customers;
    }

    private static string Clean(string? s) => string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim();
    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ----------------------------------------------------------- codes / numbering

    /// <summary>
    /// The next numeric-suffixed code after the highest existing one. Scanning the codes in the
    /// database (rather than counting rows) keeps soft-deleted records from seeing their own
    /// number handed out again.
    /// </summary>
    private static async Task<string> NextCodeAsync(IQueryable<string> existing, string prefix,
        int width, CancellationToken ct)
    {
        // Every code with the prefix is loaded, including soft-deleted ones, because the caller
        // passes an unfiltered query. A suffix that does not parse counts as 0, so a hand-typed
        // code cannot push the sequence off track.
        var used = await existing.Where(c => c.StartsWith(prefix)).ToListAsync(ct);
        var max = used.Select(c => int.TryParse(c.AsSpan(prefix.Length), out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // Width is a minimum, not a cap. With "DR-" and width 3, a highest code of DR-007 gives
        // DR-008, and DR-999 gives DR-1000.
        return prefix + (max + 1).ToString("D" + width);
    }

    // ----------------------------------------------------------- doctors

    public async Task<IReadOnlyList<ClinicDoctorDto>> GetDoctorsAsync(bool includeInactive = false,
        CancellationToken ct = default)
    {
        return await _db.ClinicDoctors.AsNoTracking()
            .Where(d => includeInactive || d.IsActive)
            .OrderBy(d => d.Name)
            .Select(d => new ClinicDoctorDto(d.Id, d.Code, d.Name, d.Speciality, d.RegistrationNo,
                d.Phone, d.ConsultationFee, d.SharePct, d.IsActive))
            .ToListAsync(ct);
    }

    public async Task<int> SaveDoctorAsync(UpsertClinicDoctorDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the doctor's name.");
        // Both bounds are inclusive, so 0% and 100% are allowed.
        if (dto.SharePct is < 0 or > 100)
            throw new InvalidOperationException("The doctor's share must be between 0 and 100%.");
        if (dto.ConsultationFee < 0)
            throw new InvalidOperationException("The consultation fee cannot be negative.");

        ClinicDoctor doctor;
        if (dto.Id == 0)
        {
            var code = Opt(dto.Code) ??
                await NextCodeAsync(_db.ClinicDoctors.IgnoreQueryFilters().Select(d => d.Code), "DR-", 3, ct);
            // Soft-deleted doctors still hold their codes, so the uniqueness check ignores query
            // filters.
            if (await _db.ClinicDoctors.IgnoreQueryFilters().AnyAsync(d => d.Code == code, ct))
                throw new InvalidOperationException($"Doctor code {code} is already used.");
            doctor = new ClinicDoctor { Code = code };
            _db.ClinicDoctors.Add(doctor);
        }
        else
        {
            doctor = await _db.ClinicDoctors.FirstOrDefaultAsync(d => d.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Doctor not found.");
            var newCode = Opt(dto.Code);
            // A blank code on edit keeps the current code instead of clearing it.
            if (newCode != null && newCode != doctor.Code)
            {
                if (await _db.ClinicDoctors.IgnoreQueryFilters().AnyAsync(d => d.Code == newCode && d.Id != doctor.Id, ct))
                    throw new InvalidOperationException($"Doctor code {newCode} is already used.");
                doctor.Code = newCode;
            }
        }

        doctor.Name = dto.Name.Trim();
        doctor.Speciality = Opt(dto.Speciality);
        doctor.RegistrationNo = Opt(dto.RegistrationNo);
        doctor.Phone = Opt(dto.Phone);
        doctor.ConsultationFee = dto.ConsultationFee;
        doctor.SharePct = dto.SharePct;
        doctor.IsActive = dto.IsActive;
        await _db.SaveChangesAsync(ct);
        return doctor.Id;
    }

    // ----------------------------------------------------------- patients

    internal static int? AgeOf(ClinicPatient p, DateTime today)
    {
        if (p.DateOfBirth is { } dob)
        {
            var d = dob.Date;
            var age = today.Year - d.Year;
            // Someone born on 10 March and checked on 9 March, 24 calendar years later, is still
            // 23.
            if (d > today.AddYears(-age)) age--;                 // birthday not reached yet this year
            // A date of birth after today yields 0 rather than a negative age.
            return Math.Max(0, age);
        }
        if (p.AgeYears is { } recorded)
        {
            // A recorded age grows by the whole years passed since it was recorded.
            var since = 0;
            if (p.AgeRecordedOn is { } on)
            {
                since = today.Year - on.Year;
                // The same whole-year rule as for birthdays. An age of 30 recorded three years and
                // one day ago reads 33. With no recording date it never grows.
                if (on.Date.AddYears(since) > today) since--;
            }
            return recorded + Math.Max(0, since);
        }
        return null;
    }

    private static ClinicPatientDto ToDto(ClinicPatient p, string? panelName) => new(p.Id, p.Mrn,
        p.Name, p.DateOfBirth, p.AgeYears, p.Gender.ToString(), p.Phone, p.NationalId, p.Address,
        p.Allergies, p.Notes, p.PanelCustomerId, panelName, p.PanelMemberNo, p.FamilyHeadPatientId,
        p.IsActive, AgeOf(p, DateTime.Today));

    public async Task<IReadOnlyList<ClinicPatientDto>> SearchPatientsAsync(string? text, int take = 50,
        bool includeInactive = false, CancellationToken ct = default)
    {
        IQueryable<ClinicPatient> q = _db.ClinicPatients.AsNoTracking().Include(p => p.PanelCustomer)
            .Where(p => includeInactive || p.IsActive);
        // Blank or whitespace text means no filter, and the list falls back to the first patients
        // by name.
        var t = Clean(text);
        if (t.Length > 0)
            q = q.Where(p => p.Name.Contains(t) || p.Mrn.Contains(t) ||
                (p.Phone != null && p.Phone.Contains(t)) ||
                (p.NationalId != null && p.NationalId.Contains(t)));

        // A take of zero or less still returns one row. Anything above 500 returns 500.
        var rows = await q.OrderBy(p => p.Name).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        return rows.Select(p => ToDto(p, p.PanelCustomer?.Name)).ToList();
    }

    public async Task<ClinicPatientDto?> GetPatientAsync(int id, CancellationToken ct = default)
    {
        var p = await _db.ClinicPatients.AsNoTracking().Include(x => x.PanelCustomer)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        return p == null ? null : ToDto(p, p.PanelCustomer?.Name);
    }

    public async Task<int> SavePatientAsync(UpsertClinicPatientDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Enter the patient's name.");
        if (dto.AgeYears is { } a && (a < 0 || a > 130))
            throw new InvalidOperationException("Enter a sensible age.");
        if (dto.DateOfBirth is { } bd && bd.Date > DateTime.Today)
            throw new InvalidOperationException("The date of birth cannot be in the future.");

        var gender = Enum.TryParse<PatientGender>(dto.Gender, out var g) ? g : PatientGender.Unknown;

        ClinicPatient patient;
        if (dto.Id == 0)
        {
            // The MRN is assigned by us, never typed: a busy desk needs zero keystrokes for a
            // new patient, and a free-text ID guarantees duplicates within a week.
            patient = new ClinicPatient
            {
                Mrn = await NextCodeAsync(_db.ClinicPatients.IgnoreQueryFilters().Select(p => p.Mrn),
                    "MRN-", 6, ct)
            };
            _db.ClinicPatients.Add(patient);
        }
        else
        {
            patient = await _db.ClinicPatients.FirstOrDefaultAsync(p => p.Id == dto.Id, ct)
                ?? throw new InvalidOperationException("Patient not found.");
            // Only checked on edit. A new patient has no id yet, so it cannot point at itself.
            if (dto.FamilyHeadPatientId == patient.Id)
                throw new InvalidOperationException("A patient cannot be their own family head.");
        }

        patient.Name = dto.Name.Trim();
        // What we know decides what we store. A typed date of birth is the source of truth; a
        // bare age is kept as a recorded age, dated so it still shows the right number years later.
        patient.DateOfBirth = dto.DateOfBirth?.Date;
        // When both a date of birth and an age arrive, the date wins and the recorded age is
        // cleared.
        if (dto.DateOfBirth is null && dto.AgeYears is not null)
        {
            // The recording date only moves when the age changes. Re-saving an unchanged patient
            // keeps the original date, so the age keeps growing from it.
            if (patient.AgeYears != dto.AgeYears || patient.AgeRecordedOn is null)
                patient.AgeRecordedOn = DateTime.Today;
            patient.AgeYears = dto.AgeYears;
        }
        else
        {
            patient.AgeYears = null;
            patient.AgeRecordedOn = null;
        }

        patient.Gender = gender;
        patient.Phone = Opt(dto.Phone);
        patient.NationalId = Opt(dto.NationalId);
        patient.Address = Opt(dto.Address);
        patient.Allergies = Opt(dto.Allergies);
        patient.Notes = Opt(dto.Notes);
        patient.PanelCustomerId = dto.PanelCustomerId;
        patient.PanelMemberNo = Opt(dto.PanelMemberNo);
        patient.FamilyHeadPatientId = dto.FamilyHeadPatientId;
        patient.IsActive = dto.IsActive;

        // Two desks saving at once can be handed the same number; the loser gets a clean
        // re-number and another try rather than an exception.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await _db.SaveChangesAsync(ct);
                break;
            }
            catch (DbUpdateException) when (dto.Id == 0 && attempt < 3)
            {
                // The failed entity is still tracked as Added, so changing its MRN and saving
                // again inserts it under the new number.
                patient.Mrn = await NextCodeAsync(_db.ClinicPatients.IgnoreQueryFilters().Select(p => p.Mrn),
                    "MRN-", 6, ct);
            }
        }

        return patient.Id;
    }

    // ----------------------------------------------------------- panels / services / pricing

    public async Task<IReadOnlyList<ClinicOptionDto>> GetPanelsAsync(CancellationToken ct = default)
    {
        return (await CustomerService.ActivePanelsAsync(_db, ct)).Select(p => new ClinicOptionDto(p.Id, p.Name)).ToList();
    }

    public async Task<IReadOnlyList<ClinicOptionDto>> GetTaxRatesAsync(CancellationToken ct = default)
    {
        return (await _db.TaxRates.AsNoTracking()
                .Where(t => t.IsActive).OrderBy(t => t.Rate).ToListAsync(ct))
            .Select(t => new ClinicOptionDto(t.Id, $"{t.Name} ({t.Rate:0.##}%)")).ToList();
    }

    public async Task<IReadOnlyList<ClinicServiceDto>> GetServicesAsync(bool includeInactive = false,
        CancellationToken ct = default)
    {
        var rows = await _db.ClinicServiceItems.AsNoTracking()
            .Include(s => s.Product).ThenInclude(p => p.TaxRate)
            .Include(s => s.PanelPrices).ThenInclude(pp => pp.PanelCustomer)
            .Where(s => includeInactive || s.IsActive)
            .ToListAsync(ct);

        // Sorting happens in memory after loading. Services with no category sort first.
        return rows.OrderBy(s => s.Category).ThenBy(s => s.Product.Name)
            .Select(s => new ClinicServiceDto(s.Id, s.ProductId, s.Product.Code, s.Product.Name,
            s.Category, s.Product.SalePrice, s.Product.TaxRateId, s.Product.TaxRate?.Rate ?? 0m,
            s.DoctorShareApplies, s.IsActive,
            s.PanelPrices.Select(pp => new ClinicPanelPriceDto(pp.PanelCustomerId,
                pp.PanelCustomer?.Name ?? "", pp.Price)).ToList()))
            .ToList();
    }

    /// <summary>
    /// The VAT rate a new clinic service starts on. Tax setup, not pricing, so it lives here next
    /// to the service it is for rather than hard coding a rate a given build would never use.
    /// </summary>
    public async Task<int> DefaultServiceTaxRateIdAsync(CancellationToken ct = default)
    {
        var rates = (await _db.TaxRates.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct)).ToList();
        return TaxRatePolicy.ChooseDefaultRateId(rates);
    }

#if LEGACY_DUPLICATE // another data model (ProductDto, IProductService.SaveAsync); SaveServiceAsync of ClinicService.SaveService.cs stands
    public async Task<int> SaveServiceAsync(UpsertClinicServiceDto dto, int userId, CancellationToken ct = default)
    {
        // Only the main price is checked here. Panel prices of zero or less are dropped further
        // down instead of being rejected.
        if (dto.Price < 0) throw new InvalidOperationException("The price cannot be negative.");

        var (includeVat, rateMode) = await PricingAsync(ct);

        // The service reuses the product table rather than keeping a price book of its own: one
        // catalogue is what decides what a screen, a panel report and a tax return all agree on.
        var product = new ProductDto
        {
            Id = dto.ProductId ?? 0,
            Code = dto.Code,
            Name = dto.Name,
            // When sticker prices carry VAT, the consultation fee is what the patient pays: the
            // doctor's share and the clinic's revenue are taken back out of it at bill time, and
            // the VAT on the same money goes to the tax authority.
            SalePrice = includeVat ? VatLineCalculator.GrossToNet(dto.Price, dto.TaxRateId, rateMode) : dto.Price,
            Barcode = null,
            Description = dto.Category,
            TrackStock = false,
            CurrentStock = 0,
            AverageCost = 0,
            TaxRateId = dto.TaxRateId,
            IsActive = dto.IsActive
        };

        var productId = await _products.SaveAsync(product, userId, ct);
        // Filters are ignored so that an inactive or soft-deleted service row for this product is
        // reused rather than duplicated.
        var existing = await _db.ClinicServiceItems.IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.ProductId == productId, ct);
        ClinicServiceItem item;
        if (existing is null)
        {
            item = new ClinicServiceItem { ProductId = productId };
            _db.ClinicServiceItems.Add(item);
        }
        else item = existing;

        item.Category = Opt(dto.Category);
        item.DoctorShareApplies = dto.DoctorShareApplies;
        item.IsActive = dto.IsActive;

        // Replace the per-panel prices wholesale: the grid shows the full saved set, so the
        // simplest way to honour an edit or a removal is to drop and re-add the rows.
        var oldPanelPrices = await _db.ClinicServicePanelPrices
            .Where(p => p.ClinicServiceItemId == item.Id).ToListAsync(ct);
        // Removing the stored rows and clearing the loaded collection keeps the delete and the
        // re-add from colliding in the change tracker. For a new item the id is still 0, so
        // nothing is found.
        _db.ClinicServicePanelPrices.RemoveRange(oldPanelPrices);
        item.PanelPrices.Clear();
        foreach (var pp in dto.PanelPrices)
        {
            if (pp.Price > 0)
            {
                // Panel prices are converted with the service's own tax rate and mode, the same
                // way as the main price.
                var panelPrice = includeVat
                    ? VatLineCalculator.GrossToNet(pp.Price, dto.TaxRateId, rateMode) : pp.Price;
                item.PanelPrices.Add(new ClinicServicePanelPrice
                {
                    PanelCustomerId = pp.PanelCustomerId,
                    Price = panelPrice
                });
            }
        }

        await _db.SaveChangesAsync(ct);
        return item.Id;
    }
#endif

    private async Task<(bool IncludeVat, int RateMode)> PricingAsync(CancellationToken ct)
    {
        // With no settings row, prices are treated as excluding VAT.
        var includeVat = await _db.ZatcaSettings.AsNoTracking()
            .Select(s => (bool?)s.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;
        // The mode is 2 when the brand, VAT-inclusive prices or any enabled settings row calls for
        // it, and 0 otherwise. The same mode must be used wherever these prices are converted
        // back.
        var zatca = AppBrand.IsArabian || includeVat ||
            await _db.ZatcaSettings.AsNoTracking().AnyAsync(s => s.IsEnabled, ct);
        return (includeVat, zatca ? 2 : 0);
    }

    /// <summary>Derives the invoice totals from the same line arithmetic the desk uses, so the
    /// figure on a queue card can never disagree with the figure on the bill it becomes.</summary>
    private static (decimal Total, decimal Vat) Totals(IEnumerable<(decimal Qty, decimal Price, decimal Disc,
        decimal TaxRate)> lines, bool includeVat)
    {
        decimal total = 0, vat = 0;
        foreach (var l in lines)
        {
            var calc = VatLineCalculator.Compute(l.Qty, l.Price, l.Disc, l.TaxRate, includeVat);
            // The total is the sum of the taxable amounts, so it excludes VAT. VAT is summed
            // separately.
            total += calc.TaxableAmount;
            vat += calc.TaxAmount;
        }
        return (total, vat);
    }
}
