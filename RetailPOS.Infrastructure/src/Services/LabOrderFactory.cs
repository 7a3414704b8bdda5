using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Builds a <see cref="LabOrder"/> from active/multi-select service item ids, stamping the shared
/// barcode / order-number scheme.
///
/// Deliberately persistence-agnostic: it only reads from the DbContext and returns the new, unsaved order
/// (or null when none of the ids maps to a lab test or panel). The caller adds and SAVES it, and may first
/// enlist extra children so that everything lands in one save.
/// </summary>
internal static class LabOrderFactory
{
    public static async Task<LabOrder?> BuildAsync(
        RetailPosDbContext db, int patientId, IEnumerable<int> serviceItemIds,
        int? referrerDoctorId, string? referrerName, DateTime now, CancellationToken ct)
    {
        var ids = serviceItemIds.Distinct().ToList();
        var tests = await db.LabTests.Where(t => ids.Contains(t.ClinicServiceItemId) && t.IsActive)
                                     .OrderBy(t => t.SortOrder).ThenBy(t => t.Name).ToListAsync(ct);
        var panels = await db.LabPanels.Include(p => p.Tests)
                                       .Where(p => ids.Contains(p.ClinicServiceItemId)).ToListAsync(ct);
        if (tests.Count == 0 && panels.Count == 0) return null;

        var order = new LabOrder
        {
            PatientId = patientId, OrderDate = now,
            Status = LabOrderStatus.Ordered,
            ReferrerDoctorId = referrerDoctorId,
            ReferrerName = string.IsNullOrWhiteSpace(referrerName) ? null : referrerName.Trim()
        };
        // A test picked on its own and also inside a panel is added once, at its first place, with
        // no LabPanelId. n keeps SortOrder gap-free.
        var seen = new HashSet<int>(); var n = 0;
        foreach (var t in tests)   // standalone tests first
            if (seen.Add(t.Id)) order.Items.Add(new LabOrderItem { LabTestId = t.Id, SortOrder = n++ });
        foreach (var pn in panels)  // then each panel's components
            foreach (var pt in pn.Tests.OrderBy(x => x.SortOrder))
                if (seen.Add(pt.LabTestId))
                    order.Items.Add(new LabOrderItem { LabTestId = pt.LabTestId, LabPanelId = pn.Id, SortOrder = n++ });

        var prefix = "LAB-" + now.ToString("yyMM") + "-";
        // IgnoreQueryFilters keeps rows hidden by global query filters in the count, so their
        // numbers are not handed out again. With 12 matching orders this month the result ends in
        // -0013.
        var seq = await db.LabOrders.IgnoreQueryFilters().CountAsync(o => o.OrderNo.StartsWith(prefix), ct) + 1;
        order.OrderNo = prefix + seq.ToString("D4");

        var day = "L" + now.ToString("yyMMdd");
        var bseq = await db.LabOrders.IgnoreQueryFilters().CountAsync(o => o.SampleBarcode.StartsWith(day), ct) + 1;
        // The barcode is "L", the day as yyMMdd, then a daily count padded to four digits. Past
        // 9999 it simply gets longer.
        order.SampleBarcode = day + bseq.ToString("D4");
        return order;
    }
}
