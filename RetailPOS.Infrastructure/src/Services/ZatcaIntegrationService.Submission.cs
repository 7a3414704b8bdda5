/*
 * Signs completed sales invoices and sales returns for ZATCA e-invoicing, then either holds them
 * or sends them, and writes each result onto a per-document submission row. The public submit
 * methods and their core variants check that the provider is enabled and the source document
 * qualifies, then find or create the row. IssueAndSendAsync signs a row only once, under the
 * shared chain lock, and then chooses a path. A simplified document that is not sent now is held
 * for the queue or the background reporter. Anything else goes to SendSignedAsync, which claims
 * the row and maps ZATCA's reply onto status, error text, retry count and backoff. Rows are edited
 * as tracked entities on _db and saved by whichever path finishes the call.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Saudi Arabia's ZATCA e-invoicing glue: signs completed sales and returns, then clears
/// (standard) or reports (simplified) them, and persists each outcome on the submission rows.
/// </summary>
public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    /// <summary>
    /// Requests the production certificate once a compliance certificate exists and every
    /// compliance check has passed.
    /// </summary>
    public async Task RequestProductionCsidAsync(CancellationToken ct = default)
    {
        // Onboarding is not a till operation, so the context gets the ordinary API client.
        EngineContext ctx = await BuildContextAsync(ct, atTill: false);
        // The compliance certificate is checked before the check tracker, so a store with neither
        // gets the more basic instruction first.
        if (!ctx.Store.HasComplianceCsid)
        {
            throw new InvalidOperationException(
                "There is no compliance certificate yet: do steps 1 to 3 first.");
        }

        // The error message lists each check the tracker reports as pending or failed, joined with
        // commas.
        if (!ctx.Tracker.AllRequiredPassed())
        {
            throw new InvalidOperationException(
                "All 6 compliance checks must pass first (step 3). Not passed yet: "
                + string.Join(", ", ctx.Tracker.PendingOrFailed()) + ".");
        }

        // The backoff reset below runs only when this call returns; if the production request
        // throws, held rows keep their NextAttemptAt.
        await ctx.Onboarding.RequestProductionCsidAsync();

        // A new production certificate clears any backoff, so the held rows are due on the next pass.
        await _db.ZatcaInvoiceSubmissions
            .Where(x => x.NextAttemptAt != null)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.NextAttemptAt, (DateTime?)null), ct);
        // ExecuteUpdateAsync writes straight to the database without SaveChanges and without
        // touching entities already tracked by _db, so both submission tables are updated in
        // separate statements.
        await _db.ZatcaCreditNoteSubmissions
            .Where(x => x.NextAttemptAt != null)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.NextAttemptAt, (DateTime?)null), ct);
    }

    /// <summary>Loads an embedded compliance sample invoice whose resource name ends with <paramref name="resourceName"/>.</summary>
    private static InvoiceInput LoadSampleInvoice(string resourceName)
    {
        // Samples are looked up in the assembly that holds this code, not in the caller's
        // assembly.
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The leading "." makes the match a whole name segment: "invoice.json" matches
        // "App.Samples.invoice.json" but not "App.Samplesinvoice.json". First throws when nothing
        // matches, and when several match the first in manifest order wins.
        string resource = assembly.GetManifestResourceNames()
            .First(n => n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
        using Stream stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        // A resource whose JSON is the literal null deserializes to null, which is turned into the
        // exception below.
        return JsonSerializer.Deserialize<InvoiceInput>(reader.ReadToEnd())
            ?? throw new InvalidOperationException($"Could not parse embedded compliance sample '{resourceName}'.");
    }

    private async Task<bool> IsManualModeAsync(CancellationToken ct)
    {
        // A missing setting comes back as null, which counts as automatic mode.
        string? mode = await _settingsService.GetValueAsync(SubmissionModeSettingKey, ct);
        // The comparison is an exact, case-sensitive string match.
        return mode == ManualMode;
    }

    /// <summary>
    /// Calls made here never send immediately, so simplified documents may be held. A UUID is
    /// returned only for an Accepted outcome; held, blocked or failed documents yield null.
    /// </summary>
    public async Task<string?> SubmitInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
        => (await SubmitInvoiceCoreAsync(salesInvoiceId, sendNow: false, ct)).Uuid;

    /// <summary>
    /// Same contract as SubmitInvoiceAsync, for a sales return issued as a credit note.
    /// </summary>
    public async Task<string?> SubmitCreditNoteAsync(int salesReturnId, CancellationToken ct = default)
        => (await SubmitCreditNoteCoreAsync(salesReturnId, sendNow: false, ct)).Uuid;

    private async Task<SubmitOutcome> SubmitInvoiceCoreAsync(int salesInvoiceId, bool sendNow, CancellationToken ct)
    {
        // Every exception, including cancellation, is turned into a NotPossible outcome carrying
        // its message, so callers never see a throw from this method.
        try
        {
            ZatcaSettings? settings = await GetActiveSettingsAsync(ct);
            if (settings == null) { return new SubmitOutcome(SendResult.NotPossible, null, "ZATCA is not switched on."); }

            // Customer, lines, products and tax rates are loaded here because the deferred mapper
            // reads all of them.
            SalesInvoice? invoice = await _db.SalesInvoices
                .Include(i => i.Customer)
                .Include(i => i.Lines).ThenInclude(l => l.Product).ThenInclude(p => p!.TaxRate)
                .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct);
            if (invoice == null) { return new SubmitOutcome(SendResult.NotPossible, null, "Invoice not found."); }
            // Voided invoices get past this check on purpose, so an invoice that was signed before
            // it was voided can still be sent.
            if (invoice.Status is not (SalesInvoiceStatus.Completed or SalesInvoiceStatus.Voided))
            {
                return new SubmitOutcome(SendResult.NotPossible, null, "Only a completed sale can be issued to ZATCA.");
            }

            ZatcaInvoiceSubmission? existing = await _db.ZatcaInvoiceSubmissions
                .FirstOrDefaultAsync(s => s.SalesInvoiceId == salesInvoiceId, ct);
            // A row already marked Submitted short-circuits, so repeat calls return the stored
            // UUID and nothing is signed or sent again.
            if (existing != null && existing.Status == ZatcaSubmissionStatus.Submitted)
            {
                return new SubmitOutcome(SendResult.Accepted, existing.ZatcaInvoiceUuid, "Already accepted by ZATCA.");
            }

            // There is at most one row per sales invoice here, and it is reused so a retry keeps
            // its signed XML. A new row is only added to the context; a later SaveChangesAsync on
            // the chosen path persists it.
            ZatcaInvoiceSubmission submission = existing ?? new ZatcaInvoiceSubmission { SalesInvoiceId = salesInvoiceId };
            if (existing == null) { _db.ZatcaInvoiceSubmissions.Add(submission); }

            // A voided invoice that was never signed is marked Rejected without signing, so it
            // uses no chain counter.
            if (invoice.Status == SalesInvoiceStatus.Voided && submission.SignedXml == null)
            {
                submission.Status = ZatcaSubmissionStatus.Rejected;
                submission.ErrorMessage = "This invoice was voided - not submitted to ZATCA.";
                await _db.SaveChangesAsync(ct);
                return new SubmitOutcome(SendResult.NotPossible, null, submission.ErrorMessage);
            }

            // Mapping is passed as a delegate and runs only when the row still needs signing.
            // PricesIncludeVat is captured from the settings read above.
            return await IssueAndSendAsync(submission, () => MapToInvoiceInput(invoice, settings.PricesIncludeVat),
                "invoice", sendNow, ct);
        }
        catch (Exception ex)
        {
            return new SubmitOutcome(SendResult.NotPossible, null, ex.Message);
        }
    }

    private async Task<SubmitOutcome> SubmitCreditNoteCoreAsync(int salesReturnId, bool sendNow, CancellationToken ct)
    {
        try
        {
            // The settings values are not needed for credit notes; only whether ZATCA is active
            // matters.
            if (await GetActiveSettingsAsync(ct) == null) { return new SubmitOutcome(SendResult.NotPossible, null, "ZATCA is not switched on."); }

            SalesReturn? salesReturn = await _db.SalesReturns
                .Include(r => r.Lines)
                .FirstOrDefaultAsync(r => r.Id == salesReturnId, ct);
            if (salesReturn == null) { return new SubmitOutcome(SendResult.NotPossible, null, "Return not found."); }

            ZatcaCreditNoteSubmission? existing = await _db.ZatcaCreditNoteSubmissions
                .FirstOrDefaultAsync(s => s.SalesReturnId == salesReturnId, ct);
            if (existing != null && existing.Status == ZatcaSubmissionStatus.Submitted)
            {
                return new SubmitOutcome(SendResult.Accepted, existing.ZatcaInvoiceUuid, "Already accepted by ZATCA.");
            }

            ZatcaCreditNoteSubmission submission = existing ?? new ZatcaCreditNoteSubmission { SalesReturnId = salesReturnId };
            if (existing == null) { _db.ZatcaCreditNoteSubmissions.Add(submission); }

            // The original invoice is loaded with its customer because the credit-note mapper
            // refers to it.
            SalesInvoice? originalInvoice = await _db.SalesInvoices
                .Include(i => i.Customer)
                .FirstOrDefaultAsync(i => i.Id == salesReturn.OriginalSalesInvoiceId, ct);

            // The original row is read untracked, and it is null when the original invoice is
            // missing or was never given a row.
            ZatcaInvoiceSubmission? originalSubmission = originalInvoice == null ? null
                : await _db.ZatcaInvoiceSubmissions.AsNoTracking()
                    .FirstOrDefaultAsync(s => s.SalesInvoiceId == originalInvoice.Id, ct);

            // These prerequisite checks apply only before first signing; a credit note that is
            // already signed is retried without them.
            if (submission.SignedXml == null)
            {
                // The original invoice must have been issued to ZATCA, and not rejected, first.
                string? blocked = null;
                // A null UUID on the original row means it was never signed, since the UUID is set
                // only in SignUnderChainLockAsync.
                if (originalInvoice == null || originalSubmission?.ZatcaInvoiceUuid == null)
                {
                    blocked = "The original invoice was never issued to ZATCA - submit it first, then this credit note.";
                }
                else if (originalSubmission.Status == ZatcaSubmissionStatus.Rejected || originalSubmission.SignedXml == null)
                {
                    // SendSignedAsync clears SignedXml on rejection, so a rejected original that
                    // has not been re-signed is caught by either condition.
                    blocked = "ZATCA rejected the original invoice, so a credit note cannot refer to it - correct and re-issue the invoice first, then this credit note.";
                }
                if (blocked != null)
                {
                    // The credit note is marked Rejected with the reason and is not signed.
                    submission.Status = ZatcaSubmissionStatus.Rejected;
                    submission.ErrorMessage = blocked;
                    await _db.SaveChangesAsync(ct);
                    return new SubmitOutcome(SendResult.NotPossible, null, blocked);
                }
            }

            // The dictionary stays empty when the note is already signed, since the mapper is not
            // invoked in that case.
            Dictionary<int, SalesInvoiceLine> originalLines = new();
            if (submission.SignedXml == null)
            {
                // Reaching here with SignedXml null means the checks above passed, so
                // originalInvoice is non-null. Lines are keyed by line Id for the mapper.
                originalLines = await _db.SalesInvoiceLines.AsNoTracking()
                    .Include(l => l.Product).ThenInclude(p => p!.TaxRate)
                    .Where(l => l.SalesInvoiceId == originalInvoice!.Id)
                    .ToDictionaryAsync(l => l.Id, ct);
            }

            // The null-forgiving operators are evaluated only inside the delegate, which runs only
            // on the unsigned path that the checks above guarded.
            return await IssueAndSendAsync(submission,
                () => MapToCreditNoteInvoiceInput(salesReturn, originalInvoice!, originalSubmission!, originalLines),
                "credit", sendNow, ct);
        }
        catch (Exception ex)
        {
            return new SubmitOutcome(SendResult.NotPossible, null, ex.Message);
        }
    }

    /// <summary>
    /// Returns null when the module registry has not enabled this provider, when there is no
    /// settings row, or when that row has IsEnabled false.
    /// </summary>
    private async Task<ZatcaSettings?> GetActiveSettingsAsync(CancellationToken ct)
    {
        // The module registry is the master switch for the whole provider.
        if (!(await _moduleService.GetEnabledProviderCodesAsync(ct)).Contains(ProviderCode))
        {
            return null;
        }

        // Only the first settings row is read, untracked.
        ZatcaSettings? settings = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        return settings != null && settings.IsEnabled ? settings : null;
    }

    /// <summary>
    /// Signs the document on first issue (advances the chain), holds or sends it per the
    /// submission mode, and persists the outcome.
    /// <paramref name="sendNow"/> = send immediately; otherwise a simplified document is held,
    /// either for manual submission or for the background reporter.
    /// </summary>
    private async Task<SubmitOutcome> IssueAndSendAsync(
        IZatcaSubmissionRow row,
        Func<InvoiceInput> map,
        string documentKind,
        bool sendNow,
        CancellationToken ct)
    {
        // A document issued at the till (not sent now) uses the till's client with its per-call timeout.
        EngineContext ctx = await BuildContextAsync(ct, !sendNow);

        // 1. Sign once: a retried submission keeps its signed document. Signing advances
        //    shared counters, so it's serialised across every till of this installation.
        if (row.SignedXml == null)
        {
            // The certificate is checked before mapping, so a missing certificate is reported
            // rather than a mapping error.
            if (!ctx.Store.HasProductionCsid)
            {
                return await RecordFailureAsync(row,
                    "Not issued: ZATCA onboarding is not finished on this computer (no production certificate in "
                    + ZatcaFolderOf(ctx) + "). Finish step 4 of ZATCA Onboarding, or point ZATCA Settings > ZATCA"
                    + " data folder at the folder that has it, then retry.", ct);
            }

            // A lapsed production certificate would sign into a document ZATCA can never accept:
            // stop here with a clear action instead (renewal = a fresh OTP through steps 1–4).
            DateTime? notAfter = ctx.Store.ProductionCertificateNotAfterUtc();
            // Expiry is compared in UTC, and a certificate expiring exactly now already counts as
            // lapsed. When NotAfter cannot be read, signing goes ahead.
            if (notAfter.HasValue && notAfter.Value <= DateTime.UtcNow)
            {
                return await RecordFailureAsync(row,
                    $"Not issued: the ZATCA production certificate expired on {notAfter.Value.ToLocalTime():yyyy-MM-dd}."
                    + " Renew it in ZATCA Onboarding (steps 1 to 4 with a new OTP), then retry.", ct);
            }

            InvoiceInput input;
            try
            {
                // A mapping failure is recorded before any chain state is touched.
                input = map();
            }
            catch (Exception ex)
            {
                return await RecordFailureAsync(row, "Could not prepare this document for ZATCA: " + ex.Message, ct);
            }

            try
            {
                // On a signing failure only the failure is recorded; the row keeps SignedXml null,
                // so the next attempt signs from scratch.
                await SignUnderChainLockAsync(row, input, ctx, ct);
            }
            catch (Exception ex)
            {
                return await RecordFailureAsync(row, "Could not sign this document (is onboarding complete?): " + ex.Message, ct);
            }
        }

        // 2. Unless sent now, a simplified document is held: in manual mode for the
        //    submission queue, otherwise for the background reporter.
        bool holdForManual = !sendNow && row.DocumentType != "standard";
        // The setting is read only for simplified documents that are not sent now; standard
        // documents are never held.
        if (holdForManual)
        {
            holdForManual = await IsManualModeAsync(ct);
        }
        if (holdForManual)
        {
            // The row is Pending with no error text, which marks it as waiting rather than failed.
            row.Status = ZatcaSubmissionStatus.Pending;
            row.ErrorMessage = null;
            await _db.SaveChangesAsync(ct);
            return new SubmitOutcome(SendResult.Held, null, "Signed - waiting for manual submission.");
        }

        // The same hold as in manual mode, except the reporter is signalled to pick the row up.
        if (!sendNow && row.DocumentType != "standard")
        {
            row.Status = ZatcaSubmissionStatus.Pending;
            row.ErrorMessage = null;
            await _db.SaveChangesAsync(ct);
            ZatcaReportingSignal.Request(); // wakes the background reporter
            return new SubmitOutcome(SendResult.Held, null, "Signed - queued for the background reporter.");
        }

        // Reached for standard documents and for any document with sendNow set.
        SubmitOutcome outcome = await SendSignedAsync(row, ctx, documentKind, ct);
        // The document stays signed; wake the background reporter to retry it.
        if (outcome.Result == SendResult.Unreachable)
        {
            ZatcaReportingSignal.Request();
        }

        return outcome;
    }

    /// <summary>
    /// Signs a never-signed document under the chain lock, so two registers of one
    /// installation can never sign with the same ICV.
    /// </summary>
    private async Task SignUnderChainLockAsync(IZatcaSubmissionRow row, InvoiceInput input, EngineContext ctx, CancellationToken ct)
    {
        // The lambda's return value is required by WithChainLockAsync but is not used here.
        await WithChainLockAsync(ctx, async () =>
        {
            ZatcaService service = NewZatcaService(ctx);
            // Chain state is kept per normalized VAT number and environment name, so each company
            // and environment has its own counter sequence.
            ZatcaState state = await ctx.StateStore.GetStateAsync(
                ctx.Company.NormalizedVat, ctx.Env.Name());
            // SignNext works against the loaded state; that state object is what is saved below.
            SignedInvoice signed = service.SignNext(input, state);

            // The stored document type later decides hold versus send and clearance versus
            // reporting ("standard").
            row.DocumentType = input.InvoiceType;
            row.ZatcaInvoiceUuid = signed.Uuid;
            row.ZatcaInvoiceHash = signed.Hash;
            row.QrBase64 = signed.QrBase64;
            row.SignedXml = signed.Xml;
            // The ICV is taken from the input after signing and narrowed to int for the row.
            row.Icv = (int)input.Icv;
            row.SignedAt = DateTime.UtcNow;
            row.Status = ZatcaSubmissionStatus.Pending;
            row.ErrorMessage = null;

            // Persist the advanced chain state before the lock is released.
            await ctx.StateStore.SaveStateAsync(state);
            return true;
        }, ct);
    }

    private async Task<SubmitOutcome> SendSignedAsync(IZatcaSubmissionRow row, EngineContext ctx, string documentKind, CancellationToken ct)
    {
        // When another caller holds the claim, Busy is returned and the row is left untouched.
        if (!await TryClaimRowAsync(row, ct))
        {
            return new SubmitOutcome(SendResult.Busy, null, "Being sent right now by another till or user - refresh in a minute.");
        }

        bool isStandard = row.DocumentType == "standard";
        // The stored fields rebuild the signed document; a missing QR becomes an empty string.
        var signed = new SignedInvoice(
            row.SignedXml!, row.ZatcaInvoiceHash!, row.QrBase64 ?? "", row.ZatcaInvoiceUuid!, "");

        // Manual mode copy must not promise a retry that never comes: a non-standard
        // invoice held for manual send is not re-sent automatically.
        bool manual = await IsManualModeAsync(ct);
        // The note is chosen once and appended to each failure message below.
        string resendNote = manual && !isStandard
            ? " Submit it again from the ZATCA Submission Queue."
            : " It will be sent again automatically.";

        SendOutcome outcome;
        try
        {
            // Standard documents are sent for clearance and others for reporting, as selected by
            // isStandard.
            outcome = await NewZatcaService(ctx).SendSignedAsync(
                signed, isStandard: isStandard, DocumentNumberOf(row), documentKind);
        }
        catch (Exception ex)
        {
            // A transport failure keeps the row signed and Pending. NextAttemptAt is set to null,
            // so the row is due again right away. A TaskCanceledException, which is how an
            // HttpClient timeout surfaces, is reported as "timed out".
            row.Status = ZatcaSubmissionStatus.Pending;
            row.ErrorMessage = "Not sent yet - ZATCA could not be reached ("
                + (ex is TaskCanceledException ? "timed out" : ex.Message) + ")." + resendNote;
            row.RetryCount++;
            row.LastAttemptAt = null;
            row.NextAttemptAt = null;
            await _db.SaveChangesAsync(ct);
            return new SubmitOutcome(SendResult.Unreachable, null, row.ErrorMessage);
        }

        row.LastAttemptAt = null; // releases the send claim
        if (outcome.Accepted)
        {
            row.NextAttemptAt = null;
            row.Status = ZatcaSubmissionStatus.Submitted;
            row.SubmittedAt = DateTime.UtcNow;
            // A WARNING status or HTTP 202 still counts as accepted, but the warning detail is
            // kept in ErrorMessage.
            row.ErrorMessage = outcome.Status == "WARNING" || outcome.Exchange.StatusCode == 202
                ? ExtractErrorDetail("Accepted with warnings", outcome.Exchange.ResponseBody)
                : null;
            // Cleared XML and QR overwrite the stored values only when ZATCA returns them.
            if (outcome.ClearedXml != null) { row.ClearedXml = outcome.ClearedXml; }
            if (outcome.ClearedQrBase64 != null) { row.QrBase64 = outcome.ClearedQrBase64; }
            await _db.SaveChangesAsync(ct);
            return new SubmitOutcome(SendResult.Accepted, row.ZatcaInvoiceUuid,
                isStandard ? "Cleared by ZATCA." : "Reported to ZATCA.");
        }

        // RetryCount rises for both rejection and non-acceptance, and it drives the backoff below.
        row.RetryCount++;
        if (outcome.Rejected)
        {
            // Rejected is final for this signed document; the retry path signs a new one.
            row.Status = ZatcaSubmissionStatus.Rejected;
            row.ErrorMessage = ExtractErrorDetail("REJECTED", outcome.Exchange.ResponseBody)
                + " - correct the data, then Retry to issue a corrected document.";
            // Void the stored xml so a retry issues a fresh, compliant document.
            row.SignedXml = null;
            row.NextAttemptAt = null;
            await _db.SaveChangesAsync(ct);
            return new SubmitOutcome(SendResult.Rejected, null, row.ErrorMessage);
        }

        // Not accepted yet: certificate and rate-limit refusals back off longer than other failures.
        row.Status = ZatcaSubmissionStatus.Pending;
        int httpStatus = outcome.Exchange.StatusCode;
        // Certificate refusals (401, 403) and rate limiting (429) use the longer blocked backoff.
        if (httpStatus is 401 or 403 or 429)
        {
            row.ErrorMessage = (httpStatus == 429
                    ? "ZATCA is rate-limiting requests (HTTP 429) - sending is paused for a while."
                    : "ZATCA refused this shop's certificate (HTTP " + httpStatus + ") - the production"
                      + " certificate may have expired or been revoked; renew it in ZATCA onboarding.")
                + " Nothing is lost: documents stay signed and are sent automatically once this is"
                + " fixed." + resendNote;
            // The count was already incremented, so a first blocked reply uses ForBlocked(1) when
            // RetryCount started at 0.
            row.NextAttemptAt = DateTime.UtcNow + SubmissionBackoff.ForBlocked(row.RetryCount);
            await _db.SaveChangesAsync(ct);
            return new SubmitOutcome(SendResult.Blocked, null, row.ErrorMessage);
        }

        // Every other non-accepted status falls through to here, with its HTTP code and extracted
        // detail in the message.
        row.ErrorMessage = "Not accepted yet (HTTP " + httpStatus + ") - "
            + ExtractErrorDetail(outcome.Status, outcome.Exchange.ResponseBody) + "." + resendNote;
        // The ordinary backoff grows with RetryCount; for example, a third failure uses For(3).
        row.NextAttemptAt = DateTime.UtcNow + SubmissionBackoff.For(row.RetryCount);
        await _db.SaveChangesAsync(ct);
        return new SubmitOutcome(SendResult.NotAccepted, null, row.ErrorMessage);
    }
}
