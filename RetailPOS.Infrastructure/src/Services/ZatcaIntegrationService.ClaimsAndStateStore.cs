using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Models;
using System.Security.Cryptography;

namespace RetailPOS.Infrastructure.Services
{
    public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
    {
        private enum SendResult
        {
            Accepted,
            Held,
            Rejected,
            Unreachable,
            NotAccepted,
            Blocked,
            Busy,
            NotPossible,
        }

        /// <summary>
        /// True when the credit note's original invoice does not hold it back: there is no original invoice,
        /// no submission or signed XML for it, or it has already been accepted.
        /// </summary>
        private async Task<bool> CanSubmitCreditNoteAsync(ZatcaCreditNoteSubmission credit, CancellationToken ct)
        {
            int? originalId = await _db.SalesReturns.AsNoTracking()
                .Where(r => r.Id == credit.SalesReturnId)
                .Select(r => r.OriginalSalesInvoiceId)
                .FirstOrDefaultAsync(ct);
            // A return with no original invoice, or no matching return row, never holds the credit
            // note back.
            if (!originalId.HasValue) return true;

            var original = await _db.ZatcaInvoiceSubmissions.AsNoTracking()
                .Where(s => s.SalesInvoiceId == originalId)
                .Select(s => new { s.Status, s.SignedXml })
                .FirstOrDefaultAsync(ct);
            // A missing submission or missing signed XML does not block the credit note; only an
            // original that exists, is signed and is not yet accepted holds it back.
            return original == null || original.SignedXml == null || original.Status == ZatcaSubmissionStatus.Accepted;
        }

        /// <summary>
        /// Atomically stamps the row's last attempt time if it is not accepted and no attempt was made in the last 75 seconds.
        /// Returns false when another worker already holds the row.
        /// </summary>
        private async Task<bool> TryClaimRowAsync(IZatcaSubmissionRow row, CancellationToken ct)
        {
            var now = DateTime.UtcNow;
            // Rows stamped within the last 75 seconds count as held; a stamp older than that is
            // treated as abandoned and can be claimed again.
            var cutoff = now.AddSeconds(-75);
            int updated;
            if (row is ZatcaInvoiceSubmission invoice)
            {
                // The filter and the stamp run as one UPDATE statement, so two workers racing for
                // the same row cannot both see one row affected.
                updated = await _db.ZatcaInvoiceSubmissions
                    .Where(s => s.Id == invoice.Id && s.Status != ZatcaSubmissionStatus.Accepted && (s.LastAttemptAt == null || s.LastAttemptAt < cutoff))
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastAttemptAt, now), ct);
            }
            else if (row is ZatcaCreditNoteSubmission creditNote)
            {
                updated = await _db.ZatcaCreditNoteSubmissions
                    .Where(s => s.Id == creditNote.Id && s.Status != ZatcaSubmissionStatus.Accepted && (s.LastAttemptAt == null || s.LastAttemptAt < cutoff))
                    .ExecuteUpdateAsync(u => u.SetProperty(s => s.LastAttemptAt, now), ct);
            }
            else
            {
                updated = 0;
            }

            // Zero rows means the row is accepted, was stamped by another worker within the
            // window, or is an unknown row type.
            if (updated == 0) return false;

            row.LastAttemptAt = now;
            // Resetting the tracked original value keeps a later SaveChanges on this tracked row
            // from treating the already-written stamp as a pending change.
            _db.Entry(row).Property("LastAttemptAt").OriginalValue = now;
            return true;
        }
    }

    /// <summary>
    /// EF Core implementation of the SDK state persistence: keeps the invoice chain state (ICV, previous invoice hash,
    /// last invoice) per VAT number and environment in the database.
    /// </summary>
    public class ZatcaSqlStateStore : ZatcaPhase2.Services.IZatcaStateStore
    {
        private readonly RetailPosDbContext _db;
        public ZatcaSqlStateStore(RetailPosDbContext db) => _db = db;

        public async System.Threading.Tasks.Task<ZatcaState> GetStateAsync(string vatNumber, string environment)
        {
            var row = await _db.ZatcaChainStates.AsNoTracking().FirstOrDefaultAsync(s => s.VatNumber == vatNumber && s.Environment == environment);
            // With no stored row, the returned state keeps the ZatcaState defaults for the counter
            // and previous hash; nothing is written until SaveStateAsync runs.
            if (row == null) return new ZatcaState { VatNumber = vatNumber, Environment = environment };
            return new ZatcaState
            {
                VatNumber = row.VatNumber,
                Environment = row.Environment,
                CurrentIcv = row.CurrentIcv,
                PreviousInvoiceHash = row.PreviousInvoiceHash,
                LastInvoiceUuid = row.LastInvoiceUuid,
                LastInvoiceNumber = row.LastInvoiceNumber,
                LastSubmissionDate = row.LastSubmissionDateUtc ?? default
            };
        }

        public async System.Threading.Tasks.Task SaveStateAsync(ZatcaState state)
        {
            // The row is loaded tracked, so its fields are updated in place; a first save for a
            // VAT number and environment pair inserts it instead.
            var row = await _db.ZatcaChainStates.FirstOrDefaultAsync(s => s.VatNumber == state.VatNumber && s.Environment == state.Environment);
            if (row == null)
            {
                row = new ZatcaChainState { VatNumber = state.VatNumber, Environment = state.Environment };
                _db.ZatcaChainStates.Add(row);
            }
            row.CurrentIcv = state.CurrentIcv;
            row.PreviousInvoiceHash = state.PreviousInvoiceHash;
            row.LastInvoiceUuid = state.LastInvoiceUuid;
            row.LastInvoiceNumber = state.LastInvoiceNumber;
            row.LastSubmissionDateUtc = state.LastSubmissionDate;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Signal that lets services ask the host to start delivery and reporting right away, without referencing the host.
    /// The host subscribes a handler; when none is subscribed, nothing happens.
    /// </summary>
    public static class ZatcaReportingSignal
    {
        /// <summary>Raised when immediate delivery is requested.</summary>
        public static event Action? Requested;

        /// <summary>Raises <see cref="Requested"/>. Exception-safe — a handler failure is ignored.</summary>
        public static void Request()
        {
            // Handler exceptions are swallowed, so a failing subscriber can never break the caller
            // that requested delivery.
            try { Requested?.Invoke(); } catch { }
        }
    }
}
