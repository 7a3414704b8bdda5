/*
 * Stores and reads prescriptions through the EF Core context, tracking how much of each line has
 * been dispensed and rolling that up into a prescription status. Creation is bracketed by
 * DemoMode.Check and DemoMode.Record calls for "Prescriptions" with a count of 1. Reads load lines
 * with their product and sales invoice without change tracking, then flatten them through one
 * shared mapper. Dispensing loads a line together with all its sibling lines, so the status can be
 * recomputed across every line before a single save.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services
{
    public class PrescriptionService : IPrescriptionService
    {
        private readonly RetailPosDbContext _db;

        public PrescriptionService(RetailPosDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// New prescriptions always start Pending with zero dispensed on every line; the Id is
        /// returned after SaveChangesAsync, which fills in the database-generated key.
        /// </summary>
        private async Task<int> CreateCoreAsync(CreatePrescriptionDto dto, CancellationToken ct = default)
        {
            var prescription = new Prescription
            {
                PrescriptionDate = dto.PrescriptionDate,
                PatientName = dto.PatientName,
                PatientCnic = dto.PatientCnic,
                PatientPhone = dto.PatientPhone,
                DoctorName = dto.DoctorName,
                DoctorLicenseNumber = dto.DoctorLicenseNumber,
                ImagePath = dto.ImagePath,
                Notes = dto.Notes,
                Status = PrescriptionStatus.Pending
            };

            // An empty Lines collection still saves a prescription with no lines.
            foreach (var line in dto.Lines)
            {
                prescription.Lines.Add(new PrescriptionLine
                {
                    ProductId = line.ProductId,
                    Dosage = line.Dosage,
                    QuantityPrescribed = line.QuantityPrescribed,
                    QuantityDispensed = 0
                });
            }

            _db.Prescriptions.Add(prescription);
            await _db.SaveChangesAsync(ct);
            return prescription.Id;
        }

        public async Task<int> CreateAsync(CreatePrescriptionDto dto, CancellationToken ct = default)
        {
            // Check runs before the insert and Record only after it completes, so a save that
            // throws is never recorded.
            DemoMode.Check("Prescriptions", 1);
            var id = await CreateCoreAsync(dto, ct);
            DemoMode.Record("Prescriptions", 1);
            return id;
        }

        public async Task<PrescriptionResultDto?> GetByIdAsync(int id, CancellationToken ct = default)
        {
            var prescription = await _db.Prescriptions
                .AsNoTracking()
                .Include(p => p.Lines).ThenInclude(l => l.Product)
                .Include(p => p.Lines).ThenInclude(l => l.SalesInvoice)
                .FirstOrDefaultAsync(p => p.Id == id, ct);

            return prescription is null ? null : MapToResultDto(prescription);
        }

        public async Task<IReadOnlyList<PrescriptionResultDto>> SearchAsync(string? patientName, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
        {
            // The time part of toDate is dropped and one day added, used as an exclusive upper
            // bound, so every timestamp on the end date matches; for example, 5 March 14:30
            // becomes 6 March 00:00. fromDate is compared as passed, time included.
            var toDateInclusive = toDate.Date.AddDays(1);
            var query = _db.Prescriptions
                .AsNoTracking()
                .Include(p => p.Lines).ThenInclude(l => l.Product)
                .Include(p => p.Lines).ThenInclude(l => l.SalesInvoice)
                .Where(p => p.PrescriptionDate >= fromDate && p.PrescriptionDate < toDateInclusive);

            // Blank or whitespace names skip the name filter, so the date range alone applies.
            if (!string.IsNullOrWhiteSpace(patientName))
            {
                query = query.Where(p => p.PatientName.Contains(patientName));
            }

            var results = await query.OrderByDescending(p => p.PrescriptionDate).ToListAsync(ct);
            // Mapping runs in memory after the query, on the already-loaded lines.
            return results.Select(MapToResultDto).ToList();
        }

        public async Task MarkLineDispensedAsync(DispensePrescriptionLineDto dto, int? salesInvoiceId, CancellationToken ct = default)
        {
            // The line is tracked so the changes below are persisted, and its prescription's Lines
            // are included so the status check sees every sibling line.
            var line = await _db.PrescriptionLines
                .Include(l => l.Prescription).ThenInclude(p => p.Lines)
                .FirstOrDefaultAsync(l => l.Id == dto.PrescriptionLineId, ct)
                ?? throw new KeyNotFoundException($"Prescription line {dto.PrescriptionLineId} not found.");

            // Example: 10 prescribed and 7 dispensed leave 3; asking for 4 throws, while asking
            // for 3 brings the line to 10.
            var remaining = line.QuantityPrescribed - line.QuantityDispensed;
            if (dto.QuantityToDispense > remaining)
            {
                throw new InvalidOperationException(
                    $"Cannot dispense {dto.QuantityToDispense} - only {remaining} remaining on this line.");
            }

            line.QuantityDispensed += dto.QuantityToDispense;
            // A null invoice id leaves any earlier invoice link on the line unchanged.
            if (salesInvoiceId.HasValue)
            {
                line.SalesInvoiceId = salesInvoiceId;
            }

            var prescription = line.Prescription;
            var allFulfilled = prescription.Lines.All(l => l.QuantityDispensed >= l.QuantityPrescribed);
            var anyDispensed = prescription.Lines.Any(l => l.QuantityDispensed > 0);

            // The status becomes Fulfilled only when every line has reached its prescribed
            // quantity, PartiallyFulfilled when any line has some dispensed, and Pending
            // otherwise.
            prescription.Status = allFulfilled
                ? PrescriptionStatus.Fulfilled
                : anyDispensed
                    ? PrescriptionStatus.PartiallyFulfilled
                    : PrescriptionStatus.Pending;

            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// The status is exposed as the enum name; a missing product maps to an empty name and a
        /// missing invoice to a null invoice number.
        /// </summary>
        private static PrescriptionResultDto MapToResultDto(Prescription p) =>
            new(
                p.Id,
                p.PrescriptionDate,
                p.PatientName,
                p.PatientCnic,
                p.PatientPhone,
                p.DoctorName,
                p.DoctorLicenseNumber,
                p.ImagePath,
                p.Notes,
                p.Status.ToString(),
                p.Lines.Select(l => new PrescriptionLineResultDto(
                    l.Id,
                    l.ProductId,
                    l.Product?.Name ?? string.Empty,
                    l.Dosage,
                    l.QuantityPrescribed,
                    l.QuantityDispensed,
                    l.SalesInvoiceId,
                    l.SalesInvoice?.InvoiceNo)).ToList());
    }
}
