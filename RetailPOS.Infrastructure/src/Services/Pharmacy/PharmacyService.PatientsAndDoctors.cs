/*
 * Looks up active clinic patients and doctors for pharmacy pickers, and adds new ones from minimal
 * details. Both searches keep only active rows, optionally narrow them by a trimmed substring
 * across several fields, sort by name and return at most 30 option DTOs. The quick-add methods
 * require a name, pass the record to the clinic service to save, then read the saved row back by
 * its returned id into the same DTO shape the searches return.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    public async Task<IReadOnlyList<PharmacyPatientOptionDto>> SearchPatientsAsync(string? text, CancellationToken ct = default)
    {
        var q = _db.ClinicPatients.AsNoTracking().Where(p => p.IsActive);
        // Null, empty or whitespace text skips the filter, so the first 30 active patients by name
        // come back.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            // Phone and national id can be null, so they are checked first; a row whose phone and
            // national id are both null matches only on name or MRN.
            q = q.Where(p => p.Name.Contains(t) || p.Mrn.Contains(t)
                || (p.Phone != null && p.Phone.Contains(t))
                || (p.NationalId != null && p.NationalId.Contains(t)));
        }
        // Sorting before Take makes the 30-row cap keep the first names alphabetically.
        return await q.OrderBy(p => p.Name).Take(30).Select(p => new PharmacyPatientOptionDto(
            p.Id, p.Mrn, p.Name, p.Phone, p.NationalId, p.Allergies,
            p.PanelCustomerId, p.PanelMemberNo,
            p.PanelCustomer != null ? p.PanelCustomer.Name : null)).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<PharmacyDoctorOptionDto>> SearchDoctorsAsync(string? text, CancellationToken ct = default)
    {
        var q = _db.ClinicDoctors.AsNoTracking().Where(d => d.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            q = q.Where(d => d.Name.Contains(t) || (d.RegistrationNo != null && d.RegistrationNo.Contains(t)));
        }
        return await q.OrderBy(d => d.Name).Take(30)
            .Select(d => new PharmacyDoctorOptionDto(d.Id, d.Name, d.RegistrationNo, d.Speciality))
            .ToListAsync(ct);
    }

    // ── Quick-add accounts (pharmacy variant — no date-of-birth needed) ───
    public async Task<PharmacyPatientOptionDto> QuickAddPatientAsync(QuickPatientDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the patient's name.");
        var id = await _clinic.SavePatientAsync(new UpsertClinicPatientDto(
            0, dto.Name.Trim(), null, null, "Unspecified", dto.Phone, dto.NationalId, null, dto.Allergies, null, null, null, null, true), ct);
        // FirstAsync throws if no row has the returned id. The panel customer name is always null
        // here.
        return await _db.ClinicPatients.AsNoTracking().Where(p => p.Id == id)
            .Select(p => new PharmacyPatientOptionDto(p.Id, p.Mrn, p.Name, p.Phone, p.NationalId, p.Allergies,
                p.PanelCustomerId, p.PanelMemberNo, null)).FirstAsync(ct);
    }

    public async Task<PharmacyDoctorOptionDto> QuickAddDoctorAsync(QuickDoctorDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) throw new InvalidOperationException("Enter the doctor's name.");
        var id = await _clinic.SaveDoctorAsync(new UpsertClinicDoctorDto(
            0, null, dto.Name.Trim(), null, dto.RegistrationNo, null, 0m, 0m, true), ct);
        return await _db.ClinicDoctors.AsNoTracking().Where(d => d.Id == id)
            .Select(d => new PharmacyDoctorOptionDto(d.Id, d.Name, d.RegistrationNo, d.Speciality)).FirstAsync(ct);
    }
}
