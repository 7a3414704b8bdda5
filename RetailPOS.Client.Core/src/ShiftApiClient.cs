/*
 * Calls the server's shift endpoints through one injected HttpClient, covering opening and closing
 * shifts, a per-session summary, a per-terminal open-shift check, and date-filtered history and
 * attendant reports. Non-success statuses surface as HttpRequestException, thrown either by
 * EnsureSuccessStatusCode or inside GetFromJsonAsync. The summary call turns a JSON null body into
 * an exception, while both list calls turn it into an empty list.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient
{
    public class ShiftApiClient : IShiftApiClient
    {
        private readonly HttpClient _http;

        public ShiftApiClient(HttpClient http)
        {
            _http = http;
        }

        public async Task<int> OpenShiftAsync(
            OpenShiftRequestDto request,
            CancellationToken ct = default)
        {
            var response = await _http.PostAsJsonAsync(
                "/api/shifts/open",
                request,
                ct);

            response.EnsureSuccessStatusCode();

            // The body is read as a bare JSON integer, and a non-numeric body makes
            // deserialization throw.
            return await response.Content
                .ReadFromJsonAsync<int>(ct);
        }
        public async Task<ShiftSummaryDto> GetShiftSummaryAsync(
            int shiftSessionId,
            CancellationToken ct = default)
        {
            // For id 42 this requests /api/shifts/42/summary.
            var result = await _http.GetFromJsonAsync<ShiftSummaryDto>(
                $"/api/shifts/{shiftSessionId}/summary",
                ct);

            return result ?? throw new InvalidOperationException("Empty response.");
        }

        public async Task CloseShiftAsync(
            CloseShiftRequestDto request,
            CancellationToken ct = default)
        {
            var response = await _http.PostAsJsonAsync(
                "/api/shifts/close",
                request,
                ct);

            response.EnsureSuccessStatusCode();
        }
        public async Task<int?> GetOpenShiftIdForTerminalAsync(
            int terminalId,
            CancellationToken ct = default)
        {
            // A JSON null body becomes null and is returned as is, but a 404 is not mapped to null
            // and throws.
            return await _http.GetFromJsonAsync<int?>(
                $"/api/shifts/open-for-terminal/{terminalId}",
                ct);
        }

        public async Task<List<ShiftHistoryItemDto>> GetShiftHistoryAsync(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            CancellationToken ct = default)
        {
            // The collection's ToString URL-encodes each value, so the '+' of a time offset
            // survives. With neither date set, the URL ends in a bare '?'.
            var qs = System.Web.HttpUtility.ParseQueryString(string.Empty);
            if (fromDate is not null) qs["fromDate"] = fromDate.Value.ToString("o");
            if (toDate   is not null) qs["toDate"]   = toDate.Value.ToString("o");

            var result = await _http.GetFromJsonAsync<List<ShiftHistoryItemDto>>(
                $"/api/shifts/history?{qs}",
                ct);

            return result ?? new();
        }

        public async Task<List<AttendantAccountabilityRowDto>> GetAttendantAccountabilityAsync(
            DateTime fromDate, DateTime toDate,
            CancellationToken ct = default)
        {
            // The "o" format keeps the full round-trip date and time, including the kind offset;
            // escaping keeps the offset's '+' from being read back as a space.
            var result = await _http.GetFromJsonAsync<List<AttendantAccountabilityRowDto>>(
                $"/api/shifts/attendant-accountability?fromDate={Uri.EscapeDataString(fromDate.ToString("o"))}&toDate={Uri.EscapeDataString(toDate.ToString("o"))}",
                ct);
            return result ?? new();
        }
    }
}
