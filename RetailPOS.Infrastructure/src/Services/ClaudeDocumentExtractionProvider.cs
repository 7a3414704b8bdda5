/*
 * Sends one document image plus a prompt to the Anthropic Messages API and turns the reply into a
 * flat field dictionary. The API key and base address are read from system settings on every call.
 * The prompt names the expected keys for known document types. The reply's text blocks are joined,
 * the outermost JSON object is cut out, and its simple values are stored as strings. A missing
 * key, an HttpRequestException, a non-success status, or an answer that does not parse yields a
 * failed result instead of throwing; the raw body is kept whenever one was received.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Reads a document photo with the Anthropic Messages API. The key is the one saved on the
/// AI-assisted entry settings screen (DocumentExtraction.AnthropicApiKey); the address of the API
/// is DocumentExtraction.ApiUrl, the public endpoint when unset. The model is asked for one JSON
/// object, {"fields": {...}, "confidence": 0..1}, with values as the document printed them.
/// </summary>
public class ClaudeDocumentExtractionProvider : IDocumentExtractionProvider
{
    /// <summary>
    /// Used whenever the ApiUrl setting is blank.
    /// </summary>
    private const string DefaultApiUrl = "https://api.anthropic.com";
    /// <summary>
    /// The model id sent with every request.
    /// </summary>
    private const string Model = "claude-sonnet-4-5";

    /// <summary>The keys the review screens read for each document type.</summary>
    private static readonly Dictionary<string, string> FieldsByType = new()
    {
        ["ExpenseVoucher"] = "expense_type (what the money was spent on), paid_to (the shop or person paid), amount (the total paid), date (the date on the document)",
    };

    private readonly HttpClient _http;
    private readonly ISystemSettingsService _settings;

    public ClaudeDocumentExtractionProvider(HttpClient http, ISystemSettingsService settings)
    {
        _http = http;
        _settings = settings;
        // The 90-second timeout is set on the injected client and applies to every request it
        // sends.
        _http.Timeout = TimeSpan.FromSeconds(90);
    }

    public string ProviderName => "Claude";

    public async Task<RawExtractionResult> ExtractAsync(byte[] imageBytes, string mimeType, string documentType, CancellationToken ct = default)
    {
        // The key is read on each call, so a key changed on the settings screen takes effect at
        // the next extraction.
        var apiKey = await _settings.GetValueAsync("DocumentExtraction.AnthropicApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey))
            return Failed("No API key is set. Enter it under Settings - AI-assisted entry.", "");
        var baseUrl = await _settings.GetValueAsync("DocumentExtraction.ApiUrl", ct);
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultApiUrl;

        // A known type such as "ExpenseVoucher" names its four keys. Any other type asks for every
        // printed field in snake_case. The lookup is case-sensitive, so "expensevoucher" gets the
        // generic request.
        var wanted = FieldsByType.TryGetValue(documentType, out var f)
            ? "the fields " + f
            : "every field printed on it, keyed in snake_case";
        var prompt = $"This is a photo of a {documentType}. Read {wanted}. Reply with one JSON object only: " +
                     "{\"fields\": {name: value as printed}, \"confidence\": a number from 0 to 1}. Leave out fields you cannot read.";
        // Property names are already lower-case, so JsonContent's camel-case naming leaves them as
        // the API expects, e.g. max_tokens.
        var body = new
        {
            model = Model,
            max_tokens = 1024,
            messages = new[]
            {
                new
                {
                    // One user message carries the base64 image block followed by the text prompt.
                    role = "user",
                    content = new object[]
                    {
                        new { type = "image", source = new { type = "base64", media_type = mimeType, data = Convert.ToBase64String(imageBytes) } },
                        new { type = "text", text = prompt },
                    },
                },
            },
        };

        // TrimEnd keeps a base address ending in "/" from producing a double slash before
        // v1/messages.
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/messages")
        {
            Content = JsonContent.Create(body),
        };
        // The key is trimmed so spaces picked up when pasting it are not sent.
        req.Headers.Add("x-api-key", apiKey.Trim());
        req.Headers.Add("anthropic-version", "2023-06-01");

        string raw;
        try
        {
            // The body is read before the status check so that an error reply can be reported with
            // its message.
            using var resp = await _http.SendAsync(req, ct);
            raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return Failed($"The reader refused the document ({(int)resp.StatusCode}): {ErrorText(raw)}", raw);
        }
        catch (HttpRequestException ex)
        {
            // Only transport failures are caught here. Raw is empty because no reply was received.
            return Failed("Could not reach the document reader: " + ex.Message, "");
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            // The answer is the text of the reply's text blocks; the model may wrap it in a code fence.
            var text = string.Concat(doc.RootElement.GetProperty("content").EnumerateArray()
                .Where(b => b.TryGetProperty("type", out var t) && t.GetString() == "text")
                .Select(b => b.GetProperty("text").GetString()));
            // The answer is taken from the first '{' to the last '}', which drops a ```json fence
            // or surrounding prose. For example, "Here:\n{...}\n```" becomes just the braces.
            int start = text.IndexOf('{'), end = text.LastIndexOf('}');
            // No '{', or no '}' after it, means there is no object to read.
            if (start < 0 || end < start) return Failed("The reader's answer held no fields.", raw);

            using var answer = JsonDocument.Parse(text[start..(end + 1)]);
            var fields = new Dictionary<string, string>();
            // If "fields" is absent or not an object, the result is still a success with no
            // fields. Nulls, nested objects and arrays are skipped. Strings are kept as given;
            // numbers and booleans keep their JSON text, so 1125.50 → "1125.50" and true → "true".
            if (answer.RootElement.TryGetProperty("fields", out var fieldsEl) && fieldsEl.ValueKind == JsonValueKind.Object)
                foreach (var p in fieldsEl.EnumerateObject())
                    if (p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array))
                        fields[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
            // Confidence is kept only when it is a JSON number, so "0.9" as a string gives null.
            // It is not clamped to 0..1.
            decimal? confidence = answer.RootElement.TryGetProperty("confidence", out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetDecimal() : null;
            // A success also carries the full API body, not only the extracted answer.
            return new RawExtractionResult(true, null, raw, fields, confidence);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A JsonException comes from parsing. KeyNotFoundException comes from a missing
            // "content" or "text". InvalidOperationException comes from a value of the wrong kind,
            // such as a non-string text.
            return Failed("The reader's answer could not be read: " + ex.Message, raw);
        }
    }

    /// <summary>
    /// A failure always carries an empty field dictionary and no confidence.
    /// </summary>
    private static RawExtractionResult Failed(string message, string raw) => new(false, message, raw, new(), null);

    /// <summary>The API's error message ({"error": {"message": ...}}), or the body as sent.</summary>
    private static string ErrorText(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("message", out var m))
                return m.GetString() ?? raw;
        }
        catch (JsonException) { }
        // If the body is not JSON or lacks error.message, the body itself is shown.
        return raw;
    }
}
