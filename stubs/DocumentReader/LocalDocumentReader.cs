// Stand-in for the Anthropic Messages API as the document provider calls it: POST /v1/messages with a photo, read with tesseract-ocr, answered with the fields the prompt asks for.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DocumentReader;

/// <summary>
/// Reads the text of the photo it is sent (tesseract, English) and answers, as a text block, one
/// JSON object {"fields": {...}, "confidence": ...}: the receipt fields the prompt names
/// (paid_to, date, amount, expense_type) found by their place on a receipt, or else every
/// "label: value" line; the confidence is tesseract's mean word confidence.
/// </summary>
public sealed partial class LocalDocumentReader : IAsyncDisposable
{
    private readonly string _apiKey;
    private WebApplication? _app;

    public string BaseUri { get; private set; } = "";

    private LocalDocumentReader(string apiKey) => _apiKey = apiKey;

    /// <summary>Builds the reader's web app; listens on 127.0.0.1 at a free port unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        return new LocalDocumentReader(config["api-key"] ?? "reader").Build(args);
    }

    /// <summary>Starts a reader in this process on a free loopback port that accepts this key.</summary>
    public static async Task<LocalDocumentReader> StartAsync(string apiKey)
    {
        var reader = new LocalDocumentReader(apiKey);
        reader._app = reader.Build(Array.Empty<string>());
        await reader._app.StartAsync();
        var address = new Uri(reader._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First());
        reader.BaseUri = address.GetLeftPart(UriPartial.Authority);
        return reader;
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
        app.MapPost("/v1/messages", Messages);
        return app;
    }

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);

    private async Task<IResult> Messages(HttpRequest req)
    {
        if (req.Headers["x-api-key"] != _apiKey) return Error(401, "authentication_error", "invalid x-api-key");

        string? model = null, prompt = null, media = null;
        byte[]? image = null;
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            model = doc.RootElement.TryGetProperty("model", out var m) ? m.GetString() : null;
            foreach (var message in doc.RootElement.GetProperty("messages").EnumerateArray())
            foreach (var block in message.GetProperty("content").EnumerateArray())
            {
                var type = block.GetProperty("type").GetString();
                if (type == "text") prompt += block.GetProperty("text").GetString();
                else if (type == "image")
                {
                    var source = block.GetProperty("source");
                    media = source.GetProperty("media_type").GetString();
                    image = Convert.FromBase64String(source.GetProperty("data").GetString() ?? "");
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Error(400, "invalid_request_error", "The request is not a messages request: " + ex.Message);
        }
        if (image is null || image.Length == 0) return Error(400, "invalid_request_error", "No image in the message.");
        if (media is not ("image/png" or "image/jpeg")) return Error(400, "invalid_request_error", $"Unsupported media type {media}.");

        var (lines, confidence) = await ReadAsync(image);
        if (lines.Count == 0) return Error(400, "invalid_request_error", "No text could be read from the image.");
        var fields = Fields(lines, prompt ?? "");
        var answer = JsonSerializer.Serialize(new { fields, confidence });
        return Results.Ok(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N"),
            type = "message",
            role = "assistant",
            model,
            content = new[] { new { type = "text", text = answer } },
            stop_reason = "end_turn",
        });
    }

    /// <summary>The photo's lines of text (words joined in reading order) and the mean word confidence, 0 to 1.</summary>
    private static async Task<(List<string> Lines, decimal Confidence)> ReadAsync(byte[] image)
    {
        var file = Path.Combine(Path.GetTempPath(), $"reader-{Guid.NewGuid():N}.img");
        await File.WriteAllBytesAsync(file, image);
        string tsv;
        try
        {
            var psi = new ProcessStartInfo("tesseract") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { file, "stdout", "-l", "eng", "--psm", "6", "tsv" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + (await errors).Trim());
            tsv = await output;
        }
        finally { File.Delete(file); }

        // TSV columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
        var lines = new List<string>();
        var confidences = new List<double>();
        string? lineKey = null;
        foreach (var row in tsv.Split('\n').Skip(1))
        {
            var f = row.TrimEnd('\r').Split('\t');
            if (f.Length < 12 || f[0] != "5" || f[11].Trim().Length == 0) continue;
            var key = $"{f[1]}/{f[2]}/{f[3]}/{f[4]}";
            if (key != lineKey) { lines.Add(f[11].Trim()); lineKey = key; }
            else lines[^1] += " " + f[11].Trim();
            confidences.Add(double.Parse(f[10], CultureInfo.InvariantCulture));
        }
        var mean = confidences.Count == 0 ? 0 : confidences.Average() / 100;
        return (lines, Math.Round((decimal)mean, 2));
    }

    [GeneratedRegex(@"\d{1,3}(?:,\d{3})*\.\d{2}\b|\d+\.\d{2}\b")]
    private static partial Regex AmountPattern();

    [GeneratedRegex(@"\b\d{1,4}[-/.]\d{1,2}[-/.]\d{1,4}\b|\b\d{1,2} [A-Za-z]{3,9},? \d{4}\b")]
    private static partial Regex DatePattern();

    private static readonly string[] NotItems = ["total", "tax", "vat", "cash", "change", "tendered", "paid", "balance", "card"];

    /// <summary>The receipt fields the prompt names, found where receipts print them; other prompts get the labelled lines.</summary>
    private static Dictionary<string, string> Fields(List<string> lines, string prompt)
    {
        var fields = new Dictionary<string, string>();
        bool Asked(string name) => prompt.Contains(name, StringComparison.Ordinal);
        if (!Asked("paid_to") && !Asked("amount") && !Asked("date") && !Asked("expense_type"))
        {
            foreach (var line in lines.Where(l => l.Contains(':')))
            {
                var label = Regex.Replace(line[..line.IndexOf(':')].Trim().ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');
                var value = line[(line.IndexOf(':') + 1)..].Trim();
                if (label.Length > 0 && value.Length > 0) fields.TryAdd(label, value);
            }
            return fields;
        }

        // The shop's name heads the receipt.
        var header = lines.FirstOrDefault(l => l.Any(char.IsLetter));
        if (Asked("paid_to") && header is not null) fields["paid_to"] = header;
        var date = lines.Select(l => DatePattern().Match(l)).FirstOrDefault(m => m.Success);
        if (Asked("date") && date is not null) fields["date"] = date.Value;

        // The amount paid is on the total line (not the subtotal), else the largest amount printed.
        var priced = lines.Select(l => (Line: l, Amounts: AmountPattern().Matches(l))).Where(x => x.Amounts.Count > 0).ToList();
        var total = priced.FirstOrDefault(x => x.Line.Contains("total", StringComparison.OrdinalIgnoreCase)
                                               && !x.Line.Contains("sub", StringComparison.OrdinalIgnoreCase));
        var amount = total.Line is not null
            ? total.Amounts[^1].Value
            : priced.SelectMany(x => x.Amounts).MaxBy(m => decimal.Parse(m.Value, NumberStyles.Number, CultureInfo.InvariantCulture))?.Value;
        if (Asked("amount") && amount is not null) fields["amount"] = amount;

        // What was bought: the first priced line that is no total, tax or payment line, without its amount.
        var item = priced.FirstOrDefault(x => x.Line != header && !DatePattern().IsMatch(x.Line)
                                               && !NotItems.Any(w => x.Line.Contains(w, StringComparison.OrdinalIgnoreCase)));
        if (Asked("expense_type") && item.Line is not null)
        {
            var text = item.Line[..item.Amounts[0].Index].Trim(' ', '.', ':', '-', 'x');
            if (text.Any(char.IsLetter)) fields["expense_type"] = text;
        }
        return fields;
    }
}
