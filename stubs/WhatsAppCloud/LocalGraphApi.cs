// Stand-in for the WhatsApp Business Cloud API: POST /{phone-number-id}/media and /{phone-number-id}/messages behind a bearer token, on 127.0.0.1.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WhatsAppCloud;

/// <summary>A file uploaded to the media endpoint.</summary>
public sealed record UploadedMedia(string Id, string PhoneNumberId, string FileName, string MimeType, byte[] Content);

/// <summary>A message accepted for delivery; a document message carries the uploaded file it refers to.</summary>
public sealed record SentMessage(string Id, string PhoneNumberId, string To, string Type, string? Text,
    UploadedMedia? Document, string? FileName, string? Caption);

/// <summary>
/// The local Graph API: checks the bearer token, keeps uploaded media by id, and accepts text and
/// document messages; a document message must name media uploaded for the same phone number id.
/// </summary>
public sealed class LocalGraphApi : IAsyncDisposable
{
    private readonly string _accessToken;
    private readonly ConcurrentDictionary<string, UploadedMedia> _media = new();
    private readonly ConcurrentQueue<SentMessage> _messages = new();
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    /// <summary>The messages accepted so far.</summary>
    public IReadOnlyList<SentMessage> Messages => _messages.ToArray();

    private LocalGraphApi(string accessToken) => _accessToken = accessToken;

    /// <summary>Builds the web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalGraphApi(config["token"] ?? "token").Build(args);
    }

    /// <summary>Starts the API in this process on a free loopback port, accepting this access token.</summary>
    public static async Task<LocalGraphApi> StartAsync(string accessToken)
    {
        var api = new LocalGraphApi(accessToken);
        api._app = api.Build(Array.Empty<string>());
        await api._app.StartAsync();
        api.BaseUri = new Uri(api._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).GetLeftPart(UriPartial.Authority);
        return api;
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
        app.MapPost("/{phoneNumberId}/media", Media);
        app.MapPost("/{phoneNumberId}/messages", Message);
        return app;
    }

    private static async Task Error(HttpContext ctx, int status, int code, string type, string message)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { error = new { message, type, code } });
    }

    /// <summary>Refuses the request unless it carries this API's bearer token.</summary>
    private async Task<bool> AuthoriseAsync(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header[7..].Trim() == _accessToken)
            return true;
        await Error(ctx, 401, 190, "OAuthException", "Invalid OAuth access token - Cannot parse access token");
        return false;
    }

    private async Task Media(HttpContext ctx)
    {
        if (!await AuthoriseAsync(ctx)) return;
        if (!ctx.Request.HasFormContentType)
        {
            await Error(ctx, 400, 100, "OAuthException", "The upload must be multipart/form-data.");
            return;
        }
        var form = await ctx.Request.ReadFormAsync();
        if (form["messaging_product"] != "whatsapp")
        {
            await Error(ctx, 400, 100, "OAuthException", "(#100) The parameter messaging_product is required.");
            return;
        }
        var file = form.Files.GetFile("file");
        if (file is null || file.Length == 0)
        {
            await Error(ctx, 400, 100, "OAuthException", "(#100) The parameter file is required.");
            return;
        }
        var type = form["type"].ToString();
        if (string.IsNullOrEmpty(type)) type = file.ContentType;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var media = new UploadedMedia(NewId(), (string)ctx.Request.RouteValues["phoneNumberId"]!, file.FileName, type, buffer.ToArray());
        _media[media.Id] = media;
        await ctx.Response.WriteAsJsonAsync(new { id = media.Id });
    }

    private async Task Message(HttpContext ctx)
    {
        if (!await AuthoriseAsync(ctx)) return;
        var phoneNumberId = (string)ctx.Request.RouteValues["phoneNumberId"]!;
        JsonElement root;
        try
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            root = body.RootElement.Clone();
        }
        catch (JsonException)
        {
            await Error(ctx, 400, 100, "OAuthException", "The request body is not valid JSON.");
            return;
        }

        string? Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.GetString() : null;
        JsonElement Obj(string name) => root.TryGetProperty(name, out var v) ? v : default;

        var to = Str(root, "to") ?? "";
        var type = Str(root, "type") ?? "text";
        if (Str(root, "messaging_product") != "whatsapp")
        {
            await Error(ctx, 400, 100, "OAuthException", "(#100) The parameter messaging_product is required.");
            return;
        }
        if (to.Length is < 7 or > 15 || !to.All(char.IsDigit))
        {
            await Error(ctx, 400, 131009, "OAuthException", $"(#131009) Parameter value is not valid: recipient {to}");
            return;
        }

        SentMessage message;
        // Only text and document messages are accepted here, and any other type gets error 100,
        // while the public Cloud API also sends types such as image, video, audio, template and
        // interactive.
        switch (type)
        {
            case "text":
                var text = Str(Obj("text"), "body");
                if (string.IsNullOrWhiteSpace(text))
                {
                    await Error(ctx, 400, 100, "OAuthException", "(#100) The parameter text['body'] is required.");
                    return;
                }
                message = new SentMessage(NewId(), phoneNumberId, to, type, text, null, null, null);
                break;
            case "document":
                var document = Obj("document");
                // A document is found only by the id of media uploaded to this stub; the public
                // Cloud API also takes a document given by link, which this stub refuses with
                // error 131053.
                var mediaId = Str(document, "id");
                if (mediaId is null || !_media.TryGetValue(mediaId, out var media) || media.PhoneNumberId != phoneNumberId)
                {
                    await Error(ctx, 400, 131053, "OAuthException", $"(#131053) Media upload error: unknown media id {mediaId}");
                    return;
                }
                message = new SentMessage(NewId(), phoneNumberId, to, type, null, media,
                    Str(document, "filename") ?? media.FileName, Str(document, "caption"));
                break;
            default:
                await Error(ctx, 400, 100, "OAuthException", $"(#100) Unsupported message type: {type}");
                return;
        }

        _messages.Enqueue(message);
        await ctx.Response.WriteAsJsonAsync(new
        {
            messaging_product = "whatsapp",
            contacts = new[] { new { input = to, wa_id = to } },
            messages = new[] { new { id = message.Id } },
        });
    }

    private static string NewId() => "wamid." + Guid.NewGuid().ToString("N");
}
