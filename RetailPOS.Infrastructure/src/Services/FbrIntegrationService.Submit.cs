/*
 * Sends one sales invoice to FBR and records the outcome on its FbrInvoiceSubmission row.
 * SubmitCoreAsync checks that the provider module and FBR settings are enabled, finds or creates
 * the row, and claims it with TryClaimAsync. It then builds the payload, reads the token, and
 * posts to the address from EndpointAsync. Each outcome becomes a SendResult, and FinishAsync
 * stores the status, message and backoff on the row.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Infrastructure.Services
{
    public partial class FbrIntegrationService
    {
        /// <summary>FBR's address for the sandbox or production flag, under the base URL setting when one is saved.</summary>
        private async Task<string> EndpointAsync(bool sandbox, CancellationToken ct)
        {
            var url = sandbox ? SandboxUrl : ProductionUrl;
            var root = await _settings.GetValueAsync(BaseUrlSettingKey, ct);
            // A blank setting uses the built-in URL unchanged; otherwise trailing slashes are
            // dropped from the saved root and the built-in URL's path is appended, so only the
            // part before the path changes.
            return string.IsNullOrWhiteSpace(root) ? url : root.TrimEnd('/') + new Uri(url).AbsolutePath;
        }

        /// <summary>
        /// Sends one sale to FBR through its submission row: the FBR invoice number is stored on
        /// acceptance; a refusal or an unreachable server leaves the row pending for the next
        /// sweep, after its backoff; what cannot be sent at all is marked failed.
        /// </summary>
        private async Task<(SendResult, string?)> SubmitCoreAsync(int salesInvoiceId, CancellationToken ct)
        {
            // When the module is off, no submission row is read or created.
            if (!(await _moduleService.GetEnabledProviderCodesAsync(ct)).Contains(ProviderCode))
                return (SendResult.NotPossible, null);
            var settings = await _db.FbrSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            if (settings == null || !settings.IsEnabled)
                return (SendResult.NotPossible, null);

            var row = await _db.FbrInvoiceSubmissions.FirstOrDefaultAsync(s => s.SalesInvoiceId == salesInvoiceId, ct);
            // An already submitted invoice is not sent again; the stored FBR number is returned
            // instead.
            if (row?.Status == FbrSubmissionStatus.Submitted)
                return (SendResult.Accepted, row.FbrInvoiceNumber);
            if (row == null)
            {
                row = new FbrInvoiceSubmission { SalesInvoiceId = salesInvoiceId, Status = FbrSubmissionStatus.Pending };
                _db.FbrInvoiceSubmissions.Add(row);
                // The new row is saved at once so it exists in the database before TryClaimAsync
                // runs.
                await _db.SaveChangesAsync(ct);
            }

            // When the claim fails, the method returns Busy and leaves the row as it is.
            if (!await TryClaimAsync(row, ct))
                return (SendResult.Busy, null);

            var payload = await BuildPayloadAsync(salesInvoiceId, settings, ct);
            if (payload == null)
                return await FinishAsync(row, FbrSubmissionStatus.Failed,
                    "Not sent: the invoice has no lines, or one of its products has no FBR HS code.",
                    SendResult.NotPossible, null, ct);

            // A token that cannot be decrypted and a blank token both mark the row Failed with
            // different messages.
            var token = ReadToken(settings.SecurityToken ?? "", out var unreadable);
            if (unreadable || string.IsNullOrWhiteSpace(token))
                return await FinishAsync(row, FbrSubmissionStatus.Failed,
                    unreadable ? "The saved FBR security token cannot be read on this PC - re-enter it in FBR settings."
                               : "Enter the FBR security token in FBR settings.",
                    SendResult.NotPossible, null, ct);

            HttpResponseMessage response;
            string body;
            try
            {
                // The request is disposed when the try block ends; only the response and its body
                // are kept.
                using var request = new HttpRequestMessage(HttpMethod.Post, await EndpointAsync(settings.IsSandbox, ct));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = JsonContent.Create(payload);
                response = await _http.SendAsync(request, ct);
                body = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // Network errors and timeouts leave the row Pending with no backoff passed; a
                // cancellation through ct is not caught and propagates.
                return await FinishAsync(row, FbrSubmissionStatus.Pending,
                    "Not sent yet - FBR could not be reached (" + (ex is TaskCanceledException ? "timed out" : ex.Message) + ").",
                    SendResult.Unreachable, null, ct);
            }

            // A 401 or 403 keeps the row Pending and uses the blocked backoff for the next retry
            // count.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return await FinishAsync(row, FbrSubmissionStatus.Pending,
                    "FBR refused the POS ID or security token (HTTP " + (int)response.StatusCode + ") - check FBR settings.",
                    SendResult.Blocked, SubmissionBackoff.ForBlocked(row.RetryCount + 1), ct);

            FbrApiResponse? reply = null;
            // A body that is not valid JSON leaves reply null, and the row ends up rejected with
            // the HTTP status.
            try { reply = JsonSerializer.Deserialize<FbrApiResponse>(body, ResponseJsonOptions); }
            catch (JsonException) { }

            // Acceptance needs a success status, a parsed reply, a non-blank Result and no listed
            // errors.
            if (response.IsSuccessStatusCode && reply != null && !string.IsNullOrWhiteSpace(reply.Result)
                && (reply.Errors == null || reply.Errors.Count == 0))
            {
                row.Status = FbrSubmissionStatus.Submitted;
                row.FbrInvoiceNumber = reply.Result;
                row.SubmittedAt = DateTime.UtcNow;
                row.ErrorMessage = null;
                // Clearing the attempt times and error takes the row out of the retry sweep.
                row.LastAttemptAt = null;
                row.NextAttemptAt = null;
                await _db.SaveChangesAsync(ct);
                return (SendResult.Accepted, reply.Result);
            }

            // The message uses the listed errors joined by " | ", then the reply's ErrorMessage,
            // then the bare status, e.g. "HTTP 400".
            var errors = reply?.Errors is { Count: > 0 } list ? string.Join(" | ", list)
                : !string.IsNullOrWhiteSpace(reply?.ErrorMessage) ? reply!.ErrorMessage!
                : "HTTP " + (int)response.StatusCode;
            // The retry count passed is one more than the stored one, so each rejection can
            // lengthen the backoff.
            return await FinishAsync(row, FbrSubmissionStatus.Pending, "Rejected by FBR: " + errors,
                SendResult.Rejected, SubmissionBackoff.For(row.RetryCount + 1), ct);
        }
    }
}
