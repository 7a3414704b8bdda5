/*
 * Sends SMS messages by posting JSON to a phone-hosted gateway on the local network, and keeps the
 * gateway connection settings in the system settings service. Sending and connection testing both
 * follow the same path: load settings with GetSettingsAsync, check them with ValidateSettings,
 * then build a plain HTTP URL and a Basic auth header for each request. GetSettingsAsync must run
 * before ValidateSettings, because decrypting the password sets the shared _passwordUnreadable
 * flag that validation reads. The public operations return null on success and a user-facing error
 * message otherwise.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// SMS sending over the LAN to an SMS Gateway for Android running in Local Server mode.
/// Phone-to-phone, same LAN, typically no internet needed — see
/// <see href="https://docs.sms-gate.app/integration/local-server/"/>. The gateway password is stored
/// protected and read back through the secret protector.
/// </summary>
public class SmsService : ISmsService
{
    private readonly ISystemSettingsService _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// ReadSecret sets this on every settings load and ValidateSettings reads it, so it reflects
    /// only the most recent GetSettingsAsync call.
    /// </summary>
    private bool _passwordUnreadable;

    public SmsService(ISystemSettingsService settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
        // A request that runs past 20 seconds is cancelled and surfaces as TaskCanceledException,
        // which the send and test methods turn into a can't-reach message. HttpClient only accepts
        // this setting before its first request.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the stored value can't be unprotected. It
    /// records the failure in the flag so validation can ask for re-entry rather than report a
    /// blank password.
    /// </summary>
    private string ReadSecret(string stored)
    {
        _passwordUnreadable = false;
        try { return ZatcaPhase2.Security.SecretProtector.Unprotect(stored, "SMS password")!; }
        catch (ZatcaPhase2.Security.SecretUnreadableException)
        { _passwordUnreadable = true; return string.Empty; }
    }

    public async Task<SmsSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
    {
        // Only the exact stored text "true" enables sending; any other value, including a missing
        // one, means disabled.
        var isEnabled = await _settings.GetValueAsync("Sms.IsEnabled", ct) == "true";
        var ip = await _settings.GetValueAsync("Sms.GatewayIpAddress", ct);
        var portRaw = await _settings.GetValueAsync("Sms.GatewayPort", ct);
        var username = await _settings.GetValueAsync("Sms.Username", ct);
        var password = ReadSecret(await _settings.GetValueAsync("Sms.Password", ct));
        var senderLabel = await _settings.GetValueAsync("Sms.SenderLabel", ct);

        // Returns null, which callers treat as nothing saved, only when both IP and username are
        // blank; a saved port or password on its own does not count.
        if (string.IsNullOrWhiteSpace(ip) && string.IsNullOrWhiteSpace(username))
            return null;

        // A missing or unparsable port falls back to 8080, so "abc" gives 8080.
        return new SmsSettingsDto(
            IsEnabled: isEnabled,
            GatewayIpAddress: ip ?? string.Empty,
            GatewayPort: int.TryParse(portRaw, out var p) ? p : 8080,
            Username: username ?? string.Empty,
            Password: password ?? string.Empty,
            SenderLabel: senderLabel
        );
    }

    public async Task SaveSettingsAsync(SmsSettingsDto dto, CancellationToken ct = default)
    {
        await _settings.SetValueAsync("Sms.IsEnabled", dto.IsEnabled ? "true" : "false", ct);
        await _settings.SetValueAsync("Sms.GatewayIpAddress", dto.GatewayIpAddress, ct);
        await _settings.SetValueAsync("Sms.GatewayPort", dto.GatewayPort.ToString(), ct);
        await _settings.SetValueAsync("Sms.Username", dto.Username, ct);
        // The password is protected before storage and unprotected again by ReadSecret on load.
        await _settings.SetValueAsync("Sms.Password", ZatcaPhase2.Security.SecretProtector.Protect(dto.Password), ct);
        await _settings.SetValueAsync("Sms.SenderLabel", dto.SenderLabel ?? string.Empty, ct);
    }

    public async Task<string?> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
    {
        // Loading settings here also refreshes the password-unreadable flag that ValidateSettings
        // checks next.
        var settings = await GetSettingsAsync(ct);
        if (settings is null || !settings.IsEnabled)
            return "SMS sending is not enabled. Configure it in Settings first.";

        var settingsError = ValidateSettings(settings);
        if (settingsError is not null) return settingsError;

        var phone = NormalizePhoneNumber(recipientPhoneNumber);
        if (string.IsNullOrWhiteSpace(phone))
            return "No phone number on file for this customer.";

        try
        {
            // Serialises as a textMessage object holding the text, plus a phoneNumbers array with
            // the single normalised number.
            var body = new { textMessage = new { text = message }, phoneNumbers = new[] { phone } };
            using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(settings, "/message"));
            request.Headers.Authorization = BuildAuthHeader(settings);
            request.Content = JsonContent.Create(body);

            var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return null;

            // The body of a non-success response is read so the gateway's own error text can be
            // shown.
            var responseText = await response.Content.ReadAsStringAsync(ct);
            return $"SMS send failed: {ExtractErrorMessage(responseText, response.StatusCode)}";
        }
        catch (TaskCanceledException)
        {
            return $"Couldn't reach the SMS gateway phone at {settings.GatewayIpAddress}:{settings.GatewayPort} — check it's on, the SMS Gateway app's Local Server is running, and it's on the same network as this PC.";
        }
        catch (HttpRequestException ex)
        {
            return $"Couldn't reach the SMS gateway phone at {settings.GatewayIpAddress}:{settings.GatewayPort}: {ex.Message}";
        }
        catch (Exception ex)
        {
            return $"SMS send failed: {ex.Message}";
        }
    }

    public async Task<string?> TestConnectionAsync(CancellationToken ct = default)
    {
        // Unlike sending, this does not require IsEnabled, so the connection can be checked before
        // sending is switched on.
        var settings = await GetSettingsAsync(ct);
        if (settings is null)
            return "Nothing saved yet — enter the gateway details first.";
        var settingsError = ValidateSettings(settings);
        if (settingsError is not null) return settingsError;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl(settings, "/health"));
            request.Headers.Authorization = BuildAuthHeader(settings);

            var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
                return null;

            // A 401 means the phone did answer, so it gets its own credentials message. Other
            // codes are shown by number and name, for example "500 InternalServerError".
            return response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "Connected to the phone, but the username/password was rejected — check both match exactly what the SMS Gateway app is showing."
                : $"Gateway responded with {(int)response.StatusCode} {response.StatusCode}.";
        }
        catch (TaskCanceledException)
        {
            return $"Couldn't reach {settings.GatewayIpAddress}:{settings.GatewayPort} — check the phone is on, the SMS Gateway app's Local Server is switched on and shows \"Online\", and it's on the same Wi-Fi network as this PC.";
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

    private string? ValidateSettings(SmsSettingsDto settings)
    {
        if (string.IsNullOrWhiteSpace(settings.GatewayIpAddress))
            return "Enter the gateway phone's IP address first — it's shown on that phone's own screen once Local Server mode is switched on.";
        // This is checked before the blank test because an unreadable password is loaded as an
        // empty string, which would otherwise produce the generic prompt.
        if (_passwordUnreadable)
            return "The saved SMS gateway password cannot be read on this PC - re-enter it in SMS settings.";
        if (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password))
            return "Enter the username and password shown on the gateway phone's screen.";
        return null;
    }

    /// <summary>
    /// Plain HTTP to the configured IP and port; port 8080 with "/message" gives a URL ending in
    /// ":8080/message".
    /// </summary>
    private static string BuildUrl(SmsSettingsDto settings, string path)
        => $"http://{settings.GatewayIpAddress}:{settings.GatewayPort}{path}";

    private static AuthenticationHeaderValue BuildAuthHeader(SmsSettingsDto settings)
    {
        // Standard Basic authentication: the UTF-8 bytes of username:password, Base64-encoded.
        var basicToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.Username}:{settings.Password}"));
        return new AuthenticationHeaderValue("Basic", basicToken);
    }

    /// <summary>Normalises a customer-saved phone number (e.g. "0300-1234567") into the international format the gateway expects for Pakistan numbers ("+923001234567").</summary>
    private static string NormalizePhoneNumber(string phoneNumber)
    {
        // Keeps only digits and plus signs, so "0300-1234567" becomes "03001234567", which the
        // leading-zero rule turns into "+923001234567".
        var digits = new string(phoneNumber.Where(c => char.IsDigit(c) || c == '+').ToArray());
        if (string.IsNullOrWhiteSpace(digits)) return string.Empty;
        // Numbers already in international form pass through unchanged. Numbers starting with 92
        // just gain a plus, and any other number gets +92 in front, so "3001234567" becomes
        // "+923001234567".
        if (digits.StartsWith("+")) return digits;
        if (digits.StartsWith("0")) return "+92" + digits[1..];
        if (digits.StartsWith("92")) return "+" + digits;
        return "+92" + digits;
    }

    private static string ExtractErrorMessage(string responseBody, System.Net.HttpStatusCode statusCode)
    {
        try
        {
            // Throws for an empty or non-JSON body, and TryGetProperty or GetString throw for a
            // non-object or non-string value; every such case lands in the catch.
            var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(responseBody);
            if (json.TryGetProperty("message", out var msg))
                return msg.GetString() ?? responseBody;
            if (json.TryGetProperty("error", out var err))
                return err.GetString() ?? responseBody;
        }
        catch
        {
            // Fall through to raw body.
        }
        // An empty body falls back to the status code name, for example "BadRequest".
        return string.IsNullOrWhiteSpace(responseBody) ? statusCode.ToString() : responseBody;
    }
}
