// Stand-in for Google's OAuth sign-in (authorize, token, user info) and the Drive v3 files API (multipart upload, list, delete), on 127.0.0.1.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace GoogleDrive;

/// <summary>A file uploaded to an account's Drive.</summary>
public sealed record DriveFile(string Id, string Account, string Name, string MimeType, byte[] Content);

/// <summary>
/// Signs in any account it is given (the authorize call's login_hint, else the account it was
/// started with) and sends the browser straight back to the loopback redirect with a code; the
/// code (checked against its client, redirect and PKCE challenge) buys a bearer token, which the
/// user-info and Drive calls carry. Each account's files are kept in memory while it runs.
/// </summary>
public sealed class LocalGoogleDrive : IAsyncDisposable
{
    private sealed record Grant(string ClientId, string RedirectUri, string Account, string? Challenge, string? Method);
    private sealed record Access(string Account, DateTime ExpiresUtc);

    private readonly string _account;
    private readonly ConcurrentDictionary<string, Grant> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, Access> _accessTokens = new();
    private readonly ConcurrentDictionary<string, DriveFile> _files = new();
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    /// <summary>Every account's files, as uploaded.</summary>
    public IReadOnlyList<DriveFile> Files => _files.Values.ToArray();

    private LocalGoogleDrive(string account) => _account = account;

