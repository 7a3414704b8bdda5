// Stand-in for the sync cloud: API keys behind the admin secret, field entries pushed by phones and claimed by the desktop, published data, live deliveries and /health, on 127.0.0.1.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SyncCloud;

/// <summary>
/// The relay between the field-entry phones and the desktop. Admin calls carry X-Admin-Secret;
/// phone calls carry X-Sync-ApiKey (and X-Device-Id, which binds a key to the first phone that
/// uses it). Everything is kept in memory while the server runs.
/// </summary>
public sealed class LocalSyncCloud : IAsyncDisposable
{
    private sealed class Key
    {
        public int Id; public string Label = ""; public string ApiKey = ""; public bool IsActive = true;
        public DateTime? LastUsedAt, ExpiresAt, BoundAt; public string? BoundDeviceId;
        public string Role = "Manager"; public int? UserId; public string? UserName;
    }

    private sealed class Entry
    {
        public int Id; public string EntryType = ""; public string PayloadJson = "";
        public DateTime SubmittedAt; public string? SubmittedByLabel; public string Status = "Pending"; public string? Reason;
    }

    private readonly string _adminSecret;
    private readonly object _gate = new();
    private readonly List<Key> _keys = new();
    private readonly List<Entry> _entries = new();
    private readonly Dictionary<int, Dictionary<string, object?>> _deliveries = new();
    private string? _referenceDataJson, _reportJson;
    private DateTime? _reportPublishedAt;
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    private LocalSyncCloud(string adminSecret) => _adminSecret = adminSecret;

