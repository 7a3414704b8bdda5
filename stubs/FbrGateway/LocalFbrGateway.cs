// Stand-in for FBR's Digital Invoicing gateway: checks each posted invoice and answers with an FBR invoice number or its errors, on 127.0.0.1.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FbrGateway;

/// <summary>An invoice the gateway accepted, with the number it issued.</summary>
public sealed record IssuedInvoice(string FbrInvoiceNumber, string PosId, string? Usin, decimal TotalSalesTax, decimal TotalValue, int ItemCount);

/// <summary>
/// The local gateway: checks the bearer token and POS id, then the invoice (buyer NTN/CNIC, date,
/// items and that the header totals agree with the items) and issues a number, or lists the errors.
/// A POS invoice number (usin) already accepted gets the number it was issued before.
/// </summary>
public sealed class LocalFbrGateway : IAsyncDisposable
{
    /// <summary>The two paths FBR serves the invoice post on: sandbox, then production.</summary>
    public static readonly string[] InvoicePaths =
    {
        "/DigitalInvoicing/v1/PostInvoiceData_v1",
        "/pdi/v1/api/DigitalInvoicing/PostInvoiceData_v1",
    };

    private readonly string _token;
    private readonly string _posId;
    /// <summary>
    /// Accepted invoices and the usin map live only in this process's memory and are lost when it
    /// stops, whereas FBR keeps the invoices it issues on record.
    /// </summary>
    private readonly ConcurrentDictionary<string, IssuedInvoice> _byUsin = new();
    private readonly ConcurrentQueue<IssuedInvoice> _issued = new();
    private long _sequence;
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    /// <summary>The invoices accepted so far.</summary>
    public IReadOnlyList<IssuedInvoice> Issued => _issued.ToArray();

    private LocalFbrGateway(string token, string posId)
    {
        _token = token;
        _posId = posId;
    }

    /// <summary>Builds the gateway's web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalFbrGateway(config["token"] ?? "token", config["posid"] ?? "").Build(args);
    }

    /// <summary>Starts a gateway in this process on a free loopback port for this POS id and token.</summary>
    public static async Task<LocalFbrGateway> StartAsync(string token, string posId)
    {
        var gateway = new LocalFbrGateway(token, posId);
        gateway._app = gateway.Build(Array.Empty<string>());
        await gateway._app.StartAsync();
        gateway.BaseUri = new Uri(gateway._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).GetLeftPart(UriPartial.Authority);
        return gateway;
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
        foreach (var path in InvoicePaths) app.MapPost(path, PostInvoice);
        return app;
    }

    private static Task Reply(HttpContext ctx, int status, string? result, IReadOnlyList<string>? errors) =>
        WriteAsync(ctx, status, new
        {
            statusCode = status,
            errorMessage = errors is { Count: > 0 } ? errors[0] : null,
            result,
            timestamp = DateTime.UtcNow,
            errors,
        });

    private static async Task WriteAsync(HttpContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(body);
    }

    private async Task PostInvoice(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || header[7..].Trim() != _token)
        {
            await Reply(ctx, 401, null, new[] { "Unauthorized: the security token is not valid." });
            return;
        }

        JsonElement root;
        try
        {
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            await Reply(ctx, 400, null, new[] { "The request body is not valid JSON." });
            return;
        }

        var errors = new List<string>();
        var posId = Text(root, "bposid");
        if (string.IsNullOrWhiteSpace(posId)) errors.Add("bposid: the POS id is required.");
        else if (_posId.Length > 0 && posId != _posId) errors.Add($"bposid: POS {posId} is not registered for this token.");

        if (!DateTime.TryParseExact(Text(root, "invoiceDate"), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            errors.Add("invoiceDate: expected yyyy-MM-dd HH:mm:ss.fff.");

        var buyer = Text(root, "ntN_CNIC") ?? "";
        if (!(buyer.Length is 7 or 9 or 13) || !buyer.All(char.IsDigit))
            errors.Add($"ntN_CNIC: '{buyer}' is not a 7 or 9 digit NTN or a 13 digit CNIC.");
        if (string.IsNullOrWhiteSpace(Text(root, "saleType"))) errors.Add("saleType: the sale type is required.");

        var items = Find(root, "items") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : new List<JsonElement>();
        if (items.Count == 0) errors.Add("items: at least one item is required.");
        decimal taxSum = 0m, valueSum = 0m;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var n = i + 1;
            if (string.IsNullOrWhiteSpace(Text(item, "hsCode"))) errors.Add($"item {n}: hsCode is required.");
            if (Number(item, "quantity") is not > 0m) errors.Add($"item {n}: quantity must be above zero.");
            var net = Number(item, "valueSalesExcludingST") ?? 0m;
            var tax = Number(item, "salesTaxApplicable") ?? 0m;
            var total = Number(item, "totalValues") ?? 0m;
            if (net < 0m || tax < 0m) errors.Add($"item {n}: values cannot be negative.");
            if (Math.Abs(net + tax - total) > 0.01m)
                errors.Add($"item {n}: totalValues {total} is not valueSalesExcludingST {net} plus salesTaxApplicable {tax}.");
            taxSum += tax;
            valueSum += total;
        }
        var headerTax = Number(root, "totalSalesTaxApplicable") ?? 0m;
        var headerTotal = Number(root, "totalRetailPrice") ?? 0m;
        if (items.Count > 0 && Math.Abs(headerTax - taxSum) > 0.01m)
            errors.Add($"totalSalesTaxApplicable {headerTax} does not match the items' sales tax {taxSum}.");
        if (items.Count > 0 && Math.Abs(headerTotal - valueSum) > 0.01m)
            errors.Add($"totalRetailPrice {headerTotal} does not match the items' total {valueSum}.");

        if (errors.Count > 0)
        {
            await Reply(ctx, 400, null, errors);
            return;
        }

        var usin = Text(root, "usin");
        var issued = usin is null ? Issue(posId!, null, headerTax, headerTotal, items.Count)
            : _byUsin.GetOrAdd(posId + "/" + usin, _ => Issue(posId!, usin, headerTax, headerTotal, items.Count));
        await Reply(ctx, 200, issued.FbrInvoiceNumber, null);
    }

    /// <summary>Numbers the invoice: POS id, the time of issue and a running sequence.</summary>
    private IssuedInvoice Issue(string posId, string? usin, decimal tax, decimal total, int itemCount)
    {
        var number = $"{posId}{DateTime.UtcNow:ddMMyyHHmmss}{Interlocked.Increment(ref _sequence):D6}";
        var issued = new IssuedInvoice(number, posId, usin, tax, total, itemCount);
        _issued.Enqueue(issued);
        return issued;
    }

    /// <summary>A property by name, ignoring case (the POS sends camelCase names of mixed style).</summary>
    private static JsonElement? Find(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in obj.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    private static string? Text(JsonElement obj, string name) =>
        Find(obj, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static decimal? Number(JsonElement obj, string name) =>
        Find(obj, name) is { ValueKind: JsonValueKind.Number } v ? v.GetDecimal() : null;
}
