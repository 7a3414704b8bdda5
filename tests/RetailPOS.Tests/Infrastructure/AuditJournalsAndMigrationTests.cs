/*
 * Checks three services on a fresh ModuleHost for each test: an edit is audited with its before
 * and after values, the Manual Journals report shows only entries keyed in by hand, and the data
 * migration lists product packs and builds a template for them.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Tests.Modules;

namespace RetailPOS.Tests.Infrastructure;

/// <summary>
/// The audit trail of an edit, the Manual Journals report and the data migration's modules,
/// through the services as their screens call them.
/// </summary>
public class AuditJournalsAndMigrationTests
{
    [Fact]
    public async Task Audit_update_row_carries_the_old_and_the_new_value()
    {
        await using var h = await ModuleHost.StartAsync();
        // Read without tracking before the rename, so the old name comes straight from the
        // database.
        var oldName = (await h.Db.Terminals.AsNoTracking().SingleAsync(t => t.Id == h.TerminalId)).Name;

        await h.Get<ITerminalService>().RenameTerminalAsync(h.TerminalId, "Front till");

        // Single fails if the rename left no update row for this terminal among the latest 100
        // entries, or left more than one.
        var row = Assert.Single(await h.Get<IAuditTrailService>().GetRecentAsync(100),
            r => r.RecordType == "Terminal" && r.RecordId == h.TerminalId && r.Action == "Update");
        Assert.Contains(oldName, row.OldValuesJson);
        Assert.Contains("Front till", row.NewValuesJson);
    }

    [Fact]
    public async Task Manual_journals_report_lists_only_entries_keyed_in_by_hand()
    {
        await using var h = await ModuleHost.StartAsync();
        var cash = (await h.Db.GetSystemAccountAsync("1000")).Id;
        var expense = (await h.Db.GetSystemAccountAsync("5100")).Id;
        // A balanced entry, with 12 debited to expense and 12 credited to cash.
        var manualId = await h.Get<IAccountingService>().PostManualJournalEntryAsync(new CreateManualJournalEntryDto(
            DateTime.Today, "Tea", null, [new JournalEntryLineInputDto(expense, 12m, 0m), new JournalEntryLineInputDto(cash, 0m, 12m)]));
        // A shift closed short posts an automatic journal voucher.
        var shifts = h.Get<IShiftService>();
        // Opening with 50 and counting 40 leaves the shift 10 short.
        await shifts.CloseShiftAsync(new CloseShiftRequest(await shifts.OpenShiftAsync(new OpenShiftRequest(h.TerminalId, h.UserId, 50m)), 40m));

        var report = await h.Get<IReportLibraryService>().RunAsync("acc.manualJournals",
            new ReportParametersDto { FromDate = DateTime.Today, ToDate = DateTime.Today });

        var voucherNo = await h.Db.JournalEntries.Where(j => j.Id == manualId).Select(j => j.VoucherNo).SingleAsync();
        // The two rows are the two lines of the manual entry, and the shift's voucher adds none.
        Assert.Equal(2, report.Rows.Count);
        Assert.All(report.Rows, r => Assert.Equal(voucherNo, r[0]));
    }

    [Fact]
    public async Task Data_migration_offers_the_product_pack_import()
    {
        await using var h = await ModuleHost.StartAsync();
        var migration = h.Get<IDataMigrationService>();

        Assert.Contains(migration.GetModules(), m => m.Key == "productpacks");
        Assert.NotEmpty(migration.BuildTemplate("productpacks"));
    }
}