    /// <summary>Builds the cloud's web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalSyncCloud(config["admin-secret"] ?? "admin").Build(args);
    }

    /// <summary>Starts a cloud in this process on a free loopback port that accepts this admin secret.</summary>
    public static async Task<LocalSyncCloud> StartAsync(string adminSecret)
    {
        var cloud = new LocalSyncCloud(adminSecret);
        cloud._app = cloud.Build(Array.Empty<string>());
        await cloud._app.StartAsync();
        var address = new Uri(cloud._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First());
        cloud.BaseUri = address.GetLeftPart(UriPartial.Authority);
        return cloud;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    private WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        var admin = app.MapGroup("/api/sync/admin").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers["X-Admin-Secret"] == _adminSecret
                ? await next(ctx) : Results.Json(new { message = "Wrong admin secret." }, statusCode: 401));
        admin.MapPost("/generate-key", GenerateKey);
        admin.MapGet("/keys", () => Locked(() => Results.Ok(_keys.Select(k => new
        {
            k.Id, k.Label, k.ApiKey, k.IsActive, k.LastUsedAt, k.ExpiresAt, k.BoundDeviceId, k.BoundAt, k.Role, k.UserId, k.UserName,
        }).ToList())));
        admin.MapPost("/revoke/{id:int}", (int id) => WithKey(id, k => { k.IsActive = false; return Results.Ok(); }));
        admin.MapPost("/renew/{id:int}", async (int id, HttpRequest req) =>
        {
            var days = Int(await ReadAsync(req), "additionalDays") ?? 0;
            if (days <= 0) return Results.BadRequest(new { message = "additionalDays must be positive." });
            return WithKey(id, k =>
            {
                // An expired key is renewed from today, a live one from its current expiry.
                var from = k.ExpiresAt is { } e && e > DateTime.UtcNow ? e : DateTime.UtcNow;
                k.ExpiresAt = from.AddDays(days);
                return Results.Ok(new { newExpiresAt = k.ExpiresAt });
            });
        });
        admin.MapPost("/unbind-device/{id:int}", (int id) => WithKey(id, k => { k.BoundDeviceId = null; k.BoundAt = null; return Results.Ok(); }));
        admin.MapGet("/pending", () => Locked(() => Results.Ok(_entries
            .Where(e => e.Status is "Pending" or "Claimed")
            .Select(e => new { e.Id, e.EntryType, e.PayloadJson, e.SubmittedAt, e.SubmittedByLabel, e.Status }).ToList())));
        // Each move is allowed only from the states listed; any other gives 409.
        admin.MapPost("/claim/{id:int}", (int id) => Move(id, "Claimed", "Pending"));
        admin.MapPost("/release/{id:int}", (int id) => Move(id, "Pending", "Claimed"));
        admin.MapPost("/mark-applied/{id:int}", (int id) => Move(id, "Applied", "Pending", "Claimed"));
        admin.MapPost("/reject/{id:int}", async (int id, HttpRequest req) =>
        {
            return Move(id, "Rejected", "Pending", "Claimed", Text(await ReadAsync(req), "reason"));
        });
        admin.MapPost("/reference-data", async (HttpRequest req) =>
        {
            var body = await ReadAsync(req);
            if (body.ValueKind != JsonValueKind.Object) return Results.BadRequest(new { message = "Expected a JSON object." });
            Locked(() => _referenceDataJson = body.GetRawText());
            return Results.Ok();
        });
        admin.MapPost("/report", async (HttpRequest req) =>
        {
            var report = Text(await ReadAsync(req), "reportJson");
            if (report is null) return Results.BadRequest(new { message = "reportJson is required." });
            Locked(() => { _reportJson = report; _reportPublishedAt = DateTime.UtcNow; });
            return Results.Ok();
        });

        // The phones' side: push entries, read what the desktop published, report deliveries.
        var phone = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
        {
            var refusal = Authorise(ctx.HttpContext);
            return refusal ?? await next(ctx);
        });
        phone.MapPost("/sync/entries", PushEntry);
        phone.MapGet("/sync/reference-data", () => Locked(() => _referenceDataJson is null
            ? Results.NotFound() : Results.Text(_referenceDataJson, "application/json")));
        phone.MapGet("/sync/report", () => Locked(() => _reportJson is null
            ? Results.NotFound() : Results.Ok(new { reportJson = _reportJson, publishedAt = _reportPublishedAt })));
        phone.MapPost("/delivery/update", UpdateDelivery);
        phone.MapGet("/delivery/live", () => Locked(() => Results.Ok(_deliveries.Values.ToList())));
        phone.MapPost("/delivery/acknowledge/{id:int}", (int id) => Locked(() =>
            _deliveries.Remove(id) ? Results.Ok() : Results.NotFound(new { message = $"No live delivery {id}." })));
        return app;
    }

    private T Locked<T>(Func<T> f) { lock (_gate) return f(); }
    private void Locked(Action f) { lock (_gate) f(); }

    private static async Task<JsonElement> ReadAsync(HttpRequest req)
    {
        // An empty or unreadable body reads as no value, which every route refuses or ignores.
        try { return (await JsonDocument.ParseAsync(req.Body)).RootElement.Clone(); }
        catch (JsonException) { return default; }
    }

    /// <summary>The named property of a JSON object body, matched as System.Text.Json's web reader matches (any case).</summary>
    private static JsonElement Prop(JsonElement body, string name) => body.ValueKind != JsonValueKind.Object ? default
        : body.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    private static string? Text(JsonElement body, string name) =>
        Prop(body, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static int? Int(JsonElement body, string name) =>
        Prop(body, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : null;

    private async Task<IResult> GenerateKey(HttpRequest req)
    {
        var body = await ReadAsync(req);
        var label = Text(body, "label");
        if (string.IsNullOrWhiteSpace(label)) return Results.BadRequest(new { message = "A label is required." });
        int? days = Int(body, "validityDays"), userId = Int(body, "userId");
        var key = new Key
        {
            Label = label.Trim(), ApiKey = "sk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            ExpiresAt = days is > 0 ? DateTime.UtcNow.AddDays(days.Value) : null,
            Role = Text(body, "role") ?? "Manager", UserId = userId, UserName = Text(body, "userName"),
        };
        lock (_gate) { key.Id = _keys.Count + 1; _keys.Add(key); }
        return Results.Ok(new { key.Id, key.ApiKey, key.ExpiresAt });
    }

    private IResult WithKey(int id, Func<Key, IResult> act) => Locked(() =>
    {
        var key = _keys.FirstOrDefault(k => k.Id == id);
        return key is null ? Results.NotFound(new { message = $"No key {id}." }) : act(key);
    });

    private IResult Move(int id, string to, string from1, string? from2 = null, string? reason = null) => Locked(() =>
    {
        var entry = _entries.FirstOrDefault(e => e.Id == id);
        if (entry is null) return Results.NotFound(new { message = $"No entry {id}." });
        if (entry.Status != from1 && entry.Status != from2)
            return Results.Conflict(new { message = $"Entry {id} is {entry.Status}." });
        entry.Status = to;
        if (reason is not null) entry.Reason = reason;
        return Results.Ok();
    });

    /// <summary>Null when the request carries a live key (binding it to the phone on first use); otherwise the refusal.</summary>
    private IResult? Authorise(HttpContext ctx)
    {
        var presented = ctx.Request.Headers["X-Sync-ApiKey"].ToString();
        var device = ctx.Request.Headers["X-Device-Id"].ToString();
        lock (_gate)
        {
            var key = _keys.FirstOrDefault(k => k.ApiKey == presented);
            if (key is null || !key.IsActive) return Results.Json(new { message = "API key is not valid or has been revoked." }, statusCode: 401);
            if (key.ExpiresAt is { } e && e <= DateTime.UtcNow) return Results.Json(new { message = "API key has expired." }, statusCode: 401);
            if (device.Length > 0)
            {
                if (key.BoundDeviceId is null) { key.BoundDeviceId = device; key.BoundAt = DateTime.UtcNow; }
                else if (key.BoundDeviceId != device) return Results.Json(new { message = "API key is bound to another device." }, statusCode: 403);
            }
            key.LastUsedAt = DateTime.UtcNow;
            ctx.Items[nameof(Key)] = key;
            return null;
        }
    }

    /// <summary>A phone's entry: its type and payload (as a JSON object or as JSON text), queued as Pending.</summary>
    private async Task<IResult> PushEntry(HttpRequest req)
    {
        var body = await ReadAsync(req);
        var type = Text(body, "entryType");
        string? payload = null;
        if (body.ValueKind == JsonValueKind.Object)
            payload = Text(body, "payloadJson") ?? (Prop(body, "payload") is { ValueKind: JsonValueKind.Object } p ? p.GetRawText() : null);
        if (string.IsNullOrWhiteSpace(type) || payload is null) return Results.BadRequest(new { message = "entryType and payload are required." });
        try { using var _ = JsonDocument.Parse(payload); }
        catch (JsonException) { return Results.BadRequest(new { message = "The payload is not valid JSON." }); }

        var key = (Key)req.HttpContext.Items[nameof(Key)]!;
        var entry = new Entry
        {
            EntryType = type, PayloadJson = payload, SubmittedAt = DateTime.UtcNow,
            SubmittedByLabel = string.IsNullOrWhiteSpace(key.UserName) ? key.Label : key.UserName,
        };
        lock (_gate) { entry.Id = _entries.Count + 1; _entries.Add(entry); }
        return Results.Json(new { entry.Id, entry.Status }, statusCode: 201);
    }

    /// <summary>A driver's status or location update; fields left null keep what the delivery had.</summary>
    private async Task<IResult> UpdateDelivery(HttpRequest req)
    {
        var body = await ReadAsync(req);
        if (Int(body, "deliveryId") is not { } id || Text(body, "status") is not { Length: > 0 })
            return Results.BadRequest(new { message = "deliveryId and status are required." });
        lock (_gate)
        {
            if (!_deliveries.TryGetValue(id, out var state)) _deliveries[id] = state = new() { ["deliveryId"] = id };
            foreach (var prop in body.EnumerateObject().Where(p => p.Value.ValueKind != JsonValueKind.Null))
                state[JsonNamingPolicy.CamelCase.ConvertName(prop.Name)] = prop.Value.Clone();
            if (Prop(body, "latitude").ValueKind == JsonValueKind.Number) state["lastLocationAt"] = DateTime.UtcNow;
            state["updatedAt"] = DateTime.UtcNow;
        }
        return Results.Ok();
    }
}
