/*
 * Reports sales invoices to the FBR Digital Invoicing service, and keeps the single FBR settings
 * row and a queue of per-invoice submission rows. Settings pass through the EF context, with the
 * bearer token protected by SecretProtector on save and unprotected on read. ReportPendingAsync
 * collects due pending rows and submits each invoice in turn. TryClaimAsync and FinishAsync
 * bracket an attempt: the first leases a row by stamping LastAttemptAt, and the second records the
 * outcome, releases the lease and schedules the next try. BuildPayloadAsync loads an invoice, and
 * BuildPayload turns it into the request body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Pricing;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Security;

namespace RetailPOS.Infrastructure.Services
{
    /// <summary>
    /// FBR Pakistan Digital Invoicing REST client, bearer-token authenticated.
    /// </summary>
    public partial class FbrIntegrationService : IFbrIntegrationService, ITaxComplianceProvider
    {
        /// <summary>
        /// One fixed endpoint per environment; the stored IsSandbox flag is what gets handed to
        /// EndpointAsync when a URL is needed.
        /// </summary>
        private const string SandboxUrl = "https://esp.fbr.gov.pk:8244/DigitalInvoicing/v1/PostInvoiceData_v1";
        private const string ProductionUrl = "https://gw.fbr.gov.pk/pdi/v1/api/DigitalInvoicing/PostInvoiceData_v1";

        /// <summary>Settings key: a root that replaces FBR's own host in both addresses (empty = FBR's).</summary>
        public const string BaseUrlSettingKey = "Fbr.BaseUrl";

        private readonly RetailPosDbContext _db;
        private readonly HttpClient _http;
        private readonly ITaxComplianceModuleService _moduleService;
        private readonly ISystemSettingsService _settings;

        /// <summary>
        /// Lease length in seconds: a row stamped at time t can be claimed again only once the
        /// current time is later than t plus 45 seconds.
        /// </summary>
        private const int ClaimSeconds = 45;

        /// <summary>
        /// Matched against the module service's enabled provider codes in ReportPendingAsync.
        /// </summary>
        public string ProviderCode => "FBR";

        public FbrIntegrationService(RetailPosDbContext db, HttpClient http, ITaxComplianceModuleService moduleService, ISystemSettingsService settings)
        {
            _db = db;
            _http = http;
            _moduleService = moduleService;
            _settings = settings;
            // Set on the injected client itself, so every request sent through this instance, the
            // probe included, gives up after 10 seconds.
            _http.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Gives back the unprotected token, or an empty string with unreadable set when
        /// SecretUnreadableException is thrown; any other exception propagates to the caller.
        /// </summary>
        private static string ReadToken(string stored, out bool unreadable)
        {
            unreadable = false;
            try
            {
                return SecretProtector.Unprotect(stored, "FBR security token");
            }
            catch (SecretUnreadableException)
            {
                unreadable = true;
                return string.Empty;
            }
        }

        public async Task<FbrSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
        {
            var s = await _db.FbrSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            // The unreadable flag is discarded, so a token that cannot be unprotected reaches the
            // caller as an empty string.
            return s == null ? null : new FbrSettingsDto(
                s.IsEnabled, s.IsSandbox, s.BPosId,
                ReadToken(s.SecurityToken, out _),
                s.SellerNtnOrCnic, s.SellerBusinessName, s.SellerAddress);
        }

        public async Task SaveSettingsAsync(FbrSettingsDto dto, CancellationToken ct = default)
        {
            var s = await _db.FbrSettings.FirstOrDefaultAsync(ct);
            // The table is treated as holding one row: the first row found is updated, and one is
            // created when none exists.
            if (s == null) { s = new FbrSettings(); _db.FbrSettings.Add(s); }
            s.IsEnabled = dto.IsEnabled;
            s.IsSandbox = dto.IsSandbox;
            s.BPosId = dto.BPosId;
            // The plain token from the DTO is protected on every save, so only the protected form
            // is stored.
            s.SecurityToken = SecretProtector.Protect(dto.SecurityToken);
            s.SellerNtnOrCnic = dto.SellerNtnOrCnic;
            s.SellerBusinessName = dto.SellerBusinessName;
            s.SellerAddress = dto.SellerAddress;
            await _db.SaveChangesAsync(ct);
        }

        public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
        {
            var settings = await _db.FbrSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            // Only the stored protected value is checked for blankness here; whether it can be
            // unprotected is found out inside the try.
            if (settings == null || string.IsNullOrWhiteSpace(settings.BPosId) ||
                string.IsNullOrWhiteSpace(settings.SecurityToken))
                return false;
            try
            {
                // Unprotect is called directly, not through ReadToken, so an unreadable token
                // throws and the catch turns it into false.
                var token = SecretProtector.Unprotect(settings.SecurityToken, "FBR security token");
                var url = await EndpointAsync(settings.IsSandbox, ct);
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The probe is a minimal body with an empty item list, sent only to see whether
                // the credentials are refused.
                request.Content = JsonContent.Create(new { bPosID = settings.BPosId, reason = 0, items = Array.Empty<object>() });
                var response = await _http.SendAsync(request, ct);
                // Only 401 and 403 count as failure; any other status, such as a 400 for the empty
                // probe or a server error, returns true.
                return response.StatusCode != HttpStatusCode.Unauthorized &&
                       response.StatusCode != HttpStatusCode.Forbidden;
            }
            catch { return false; }
        }

        /// <summary>
        /// Submits one invoice and returns the FBR invoice number, or null otherwise.
        /// </summary>
        public async Task<string?> SubmitInvoiceAsync(int salesInvoiceId, CancellationToken ct = default)
            => (await SubmitCoreAsync(salesInvoiceId, ct)).Item2;

        /// <summary>
        /// Outcome of one attempt: ReportPendingAsync counts Accepted, stops the batch on
        /// Unreachable or Blocked, and moves to the next invoice on any other value.
        /// </summary>
        internal enum SendResult { Accepted, NotPossible, Rejected, Unreachable, Blocked, Busy }

        /// <summary>
        /// Picks up to 50 pending submissions that are due and submits them, then
        /// returns how many were accepted. Stops at the first Unreachable or Blocked
        /// result. Gated by the tax-compliance module kill switch.
        /// </summary>
        public async Task<int> ReportPendingAsync(CancellationToken ct = default)
        {
            if (!(await _moduleService.GetEnabledProviderCodesAsync(ct)).Contains(ProviderCode))
                return 0;
            // A second gate: without a settings row, or with IsEnabled off, nothing is sent even
            // when the module allows FBR.
            var settings = await _db.FbrSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            if (settings == null || !settings.IsEnabled)
                return 0;

            var now = DateTime.UtcNow;
            // A row is due when it is Pending and either has no NextAttemptAt or that time has
            // passed; ordering by Id takes the oldest first, and only the invoice ids are kept.
            var invoiceIds = await _db.FbrInvoiceSubmissions
                .AsNoTracking()
                .Where(s => s.Status == FbrSubmissionStatus.Pending &&
                            (s.NextAttemptAt == null || s.NextAttemptAt <= now))
                .OrderBy(s => s.Id)
                .Take(50)
                .Select(s => s.SalesInvoiceId)
                .ToListAsync(ct);

            var accepted = 0;
            foreach (var sid in invoiceIds)
            {
                // Checked before each invoice, so cancellation throws instead of returning the
                // partial count.
                ct.ThrowIfCancellationRequested();
                var (result, _) = await SubmitCoreAsync(sid, ct);
                _db.ChangeTracker.Clear(); // big backlog batches; keep the drain's memory flat
                // Example: if the first three results are Accepted, Rejected and Unreachable, the
                // loop returns 1 and the remaining ids stay Pending for a later run.
                if (result == SendResult.Accepted) accepted++;
                else if (result == SendResult.Unreachable || result == SendResult.Blocked) break;
            }
            return accepted;
        }

        /// <summary>
        /// Claims the submission row for this attempt; the lease prevents two tills
        /// from sending the same invoice concurrently.
        /// </summary>
        internal async Task<bool> TryClaimAsync(FbrInvoiceSubmission row, CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            var cutoff = now.AddSeconds(-ClaimSeconds);
            // The condition and the stamp run as one UPDATE statement, so the affected-row count
            // alone decides whether this caller holds the lease; rows already Submitted can never
            // be claimed.
            var claimed = await _db.FbrInvoiceSubmissions
                .Where(s => s.Id == row.Id &&
                            s.Status != FbrSubmissionStatus.Submitted &&
                            (s.LastAttemptAt == null || s.LastAttemptAt < cutoff))
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastAttemptAt, now), ct);
            // Zero rows means the row is gone, already Submitted, or leased by another attempt
            // less than 45 seconds ago.
            if (claimed == 0) return false;
            row.LastAttemptAt = now;
            // ExecuteUpdateAsync bypasses the change tracker, so the entity and its original value
            // are both set to the stored stamp; the tracker then treats the stamp as already saved
            // and does not write it again.
            _db.Entry(row).Property(x => x.LastAttemptAt).OriginalValue = now;
            return true;
        }

        private async Task<(SendResult, string?)> FinishAsync(FbrInvoiceSubmission row, FbrSubmissionStatus status,
            string? error, SendResult result, TimeSpan? backoff, CancellationToken ct)
        {
            row.Status = status;
            // Long errors keep only their first 1000 characters, so a 1500-character response body
            // is stored cut to 1000.
            row.ErrorMessage = error != null && error.Length > 1000 ? error[..1000] : error;
            // Clearing the stamp releases the lease at once, so a retry need not wait out the 45
            // seconds.
            row.LastAttemptAt = null;
            // Every call counts as one attempt, whatever status it records.
            row.RetryCount++;
            // A null backoff clears NextAttemptAt, which makes a Pending row due immediately; a
            // five-minute backoff makes it due five minutes from now.
            row.NextAttemptAt = backoff.HasValue ? DateTime.UtcNow.Add(backoff.Value) : null;
            await _db.SaveChangesAsync(ct);
            // This path never returns an FBR invoice number.
            return (result, (string?)null);
        }

        /// <summary>
        /// Lists the queue for the admin screen, plus submitted invoices that were voided afterwards.
        /// </summary>
        public async Task<IReadOnlyList<FbrSubmissionQueueItemDto>> GetPendingAndFailedAsync(CancellationToken ct = default)
        {
            // Everything not yet Submitted, newest first; invoice numbers come from one batched
            // lookup, and "?" stands in when the invoice row is missing.
            var subs = await _db.FbrInvoiceSubmissions.AsNoTracking()
                .Where(s => s.Status != FbrSubmissionStatus.Submitted).OrderByDescending(s => s.Id).ToListAsync(ct);
            var invoiceIds = subs.Select(s => s.SalesInvoiceId).ToList();
            var invoices = await _db.SalesInvoices.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, ct);
            var result = subs.Select(s => new FbrSubmissionQueueItemDto(
                s.Id, s.SalesInvoiceId,
                invoices.TryGetValue(s.SalesInvoiceId, out var inv) ? inv.InvoiceNo : "?",
                s.Status.ToString(), s.FbrInvoiceNumber, s.SubmittedAt, s.ErrorMessage, s.RetryCount)).ToList();

            // Adds Submitted rows whose invoice is now Voided, labelled with a fixed status text
            // so they stand apart in the list.
            var grand = await _db.FbrInvoiceSubmissions.AsNoTracking()
                .Where(s => s.Status == FbrSubmissionStatus.Submitted)
                .Join(_db.SalesInvoices.AsNoTracking().Where(i => i.Status == SalesInvoiceStatus.Voided),
                      s => s.SalesInvoiceId, i => i.Id,
                      (s, i) => new FbrSubmissionQueueItemDto(s.Id, s.SalesInvoiceId, i.InvoiceNo, "Submitted (invoice since voided - reconcile with FBR manually)", s.FbrInvoiceNumber, s.SubmittedAt, s.ErrorMessage, s.RetryCount))
                .ToListAsync(ct);
            result.AddRange(grand);

            // Re-sorted by submission Id, so both sets interleave newest first.
            return result.OrderByDescending(i => i.Id).ToList();
        }

        public async Task<string?> RetrySubmissionAsync(int submissionId, CancellationToken ct = default)
        {
            var sub = await _db.FbrInvoiceSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == submissionId, ct);
            // An unknown submission id yields null, the same value a failed submission gives.
            return sub == null ? null : await SubmitInvoiceAsync(sub.SalesInvoiceId, ct);
        }

        private async Task<FbrInvoicePayload?> BuildPayloadAsync(int salesInvoiceId, FbrSettings settings, CancellationToken ct)
        {
            // The invoice is loaded untracked, together with its customer and each line's product,
            // all of which BuildPayload reads; a missing invoice gives null.
            var invoice = await _db.SalesInvoices.AsNoTracking()
                .Include(i => i.Customer)
                .Include(i => i.Lines).ThenInclude(l => l.Product)
                .FirstOrDefaultAsync(i => i.Id == salesInvoiceId, ct);
            if (invoice == null) return null;

            // No settings row means prices are treated as tax-exclusive.
            var pricesIncludeVat = await _db.ZatcaSettings.AsNoTracking()
                .Select(s => (bool?)s.PricesIncludeVat).FirstOrDefaultAsync(ct) ?? false;
            // Tax inclusion is read from the ZATCA settings table, so both providers treat prices
            // the same way.
            return BuildPayload(invoice, settings, pricesIncludeVat);
        }

        /// <summary>
        /// Pure builder, internal so unit tests can assert the payload.
        /// </summary>
        internal static FbrInvoicePayload? BuildPayload(SalesInvoice invoice, FbrSettings settings, bool pricesIncludeVat)
        {
            // Skip zero-qty rows, no lines left -> nothing to report.
            var lines = invoice.Lines.Where(l => l.Qty > 0).OrderBy(l => l.Id).ToList();
            if (lines.Count == 0) return null;

            // One allocation: the header total, the vat total and
            // the per-line values must agree or FBR rejects the invoice.
            var alloc = TaxInvoiceAllocator.Allocate(
                lines.Select(l => new TaxInvoiceAllocator.SaleLine(l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct)).ToList(),
                invoice.DiscountAmount,
                pricesIncludeVat);

            // Lines were ordered by Id before allocation, so alloc.Lines[i] belongs to lines[i].
            var items = new List<FbrInvoiceItemPayload>();
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // A single line without a product or HS code discards the whole payload, with the
                // same null result as an invoice with no lines.
                if (l.Product == null || string.IsNullOrWhiteSpace(l.Product.FbrHsCode))
                    return null; // HS code is the one mandatory per-item field — without it FBR rejects the whole invoice
                var a = alloc.Lines[i];

                // Line effect of the invoice-level discount; clamped at zero.
                var lineGross = pricesIncludeVat && l.TaxPct != 0m
                    ? l.Qty * l.UnitPrice / (1m + (l.TaxPct / 100m))
                    : l.Qty * l.UnitPrice;
                // Example: qty 2 at 115 with 15% tax included gives a gross of 230 / 1.15 = 200;
                // an allocated net of 190 gives a discount of 10.00, and a net above the gross
                // gives 0.
                var lineDiscount = Math.Max(0m, Math.Round(lineGross - a.Net, 2, MidpointRounding.AwayFromZero));

                // Positional record: UnitPrice fills two slots, the allocator supplies net, GST
                // and gross, and the literal zeros and nulls fill fields this builder leaves
                // unset.
                items.Add(new FbrInvoiceItemPayload(
                    l.Product.FbrHsCode!,
                    l.Product.Code,
                    l.Product.Name,
                    l.UnitPrice,
                    l.Product.FbrUomCode,
                    l.Qty,
                    a.Net,                        // net value
                    a.Vat,                        // GST
                    l.UnitPrice,
                    0, 0, null, null,
                    0,
                    0,
                    0,
                    null,
                    null,
                    0,
                    a.Gross,                      // allocator gross
                    lineDiscount));               // invoice discount's line effect
            }

            var customerNtn = invoice.Customer?.CnicOrTaxNo;
            // A missing or blank customer tax number is replaced by a fixed placeholder value.
            if (string.IsNullOrWhiteSpace(customerNtn)) customerNtn = "1000000000000";

            var codes = lines.Select(l => l.Product?.FbrSaleTypeCode).
                            Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
            // A sale type is sent only when every product that carries one agrees: codes [A, A,
            // blank] give A, while [A, B] or no codes give the fixed default.
            var saleType = codes.Count == 1 ? codes[0]! : "T1000075";

            // The date is formatted to milliseconds exactly as stored, with no time-zone
            // conversion; dashes and spaces are stripped from the tax number, and the header
            // discount is the sum of the line discounts rounded to two places.
            return new FbrInvoicePayload(
                settings.BPosId!,
                2,
                invoice.InvoiceDate.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                customerNtn.Replace("-", "").Replace(" ", ""),
                invoice.Customer?.Name ?? "Walk-in Customer",
                invoice.Customer?.Address ?? settings.SellerAddress,
                saleType,
                alloc.VatTotal,      // exact sum of the per-line GST values
                alloc.TotalWithVat,  // invoice total
                0, 0, 0, 0, 0,
                Math.Round(items.Sum(i => i.discount), 2),
                null, null,
                items,
                invoice.InvoiceNo);
        }

        /// <summary>
        /// Lets response property names match whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions ResponseJsonOptions = new() { PropertyNameCaseInsensitive = true };
    }
}
