/*
 * Sends text messages and checks connectivity through an HTTP gateway running on a phone, reading
 * its settings from the general settings store on every call. SendTextMessageAsync and
 * TestConnectionAsync each load settings through GetSettingsAsync and check them with
 * ValidateSettings. They then build the URL and Basic header and make one request on the injected
 * HttpClient. ReadSecret, run inside GetSettingsAsync, sets _passwordUnreadable and
 * ValidateSettings reads it, so settings must be loaded before they are validated.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Talks to the SMS Gateway for Android app (https://sms-gate.app/). The app runs in
/// Local Server mode on a phone on the same network, and this class uses its HTTP API:
/// POST /message to send and GET /health to test, both with Basic authentication.
///
/// Settings are stored through ISystemSettingsService's general key/value
/// store. Requests always go to plain "http://" at the configured IP and port.
/// User and password are the app's Local Server credentials, and the password is
/// kept protected at rest. A failed send is reported back as a plain-English
/// string rather than thrown, because callers show a status line and don't want
/// an exception.
/// </summary>
public class SmsService : ISmsService
{
    private readonly ISystemSettingsService _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// Reset to false on every ReadSecret call, so it describes the most recent GetSettingsAsync
    /// only.
    /// </summary>
    private bool _passwordUnreadable;  // set by ReadSecret when the stored password can't be decrypted

    public SmsService(ISystemSettingsService settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
        // This timeout applies to every request on this client; when it expires the send throws
        // TaskCanceledException, which the callers below turn into an unreachable-gateway message.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    private string ReadSecret(string stored)
    {
        _passwordUnreadable = false;
        try { return ZatcaPhase2.Security.SecretProtector.Unprotect(stored, "SMS password"); }
        catch (ZatcaPhase2.Security.SecretUnreadableException)
        {
            _passwordUnreadable = true;
            // An undecryptable password becomes empty rather than throwing, so settings still load
            // and ValidateSettings can report the real cause through the flag.
            return string.Empty;
        }
    }

    public async Task<SmsSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
    {
        var isEnabled = await _settings.GetValueAsync("Sms.IsEnabled", ct) == "true";
        var ip = await _settings.GetValueAsync("Sms.GatewayIpAddress", ct);
        var portRaw = await _settings.GetValueAsync("Sms.GatewayPort", ct);
        var username = await _settings.GetValueAsync("Sms.Username", ct);
        var password = ReadSecret(await _settings.GetValueAsync("Sms.Password", ct));
        var sender = await _settings.GetValueAsync("Sms.SenderLabel", ct);

        // Settings count as unsaved only when both IP and username are blank; either one alone
        // still yields a DTO.
        if (string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(username)) return null;

        // A missing or non-numeric port falls back to 8080; for example "abc" gives 8080 and
        // "9090" gives 9090.
        int port = int.TryParse(portRaw, out var p) ? p : 8080;
        return new SmsSettingsDto(isEnabled, ip ?? string.Empty, port, username ?? string.Empty, password ?? string.Empty, sender);
    }

    public async Task SaveSettingsAsync(SmsSettingsDto dto, CancellationToken ct = default)
    {
        await _settings.SetValueAsync("Sms.IsEnabled", dto.IsEnabled ? "true" : "false", ct);
        await _settings.SetValueAsync("Sms.GatewayIpAddress", dto.GatewayIpAddress, ct);
        await _settings.SetValueAsync("Sms.GatewayPort", dto.GatewayPort.ToString(), ct);
        await _settings.SetValueAsync("Sms.Username", dto.Username, ct);
        // Always protected at rest.
        await _settings.SetValueAsync("Sms.Password", ZatcaPhase2.Security.SecretProtector.Protect(dto.Password), ct);
        await _settings.SetValueAsync("Sms.SenderLabel", dto.SenderLabel ?? string.Empty, ct);
    }

    public async Task<string?> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // Unsaved and disabled settings get the same message, checked before any validation or
        // network work.
        if (settings is null || !settings.IsEnabled) return "SMS sending is not enabled. Configure it in Settings first.";

        var configError = ValidateSettings(settings);
        if (configError is not null) return configError;

        var number = NormalizePhoneNumber(recipientPhoneNumber);
        // Normalizing first means input with no digits or '+', such as "n/a", is reported here as
        // no number on file.
        if (string.IsNullOrWhiteSpace(number)) return "No phone number on file for this customer.";

        try
        {
            // JsonContent serializes this as
            // {"textMessage":{"text":...},"phoneNumbers":["+92..."]}, one recipient per request.
            var body = new { textMessage = new { text = message }, phoneNumbers = new[] { number } };

            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(settings, "/message"));
            request.Headers.Authorization = BuildAuthHeader(settings);
            request.Content = JsonContent.Create(body);

            var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode) return null; // success - caller prints its own "sent" line

            var responseText = await response.Content.ReadAsStringAsync(ct);
            // Non-success responses are summarized from the body by ExtractErrorMessage, not from
            // the status code alone.
            return $"SMS send failed: {ExtractErrorMessage(responseText, response.StatusCode)}";
        }
        catch (TaskCanceledException)
        {
            // Reached on the 20-second timeout and also when ct is cancelled, since both raise
            // TaskCanceledException.
            return $"Couldn't reach the SMS gateway phone at {settings.GatewayIpAddress}:{settings.GatewayPort} — check it's on, "
                 + $"the SMS Gateway app's Local Server is running, and it's on the same network as this PC.";
        }
        catch (HttpRequestException ex)
        {
            return $"Couldn't reach the SMS gateway phone at {settings.GatewayIpAddress}:{settings.GatewayPort}: {ex.Message}";
        }
        catch (Exception ex)
        {
            // Any other exception, including one from building the request, is turned into a
            // message instead of escaping to the caller.
            return $"SMS send failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Unlike sending, this does not require IsEnabled, so the gateway can be tested before SMS is
    /// switched on.
    /// </summary>
    public async Task<string?> TestConnectionAsync(CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        if (settings is null) return "Nothing saved yet — enter the gateway details first.";
        var configError = ValidateSettings(settings);
        if (configError is not null) return configError;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl(settings, "/health"));
            request.Headers.Authorization = BuildAuthHeader(settings);

            var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode) return null;

            // A 401 means the phone answered, so the message points at the credentials rather than
            // the network.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return "Connected to the phone, but the username/password was rejected — check both match exactly what the SMS Gateway app is showing.";

            // For example a 404 gives "Gateway responded with 404 NotFound."
            return $"Gateway responded with {(int)response.StatusCode} {response.StatusCode}.";
        }
        catch (TaskCanceledException)
        {
            return $"Couldn't reach {settings.GatewayIpAddress}:{settings.GatewayPort} — check the phone is on, the SMS Gateway app's Local "
                 + $"Server is switched on and shows \"Online\", and it's on the same Wi-Fi network as this PC.";
        }
        catch (HttpRequestException ex)
        {
            return $"Couldn't reach {settings.GatewayIpAddress}:{settings.GatewayPort}: {ex.Message}";
        }
        catch (Exception ex)
        {
            return $"Connection test failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Checks run in a fixed order (IP, then unreadable password, then blank credentials). The
    /// unreadable check must come before the blank check because ReadSecret leaves the password
    /// empty on failure, which would otherwise produce the generic prompt.
    /// </summary>
    private string? ValidateSettings(SmsSettingsDto settings)
    {
        if (string.IsNullOrWhiteSpace(settings.GatewayIpAddress))
            return "Enter the gateway phone's IP address first — it's shown on that phone's own screen once Local Server mode is switched on.";

        if (_passwordUnreadable)
            return "The saved SMS gateway password cannot be read on this PC - re-enter it in SMS settings.";

        if (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password))
            return "Enter the username and password shown on the gateway phone's screen.";

        return null;
    }

    // Always plain "http://" to the configured IP+port.
    private static string BuildUrl(SmsSettingsDto settings, string path)
        => $"http://{settings.GatewayIpAddress}:{settings.GatewayPort}{path}";

    private static AuthenticationHeaderValue BuildAuthHeader(SmsSettingsDto settings)
    {
        // UTF-8 bytes of "user:password" in Base64; for example "a:b" becomes "YTpi".
        var raw = $"{settings.Username}:{settings.Password}";
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        return new AuthenticationHeaderValue("Basic", encoded);
    }

    // Normalizes whatever's on file (e.g. "0300-1234567", "03001234567", "+923001234567")
    // into E.164-ish "+92…" form so the gateway phone can send it to an international number.
    private static string NormalizePhoneNumber(string phoneNumber)
    {
        // Keeps only digits and '+', so spaces, dashes and brackets are dropped: "0300-1234567"
        // becomes "03001234567".
        var digits = new string((phoneNumber ?? string.Empty).Where(c => char.IsDigit(c) || c == '+').ToArray());
        if (string.IsNullOrWhiteSpace(digits)) return string.Empty;

        // A leading '+' is taken as already international and returned unchanged.
        if (digits.StartsWith("+")) return digits;
        // The leading trunk zero is replaced: "03001234567" gives "+923001234567".
        if (digits.StartsWith("0")) return "+92" + digits[1..];
        if (digits.StartsWith("92")) return "+" + digits;
        // Bare local digits get the prefix too: "3001234567" gives "+923001234567".
        return "+92" + digits;
    }

    private static string ExtractErrorMessage(string responseBody, System.Net.HttpStatusCode statusCode)
    {
        // Error bodies may carry a "message" or an "error" property.
        try
        {
            // An empty or non-JSON body throws here. So does a JSON array, whose TryGetProperty
            // throws, and a property that is not a string. Each case falls through to the raw-body
            // or status-code fallback below.
            var doc = JsonSerializer.Deserialize<JsonElement>(responseBody);
            if (doc.TryGetProperty("message", out var message)) return message.GetString() ?? responseBody;
            if (doc.TryGetProperty("error", out var error)) return error.GetString() ?? responseBody;
        }
        catch { /* not JSON */ }

        if (!string.IsNullOrWhiteSpace(responseBody)) return responseBody;
        // Reached only for a blank body; for example an empty 500 response yields
        // "InternalServerError".
        return statusCode.ToString();
    }
}
