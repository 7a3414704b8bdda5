/*
 * Sends plain text and PDF documents to a customer's WhatsApp number through the Graph API, with
 * its settings kept in the system settings store. Each send re-reads the settings through
 * GetSettingsAsync, which decodes the protected token; a token that fails to decode sets a flag
 * that changes the missing-credentials message. A document send makes two requests in order: it
 * uploads the file to the media endpoint for an id, then posts a message that references that id.
 * Both send methods return null on success and a readable error string otherwise, including for
 * any exception thrown inside them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RetailPOS.Application.Services;
using ZatcaPhase2.Security;

namespace RetailPOS.Infrastructure.Services;

// Sends receipt PDFs to customers over the official WhatsApp Business Cloud API (Meta Graph).
// Stores its configuration in the existing SystemSetting key/value table.
public class WhatsAppService : IWhatsAppService
{
    /// <summary>
    /// Fallback root. BaseUrlAsync uses it whenever the override setting is null, empty or
    /// whitespace.
    /// </summary>
    private const string ApiBaseUrl = "https://graph.facebook.com/v22.0";

    /// <summary>Settings key: the Graph API root to call instead of <see cref="ApiBaseUrl"/> (empty = Meta's).</summary>
    public const string ApiBaseUrlSettingKey = "WhatsApp.ApiBaseUrl";

    private readonly ISystemSettingsService _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// Set only by ReadSecret and read only by MissingMessage. Nothing clears it, so once set it
    /// stays true for the life of this instance.
    /// </summary>
    private bool _tokenUnreadable;

    public WhatsAppService(ISystemSettingsService settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
        // Applies to every request, including the upload. A request that times out throws, and the
        // send methods turn that exception into their "send failed" string.
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    // Reads the protected token; a secret that won't decode (another PC, or OS reinstall)
    // reads back as empty, and the reason is remembered so the send methods can ask the
    // user to re-enter the token.
    private string ReadSecret(string stored)
    {
        try { return SecretProtector.Unprotect(stored, "WhatsApp access token"); }
        catch (SecretUnreadableException) { _tokenUnreadable = true; return string.Empty; }
    }

    /// <summary>
    /// The send methods use this only after the settings passed the enabled check but still lack a
    /// phone id or token.
    /// </summary>
    private string MissingMessage => _tokenUnreadable
        ? "The saved WhatsApp access token cannot be read on this PC - re-enter it in WhatsApp settings."
        : "WhatsApp Phone Number Id and Access Token must both be set.";

    private async Task<string> BaseUrlAsync(CancellationToken ct)
    {
        var configured = await _settings.GetValueAsync(ApiBaseUrlSettingKey, ct);
        // Trailing slashes are removed so the later "{baseUrl}/{id}/messages" has exactly one
        // separator. For example, "root/" and "root//" both become "root".
        return string.IsNullOrWhiteSpace(configured) ? ApiBaseUrl : configured.TrimEnd('/');
    }

    public async Task<WhatsAppSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
    {
        // The comparison is ordinal, so only the exact string "true" enables sending. "True" or a
        // missing value reads as disabled.
        var enabled = (await _settings.GetValueAsync("WhatsApp.IsEnabled", ct)) == "true";
        var phoneNumberId = await _settings.GetValueAsync("WhatsApp.PhoneNumberId", ct);
        var accessToken = ReadSecret(await _settings.GetValueAsync("WhatsApp.AccessToken", ct));
        var businessPhone = await _settings.GetValueAsync("WhatsApp.BusinessDisplayPhone", ct);

        // Null only when both values are blank. If just one is set, a DTO is still returned, which
        // is why the send methods check each field again.
        if (string.IsNullOrWhiteSpace(phoneNumberId) && string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        return new WhatsAppSettingsDto(enabled, phoneNumberId ?? string.Empty, accessToken ?? string.Empty, businessPhone);
    }

    public async Task SaveSettingsAsync(WhatsAppSettingsDto dto, CancellationToken ct = default)
    {
        // Writes the same lowercase "true" that GetSettingsAsync compares against.
        await _settings.SetValueAsync("WhatsApp.IsEnabled", dto.IsEnabled ? "true" : "false", ct);
        await _settings.SetValueAsync("WhatsApp.PhoneNumberId", dto.PhoneNumberId, ct);
        // The token is protected before storage, and ReadSecret reverses this on read.
        await _settings.SetValueAsync("WhatsApp.AccessToken", SecretProtector.Protect(dto.AccessToken), ct);
        await _settings.SetValueAsync("WhatsApp.BusinessDisplayPhone", dto.BusinessDisplayPhone ?? string.Empty, ct);
    }

    public async Task<string?> SendTextMessageAsync(string recipientPhoneNumber, string message, CancellationToken ct = default)
    {
        try
        {
            var settings = await GetSettingsAsync(ct);
            if (settings == null || !settings.IsEnabled)
                return "WhatsApp sending is not enabled. Configure it in Settings first.";

            if (string.IsNullOrWhiteSpace(settings.PhoneNumberId) || string.IsNullOrWhiteSpace(settings.AccessToken))
                return MissingMessage;

            var baseUrl = await BaseUrlAsync(ct);
            // The property names are already lowercase snake_case, so they reach the JSON body
            // unchanged.
            var body = new
            {
                messaging_product = "whatsapp",
                to = NormalizePhoneNumber(recipientPhoneNumber),
                type = "text",
                text = new { body = message }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/{settings.PhoneNumberId}/messages");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);
            request.Content = JsonContent.Create(body);

            var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                return null;
            }

            var responseBody = await response.Content.ReadAsStringAsync(ct);
            var errorMessage = ExtractErrorMessage(responseBody);

            // Any error text that contains "24" or "template", in any case, is reported as the
            // messaging-window rejection instead of the raw message.
            if (errorMessage.Contains("24", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("template", StringComparison.OrdinalIgnoreCase))
            {
                return "WhatsApp rejected this: the recipient likely hasn't messaged this business number in the last 24 hours, and Meta requires a pre-approved template outside that window.";
            }

            return $"Send failed: {errorMessage}";
        }
        catch (Exception ex)
        {
            // Also catches cancellation and timeouts, so callers get a string rather than an
            // exception.
            return $"WhatsApp send failed: {ex.Message}";
        }
    }

    public async Task<string?> SendDocumentAsync(string recipientPhoneNumber, byte[] documentBytes, string fileName, string caption, CancellationToken ct = default)
    {
        try
        {
            var settings = await GetSettingsAsync(ct);
            if (settings == null || !settings.IsEnabled)
                return "WhatsApp sending is not enabled. Configure it in Settings first.";

            if (string.IsNullOrWhiteSpace(settings.PhoneNumberId) || string.IsNullOrWhiteSpace(settings.AccessToken))
                return MissingMessage;

            var baseUrl = await BaseUrlAsync(ct);
            // Step 1: upload the PDF bytes to get a media Id.
            using var uploadContent = new MultipartFormDataContent();
            // The PDF is sent as a multipart form with three parts: "file" with the bytes and file
            // name, "type", and "messaging_product".
            using var fileContent = new ByteArrayContent(documentBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            uploadContent.Add(fileContent, "file", fileName);
            uploadContent.Add(new StringContent("application/pdf"), "type");
            uploadContent.Add(new StringContent("whatsapp"), "messaging_product");

            using var uploadRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/{settings.PhoneNumberId}/media");
            uploadRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);
            uploadRequest.Content = uploadContent;

            var uploadResponse = await _http.SendAsync(uploadRequest, ct);
            // The body is read before the status check so the upload error can be extracted from
            // it.
            var uploadBody = await uploadResponse.Content.ReadAsStringAsync(ct);
            if (!uploadResponse.IsSuccessStatusCode)
            {
                return $"Upload to WhatsApp failed: {ExtractErrorMessage(uploadBody)}";
            }

            // If the reply is not JSON, has no "id", or "id" is not a string, this throws. The
            // outer catch reports that as "WhatsApp send failed".
            var uploadJson = JsonSerializer.Deserialize<JsonElement>(uploadBody);
            var mediaId = uploadJson.GetProperty("id").GetString();
            if (string.IsNullOrWhiteSpace(mediaId))
            {
                return "WhatsApp did not return a media Id after upload.";
            }

            // Step 2: send a message that references that media, with the receipt caption.
            var body = new
            {
                messaging_product = "whatsapp",
                to = NormalizePhoneNumber(recipientPhoneNumber),
                type = "document",
                document = new { id = mediaId, filename = fileName, caption }
            };

            // Uses the same base URL, phone id and token as the upload, so the media id refers to
            // this account's upload.
            using var sendRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/{settings.PhoneNumberId}/messages");
            sendRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);
            sendRequest.Content = JsonContent.Create(body);

            var sendResponse = await _http.SendAsync(sendRequest, ct);
            var sendBody = await sendResponse.Content.ReadAsStringAsync(ct);
            if (sendResponse.IsSuccessStatusCode)
            {
                return null;
            }

            var errorMessage = ExtractErrorMessage(sendBody);

            // Unless the recipient has messaged this business number within the last 24 hours,
            // Meta only accepts pre-approved templates. Outside that window a plain document
            // send is rejected even though the number is valid.
            if (errorMessage.Contains("24", StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("template", StringComparison.OrdinalIgnoreCase))
            {
                return "WhatsApp rejected this: the recipient likely hasn't messaged this business number in the last 24 hours, and Meta requires a pre-approved template outside that window. Ask them to send any message first, or set up an approved template in Meta Business Manager.";
            }

            return $"Send failed: {errorMessage}";
        }
        catch (Exception ex)
        {
            return $"WhatsApp send failed: {ex.Message}";
        }
    }

    // Strip formatting (+, spaces, dashes) only, keep whatever digits were typed.
    private static string NormalizePhoneNumber(string phoneNumber)
    {
        // Only "+", spaces and dashes are removed. For example, "+1 555-0100" becomes "15550100",
        // while parentheses or dots stay in the number.
        return phoneNumber.Replace("+", "").Replace(" ", "").Replace("-", "");
    }

    private static string ExtractErrorMessage(string responseBody)
    {
        try
        {
            // For {"error":{"message":"X"}} this returns "X". An empty or non-JSON body makes
            // Deserialize throw, and a non-object body makes TryGetProperty throw. Both cases land
            // in the catch and return the raw body.
            var json = JsonSerializer.Deserialize<JsonElement>(responseBody);
            if (json.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message))
            {
                // A JSON null message also falls back to the raw body.
                return message.GetString() ?? responseBody;
            }
        }
        catch
        {
            // Not JSON or unexpected shape, fall through to returning the raw body.
        }

        // The raw body is returned unchanged and may be empty, which gives error strings such as
        // "Send failed: " with nothing after them.
        return responseBody;
    }
}
