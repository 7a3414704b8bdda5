// Stand-in for the SMS gateway phone app's Local Server: POST /message and GET /health behind Basic authentication, on 127.0.0.1.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SmsGateway;

/// <summary>One text message the gateway accepted: its id, text and the numbers it goes to.</summary>
public sealed record SentMessage(string Id, string Text, IReadOnlyList<string> PhoneNumbers, DateTime ReceivedAtUtc);

/// <summary>
/// The local gateway: checks the Basic credentials, accepts a text message for one or more
/// phone numbers and keeps it in <see cref="Messages"/> in the order received.
/// </summary>
public sealed class LocalSmsGateway : IAsyncDisposable
{
    private readonly string _username;
    private readonly string _password;
    private readonly ConcurrentQueue<SentMessage> _messages = new();
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    /// <summary>The messages accepted so far.</summary>
    public IReadOnlyList<SentMessage> Messages => _messages.ToArray();

    private LocalSmsGateway(string username, string password)
    {
        _username = username;
        _password = password;
    }

    /// <summary>Builds the gateway's web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalSmsGateway(config["username"] ?? "sms", config["password"] ?? "sms").Build(args);
    }

    /// <summary>Starts a gateway in this process on a free loopback port that accepts these credentials.</summary>
    public static async Task<LocalSmsGateway> StartAsync(string username, string password)
    {
        var gateway = new LocalSmsGateway(username, password);
        gateway._app = gateway.Build(Array.Empty<string>());
        await gateway._app.StartAsync();
        var address = new Uri(gateway._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First());
        gateway.BaseUri = address.GetLeftPart(UriPartial.Authority);
        return gateway;
    }

    /// <summary>The host and port of <see cref="BaseUri"/>, as the phone shows them.</summary>
    public (string Host, int Port) Endpoint => (new Uri(BaseUri).Host, new Uri(BaseUri).Port);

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
        app.MapPost("/message", Message);
        app.MapGet("/health", Health);
        return app;
    }

    /// <summary>True when the request carries this gateway's Basic username and password.</summary>
    private bool Authorised(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = pair.IndexOf(':');
            return colon > 0 && pair[..colon] == _username && pair[(colon + 1)..] == _password;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static async Task Error(HttpContext ctx, int status, string message)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { message });
    }

    private async Task Health(HttpContext ctx)
    {
        if (!Authorised(ctx)) { await Error(ctx, 401, "Unauthorized"); return; }
        await ctx.Response.WriteAsJsonAsync(new { status = "pass", checks = new { messages = new { status = "pass", observedValue = _messages.Count } } });
    }

    private async Task Message(HttpContext ctx)
    {
        if (!Authorised(ctx)) { await Error(ctx, 401, "Unauthorized"); return; }

        string? text = null;
        var numbers = new List<string>();
        try
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = body.RootElement;
            if (root.TryGetProperty("textMessage", out var tm) && tm.TryGetProperty("text", out var t))
                text = t.GetString();
            else if (root.TryGetProperty("message", out var m))
                text = m.GetString();
            if (root.TryGetProperty("phoneNumbers", out var list) && list.ValueKind == JsonValueKind.Array)
                numbers.AddRange(list.EnumerateArray().Select(n => n.GetString() ?? ""));
        }
        catch (JsonException)
        {
            await Error(ctx, 400, "The request body is not valid JSON.");
            return;
        }

        if (string.IsNullOrWhiteSpace(text)) { await Error(ctx, 400, "The message text is empty."); return; }
        if (numbers.Count == 0) { await Error(ctx, 400, "No phone numbers given."); return; }
        var bad = numbers.FirstOrDefault(n => !IsPhoneNumber(n));
        if (bad is not null) { await Error(ctx, 400, $"Invalid phone number: {bad}"); return; }

        var sent = new SentMessage(Guid.NewGuid().ToString("N")[..21], text, numbers, DateTime.UtcNow);
        _messages.Enqueue(sent);
        ctx.Response.StatusCode = 202;
        await ctx.Response.WriteAsJsonAsync(new
        {
            id = sent.Id,
            state = "Pending",
            recipients = numbers.Select(n => new { phoneNumber = n, state = "Pending" }),
        });
    }

    /// <summary>An optional leading + followed by 7 to 15 digits.</summary>
    private static bool IsPhoneNumber(string n)
    {
        var digits = n.StartsWith('+') ? n[1..] : n;
        return digits.Length is >= 7 and <= 15 && digits.All(char.IsDigit);
    }
}