    /// <summary>Builds the web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalGoogleDrive(config["account"] ?? "owner@example.com").Build(args);
    }

    /// <summary>Starts the service in this process on a free loopback port, signing in this account.</summary>
    public static async Task<LocalGoogleDrive> StartAsync(string account)
    {
        var google = new LocalGoogleDrive(account);
        google._app = google.Build(Array.Empty<string>());
        await google._app.StartAsync();
        google.BaseUri = new Uri(google._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).GetLeftPart(UriPartial.Authority);
        return google;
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
        app.MapGet("/o/oauth2/v2/auth", Authorize);
        app.MapPost("/token", Token);
        app.MapGet("/v1/userinfo", UserInfo);
        app.MapPost("/upload/drive/v3/files", Upload);
        app.MapGet("/drive/v3/files", List);
        app.MapDelete("/drive/v3/files/{id}", Delete);
        return app;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IResult ApiError(int code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: code);

    /// <summary>The account whose bearer token the request carries, or null.</summary>
    private string? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && _accessTokens.TryGetValue(header[7..].Trim(), out var access) && access.ExpiresUtc > DateTime.UtcNow
            ? access.Account : null;
    }

    private IResult Authorize(HttpRequest request)
    {
        var q = request.Query;
        if (q["response_type"] != "code") return Results.BadRequest("response_type must be code");
        if (string.IsNullOrEmpty(q["client_id"])) return Results.BadRequest("client_id is missing");
        if (!Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
            return Results.BadRequest("redirect_uri must be a loopback http address");
        var hint = q["login_hint"].ToString();
        var code = NewToken();
        _codes[code] = new Grant(q["client_id"]!, q["redirect_uri"]!, hint.Length > 0 ? hint : _account,
            q["code_challenge"], q["code_challenge_method"]);
        var back = QueryHelpers.AddQueryString(redirect.ToString(), "code", code);
        if (!string.IsNullOrEmpty(q["state"])) back = QueryHelpers.AddQueryString(back, "state", q["state"]!);
        return Results.Redirect(back);
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        if (!request.HasFormContentType) return OAuthError("invalid_request", "The body must be form-encoded.");
        var form = await request.ReadFormAsync();
        Grant? grant;
        string? refresh = null;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                // A code is good once, for the client and redirect it was issued to, and for the
                // verifier whose hash the authorize call carried.
                if (!_codes.TryRemove(form["code"].ToString(), out grant) || grant.RedirectUri != form["redirect_uri"])
                    return OAuthError("invalid_grant", "Bad Request");
                if (grant.Challenge is not null)
                {
                    var verifier = form["code_verifier"].ToString();
                    var expected = grant.Method == "S256"
                        ? WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
                    if (expected != grant.Challenge) return OAuthError("invalid_grant", "Invalid code verifier.");
                }
                refresh = NewToken();
                _refreshTokens[refresh] = grant;
                break;
            case "refresh_token":
                if (!_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out grant))
                    return OAuthError("invalid_grant", "Token has been expired or revoked.");
                break;
            default:
                return OAuthError("unsupported_grant_type", "Invalid grant_type: " + form["grant_type"]);
        }
        if (grant.ClientId != form["client_id"]) return OAuthError("invalid_client", "The OAuth client was not found.");

        var access = NewToken();
        _accessTokens[access] = new Access(grant.Account, DateTime.UtcNow.AddHours(1));
        return refresh is null
            ? Results.Json(new { access_token = access, expires_in = 3599, token_type = "Bearer" })
            : Results.Json(new { access_token = access, expires_in = 3599, refresh_token = refresh, token_type = "Bearer" });
    }

    private IResult UserInfo(HttpRequest request) => Caller(request) is { } account
        ? Results.Json(new { sub = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account)))[..21], email = account, email_verified = true })
        : ApiError(401, "Request is missing required authentication credential.");

    /// <summary>uploadType=multipart: a multipart/related body of the file's JSON metadata, then its content.</summary>
    private async Task<IResult> Upload(HttpRequest request)
    {
        if (Caller(request) is not { } account) return ApiError(401, "Request had invalid authentication credentials.");
        if (request.Query["uploadType"] != "multipart") return ApiError(400, "Only uploadType=multipart is served here.");
        if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var type) || type.MediaType != "multipart/related"
            || HeaderUtilities.RemoveQuotes(type.Boundary).Value is not { Length: > 0 } boundary)
            return ApiError(400, "The body must be multipart/related with a boundary.");

        // Each part is read before the next is asked for: the reader drains what is left of a part.
        var reader = new MultipartReader(boundary, request.Body);
        string? name = null, mimeType = null;
        if (await reader.ReadNextSectionAsync() is not { } metadata)
            return ApiError(400, "The body must hold the metadata part and the media part.");
        try
        {
            using var json = await JsonDocument.ParseAsync(metadata.Body);
            if (json.RootElement.TryGetProperty("name", out var n)) name = n.GetString();
            if (json.RootElement.TryGetProperty("mimeType", out var m)) mimeType = m.GetString();
        }
        catch (JsonException) { return ApiError(400, "The metadata part is not valid JSON."); }
        if (await reader.ReadNextSectionAsync() is not { } media)
            return ApiError(400, "The body must hold the metadata part and the media part.");

        using var content = new MemoryStream();
        await media.Body.CopyToAsync(content);
        var file = new DriveFile(NewToken()[..28], account, name ?? "Untitled",
            mimeType ?? media.ContentType ?? "application/octet-stream", content.ToArray());
        _files[file.Id] = file;
        return Results.Json(new { kind = "drive#file", id = file.Id, name = file.Name, mimeType = file.MimeType });
    }

    /// <summary>The caller's files; nothing here is ever trashed, so a "trashed = false" query keeps them all.</summary>
    private IResult List(HttpRequest request) => Caller(request) is { } account
        ? Results.Json(new
        {
            kind = "drive#fileList",
            files = _files.Values.Where(f => f.Account == account)
                .Select(f => new { kind = "drive#file", id = f.Id, name = f.Name, mimeType = f.MimeType }),
        })
        : ApiError(401, "Request had invalid authentication credentials.");

    private IResult Delete(HttpRequest request, string id)
    {
        if (Caller(request) is not { } account) return ApiError(401, "Request had invalid authentication credentials.");
        if (!_files.TryGetValue(id, out var file) || file.Account != account) return ApiError(404, "File not found: " + id + ".");
        _files.TryRemove(id, out _);
        return Results.NoContent();
    }
}
