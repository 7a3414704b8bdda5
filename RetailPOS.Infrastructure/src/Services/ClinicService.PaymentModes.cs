using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services;

public partial class ClinicService : IClinicService
{
    /// <summary>
    /// Fixed list of patient payment modes; readonly fixes the array reference only, not its
    /// entries.
    /// </summary>
    private static readonly string[] PatientPaymentModes = { "Cash", "Card", "Bank", "Wallet", "UpiQr", "Cheque" };

#if LEGACY_DUPLICATE // another version (a services host the program lacks); GetSettlementsAsync of ClinicService.Settlements.cs stands
    /// <summary>
    /// Leaving doctorId null returns settlements for all doctors in the range.
    /// </summary>
    public async Task<IReadOnlyList<ClinicDoctorSettlementDto>> GetSettlementsAsync(
        DateTime fromDate, DateTime toDate, int? doctorId = null, CancellationToken ct = default)
    {
        var h = await GetRequiredServicesHostAsync();
        return await h.Clinic.GetSettlementsAsync(fromDate, toDate, doctorId, ct);
    }
#endif
}
