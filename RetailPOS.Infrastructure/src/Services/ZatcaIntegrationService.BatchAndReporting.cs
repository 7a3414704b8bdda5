/*
 * Sends signed ZATCA invoices and credit notes from their submission queues and records the
 * outcome of each send. ReportPendingAsync is an unattended round over every due row, in ICV
 * order, that ends with a saved status line. SubmitBatchAsync sends documents a user picked and
 * adds any unreported original invoice that a picked credit note refers to. Both stop sending once
 * ZATCA can't be reached. Both work through the shared _db context, and the batch path clears its
 * change tracker after each item. WithChainLockAsync serializes work per VAT number and
 * environment.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Infrastructure.Services;

public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    /// <summary>Store the outcome on the queue row and say &quot;not possible&quot; to the caller.</summary>
    private async Task<SubmitOutcome> RecordFailureAsync(IZatcaSubmissionRow row, string message, CancellationToken ct)
    {
        // Marks the row as not possible, keeps at most 1000 characters of the message and counts
        // one more retry. SaveChangesAsync persists every change tracked by the context, not just
        // this row, and the caller gets the stored, possibly cut, message.
        row.Status = ZatcaSubmissionStatus.NotPossible;
        row.ErrorMessage = message.Length > 1000 ? message[..1000] : message;
        row.RetryCount++;
        await _db.SaveChangesAsync(ct);
        return new SubmitOutcome(SendResult.NotPossible, null, row.ErrorMessage);
    }

    /// <summary>Our own XML carries the invoice number in its ID element.</summary>
    private static string DocumentNumberOf(IZatcaSubmissionRow row)
    {
        var xml = row.SignedXml ?? "";
        // Searches for the first ID element after the ProfileID close. If there is no ProfileID,
        // IndexOf gives -1, so the search starts at 0, the start of the text.
        var idStart = xml.IndexOf("<cbc:ID>", xml.IndexOf("</cbc:ProfileID>", StringComparison.Ordinal) + 1, StringComparison.Ordinal);
        if (idStart < 0) return "document";
        idStart += "<cbc:ID>".Length;
        var idEnd = xml.IndexOf("</cbc:ID>", idStart, StringComparison.Ordinal);
        // An empty ID element gives idEnd == idStart, so it falls back to "document" as well.
        return idEnd > idStart ? xml[idStart..idEnd] : "document";
    }

    /// <summary>
    /// Each call builds a new engine from the context's store, API client, company and state store.
    /// </summary>
    private static ZatcaService NewZatcaService(EngineContext ctx) =>
        new(ctx.Store, ctx.Api, new InvoiceProcessor(ctx.Company, ctx.Store, ctx.Api), ctx.StateStore);

    /// <summary>
    /// Runs the body under one chain lock per VAT number and environment:
    /// an in-process lock on SQLite, an exclusive transaction-owned
    /// sp_getapplock on SQL Server.
    /// </summary>
    private async Task<T> WithChainLockAsync<T>(EngineContext ctx, Func<Task<T>> body, CancellationToken ct)
    {
        // The resource has the form "Zatca:" + VAT + ":" + environment, so two environments of one
        // company lock separately.
        var resource = "Zatca:" + ctx.Company.NormalizedVat + ":" + ctx.Env.Name();

        // The SQLite path waits up to 75000 ms for the in-process lock and releases it when the
        // using block disposes it, including when body throws.
        if (_db.Database.IsSqlite())
        {
            // SQLite: one process, no cross-process contention.
            using (await InProcessAppLock.AcquireAsync(resource, 75000, ct))
                return await body.Invoke();
        }

        // SQL Server: the lock is owned by a transaction on a dedicated
        // connection; committing that transaction releases it.
        await using var connection = new SqlConnection(_db.Database.GetConnectionString());
        // The connection is separate from the DbContext's, so the lock's transaction does not wrap
        // the database work that body does through _db.
        await connection.OpenAsync(ct);
        // If body throws, the transaction is disposed without a commit and rolls back, which also
        // releases the transaction-owned lock.
        await using var transaction = await connection.BeginTransactionAsync(ct);

        await using (var lockCommand = connection.CreateCommand())
        {
            // SqlClient refuses to run a command on a connection with a pending local transaction
            // unless the command is enlisted in it.
            lockCommand.Transaction = (SqlTransaction)transaction;
            lockCommand.CommandType = CommandType.StoredProcedure;
            lockCommand.CommandText = "sp_getapplock";
            lockCommand.Parameters.Add(new SqlParameter("@Resource", resource));
            lockCommand.Parameters.Add(new SqlParameter("@LockMode", "Exclusive"));
            lockCommand.Parameters.Add(new SqlParameter("@LockOwner", "Transaction"));
            // A wait of 75000 ms, 75 seconds, the same as the SQLite path.
            lockCommand.Parameters.Add(new SqlParameter("@LockTimeout", 75000));
            var returnValue = new SqlParameter { Direction = ParameterDirection.ReturnValue, SqlDbType = SqlDbType.Int };
            lockCommand.Parameters.Add(returnValue);

            await lockCommand.ExecuteNonQueryAsync(ct);
            // sp_getapplock returns 0 or more when the lock is granted and a negative value when
            // it is not, such as on a timeout.
            if ((int)returnValue.Value! < 0)
                throw new InvalidOperationException("Could not acquire the ZATCA chain lock in time - another terminal may be stuck mid-signing.");
        }

        var result = await body.Invoke();
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Sends every signed, not yet reported document whose retry time has come,
    /// lowest ICV first. In manual mode only standard documents are sent.
    /// Returns how many were accepted.
    /// </summary>
    public async Task<int> ReportPendingAsync(CancellationToken ct = default)
    {
        // Without active settings the round returns 0 and leaves the status line untouched.
        var active = await GetActiveSettingsAsync(ct);
        if (active == null) return 0;

        var manual = await IsManualModeAsync(ct);
        // now is read once, so both queries use the same cutoff for NextAttemptAt.
        var now = DateTime.UtcNow;
        var invoices = await _db.ZatcaInvoiceSubmissions.Where(s =>
            s.Status != ZatcaSubmissionStatus.Reported && s.SignedXml != null &&
            (!manual || s.DocumentType == "standard") && (s.NextAttemptAt == null || s.NextAttemptAt <= now))
            .ToListAsync(ct);
        var creditNotes = await _db.ZatcaCreditNoteSubmissions.Where(s =>
            s.Status != ZatcaSubmissionStatus.Reported && s.SignedXml != null &&
            (!manual || s.DocumentType == "standard") && (s.NextAttemptAt == null || s.NextAttemptAt <= now))
            .ToListAsync(ct);

        // Rows without an ICV map to int.MaxValue and go last. OrderBy is stable, so with equal
        // ICVs invoices stay ahead of credit notes. Example: invoice ICV 7, credit ICV 5, invoice
        // with no ICV gives credit 5, invoice 7, then the invoice without an ICV.
        var queue = invoices.Select(r => ((IZatcaSubmissionRow)r, "invoice"))
            .Concat(creditNotes.Select(r => ((IZatcaSubmissionRow)r, "credit")))
            .OrderBy(x => x.Item1.Icv ?? int.MaxValue).ToList();
        if (queue.Count == 0)
        {
            await SetReporterStatusAsync("OK - nothing waiting to be sent.", ct);
            return 0;
        }
        // The context is built only once there is something to send.
        var ctx = await BuildContextAsync(ct, false);
        int accepted = 0;
        var status = "OK";
        foreach (var (row, kind) in queue)
        {
            ct.ThrowIfCancellationRequested();
            // A credit note waits until the invoice it cancels has been reported.
            if (kind == "credit" && !await OriginalInvoiceReportedAsync((ZatcaCreditNoteSubmission)row, ct)) continue;

            var outcome = await SendSignedAsync(row, ctx, kind, ct);
            // Only Unreachable and Blocked end the round. Any other result moves on to the next
            // row, and the status stays "OK".
            if (outcome.Result == SendResult.Accepted) accepted++;
            else if (outcome.Result == SendResult.Unreachable)
            { status = "Offline - ZATCA could not be reached; will try again at the next round."; break; }
            else if (outcome.Result == SendResult.Blocked)
            { status = "Paused - " + outcome.Message; break; }
        }
        await SetReporterStatusAsync(status, ct);
        return accepted;
    }

    private async Task SetReporterStatusAsync(string status, CancellationToken ct)
    {
        // Best effort - saving the status line must never fail the round.
        try
        {
            var text = status.Length > 400 ? status[..400] : status;
            // The setting is written only when the text changed, which avoids a write every round.
            if (await _settingsService.GetValueAsync(ReporterStatusSettingKey, ct) != text)
                await _settingsService.SetValueAsync(ReporterStatusSettingKey, text, ct);
        }
        catch { }
    }

    private async Task<bool> OriginalInvoiceReportedAsync(ZatcaCreditNoteSubmission credit, CancellationToken ct)
    {
        // A credit note with no signed XML is not held back.
        if (credit.SignedXml == null) return true;
        // When the return isn't found, FirstOrDefaultAsync yields the default id, and the check
        // then looks for a reported submission with that id.
        var originalId = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.Id == credit.SalesReturnId).Select(r => r.OriginalSalesInvoiceId).FirstOrDefaultAsync(ct);
        return await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .AnyAsync(s => s.SalesInvoiceId == originalId && s.Status == ZatcaSubmissionStatus.Reported, ct);
    }

    /// <summary>
    /// Submits the selected invoices and credit notes. An unreported original
    /// invoice of a selected credit note is added. Items go in ICV order
    /// (unsigned ones last), invoices before credit notes, then by date; once
    /// ZATCA can't be reached the rest are not attempted.
    /// </summary>
    public async Task<ZatcaBatchResultDto> SubmitBatchAsync(IReadOnlyList<ZatcaQueueKeyDto> items, CancellationToken ct = default)
    {
        if (await GetActiveSettingsAsync(ct) == null)
            throw new InvalidOperationException("ZATCA is not switched on - enable it in Automation Center and ZATCA Settings first.");

        // A credit note needs its original invoice reported first, so an
        // unreported original joins the batch.
        var keys = items.Distinct().ToList();
        var notes = new Dictionary<ZatcaQueueKeyDto, string>();
        // ToList takes a snapshot, because keys gains items inside the loop and a live Where over
        // it would fail.
        foreach (var cn in keys.Where(k => k.Kind == "Credit Note").ToList())
        {
            var originalId = await _db.SalesReturns.AsNoTracking()
                .Where(r => r.Id == cn.SourceId).Select(r => (int?)r.OriginalSalesInvoiceId).FirstOrDefaultAsync(ct);
            // The int? cast lets a missing sales return show as null and be skipped.
            if (originalId == null) continue;
            var alreadyReported = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
                .AnyAsync(s => s.SalesInvoiceId == originalId && s.Status == ZatcaSubmissionStatus.Reported, ct);
            var invoiceKey = new ZatcaQueueKeyDto("Invoice", originalId.Value);
            // Contains and the earlier Distinct depend on the key type's equality.
            if (!alreadyReported && !keys.Contains(invoiceKey))
            {
                keys.Add(invoiceKey);
                notes[invoiceKey] = "Added automatically - the credit note selected refers to it.";
            }
        }

        var ordered = new List<(ZatcaQueueKeyDto Key, int? Icv, DateTime Date)>();
        foreach (var key in keys)
        {
            if (key.Kind == "Credit Note")
            {
                var row = await _db.ZatcaCreditNoteSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.SalesReturnId == key.SourceId, ct);
                var date = await _db.SalesReturns.AsNoTracking().Where(r => r.Id == key.SourceId).Select(r => r.ReturnDate).FirstOrDefaultAsync(ct);
                // An ICV counts only once the row is signed, so unsigned documents fall into the
                // last group.
                ordered.Add((key, row?.SignedXml != null ? row.Icv : null, date));
            }
            else
            {
                var row = await _db.ZatcaInvoiceSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.SalesInvoiceId == key.SourceId, ct);
                var date = await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == key.SourceId).Select(i => i.InvoiceDate).FirstOrDefaultAsync(ct);
                ordered.Add((key, row?.SignedXml != null ? row.Icv : null, date));
            }
        }
        // The sort puts signed documents first by ICV, then invoices before credit notes, then
        // date. Example: credit ICV 12, invoice ICV 10, unsigned invoice, unsigned credit gives
        // invoice 10, credit 12, unsigned invoice, unsigned credit.
        var sortedKeys = ordered.OrderBy(o => o.Icv != null ? 0 : 1).ThenBy(o => o.Icv ?? 0).ThenBy(o => o.Key.Kind == "Credit Note" ? 1 : 0).ThenBy(o => o.Date).Select(o => o.Key).ToList();

        var results = new List<ZatcaBatchItemResultDto>();
        var offline = false;
        foreach (var key in sortedKeys)
        {
            ct.ThrowIfCancellationRequested();
            // The number is read before the offline check so that skipped items still show it; "?"
            // marks a missing document.
            var docNo = key.Kind == "Credit Note"
                ? await _db.SalesReturns.AsNoTracking().Where(r => r.Id == key.SourceId).Select(r => r.ReturnNo).FirstOrDefaultAsync(ct)
                : await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == key.SourceId).Select(i => i.InvoiceNo).FirstOrDefaultAsync(ct);
            if (offline)
            {
                results.Add(new ZatcaBatchItemResultDto(key.Kind, key.SourceId, docNo ?? "?", false, "Not attempted - ZATCA could not be reached, so the batch stopped. Nothing was lost; submit again when online."));
                continue;
            }

            var outcome = key.Kind == "Credit Note"
                ? await SubmitCreditNoteCoreAsync(key.SourceId, true, ct)
                : await SubmitInvoiceCoreAsync(key.SourceId, true, ct);
            // The item that found ZATCA unreachable keeps its own outcome; only the items after it
            // are marked not attempted.
            if (outcome.Result == SendResult.Unreachable) offline = true;
            var message = notes.TryGetValue(key, out var note) ? note + " " + outcome.Message : outcome.Message;
            results.Add(new ZatcaBatchItemResultDto(key.Kind, key.SourceId, docNo ?? "?", outcome.Result == SendResult.Accepted, message));
            // Clearing the tracker keeps entities loaded for one item from being saved along with
            // the next item's changes.
            _db.ChangeTracker.Clear();
        }
        // Items that were not attempted count as not accepted.
        return new ZatcaBatchResultDto(results.Count(r => r.Accepted), results.Count(r => !r.Accepted), offline, results);
    }

    /// <summary>
    /// When ZATCA went live: the saved setting, else the creation time of the
    /// first submission.
    /// </summary>
    private async Task<DateTime?> GetGoLiveUtcAsync(CancellationToken ct)
    {
        // RoundtripKind keeps a stored "Z" suffix as UTC. A missing or unparsable setting falls
        // through to the fallback.
        if (DateTime.TryParse(await _settingsService.GetValueAsync(GoLiveSettingKey, ct),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var saved))
            return saved;
        // The fallback uses only invoice submissions and returns null when there are none.
        return await _db.ZatcaInvoiceSubmissions.AsNoTracking()
            .OrderBy(s => s.Id)
            .Select(s => (DateTime?)s.CreatedAt)
            .FirstOrDefaultAsync(ct);
    }
}
