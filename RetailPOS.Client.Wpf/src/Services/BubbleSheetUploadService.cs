using System.Text.Json;
using BubbleSheetStudio.Models;
using BubbleSheetStudio.Scanning;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// HostFieldKey is non-empty here because blank keys are filtered out before construction.
/// </summary>
public record BubbleSheetFieldValue(string HostFieldKey, string Value, double Confidence, string? Warning);

public record BubbleSheetScanOutcome(List<BubbleSheetFieldValue> Fields, double MinConfidence, bool HasAnyWarning)
{
    /// <summary>
    /// Summary wording depends only on the warning flag, not on MinConfidence.
    /// </summary>
    public string ConfidenceSummary => HasAnyWarning
        ? "Some values weren't clearly marked - check the fields below before saving."
        : "Read clearly. Review the values below, then save as usual.";
}

/// <summary>
/// Desktop scanning driven by the studio-produced form design and the shared scanner library, so a
/// scanned sheet is read the same way wherever that library is used.
/// </summary>
public class BubbleSheetUploadService : IBubbleSheetUploadService
{
    private readonly IPaperFormApiClient _paperFormApi;

    public BubbleSheetUploadService(IPaperFormApiClient paperFormApi)
    {
        _paperFormApi = paperFormApi;
    }

    /// <summary>
    /// Uses the first active template for the process type; order comes from the API result, so
    /// with several active templates the choice follows that order.
    /// </summary>
    public async Task<BubbleSheetScanOutcome> ScanAsync(string processType, string photoPath, CancellationToken ct = default)
    {
        var templates = await _paperFormApi.GetTemplatesAsync(ct);
        var active = templates.FirstOrDefault(t => t.ProcessType == processType && t.IsActive)
            ?? throw new InvalidOperationException($"No active bubble-sheet form is set up for {processType} yet - design one first under Paper Forms.");
        var record = await _paperFormApi.GetTemplateByIdAsync(active.Id, ct)
            ?? throw new InvalidOperationException($"The '{active.Name}' form could no longer be found.");
        var design = JsonSerializer.Deserialize<FormDesign>(record.DesignJson)
            ?? throw new InvalidOperationException($"The '{active.Name}' form's design is corrupted and can't be scanned against.");

        // The scanner takes a Bitmap - decode the photo here and dispose it, rather than making every caller of
        // IBubbleSheetUploadService deal with a bitmap.
        using var photoWrapped = new System.Drawing.Bitmap(photoPath);
        // The photo file stays locked while the bitmap is alive, released when the using scope
        // ends.
        var results = FormScanner.Scan(photoWrapped, design);

        // Results without a host field key are dropped because they have nowhere to go on the
        // screen.
        var fields = results
            .Where(r => !string.IsNullOrWhiteSpace(r.HostFieldKey))
            .Select(r => new BubbleSheetFieldValue(r.HostFieldKey!, r.Value ?? string.Empty, r.Confidence, r.Warning))
            .ToList();

        // An empty result set reports 1.0, so "nothing read" looks fully confident rather than
        // failing Min on an empty list.
        var minConfidence = fields.Count > 0 ? fields.Min(f => f.Confidence) : 1.0;
        // A field is flagged below 0.25 confidence even without a scanner warning, e.g. 0.2 flags
        // and 0.25 does not.
        var hasAnyWarning = fields.Any(f => f.Confidence < 0.25 || f.Warning is not null);
        return new BubbleSheetScanOutcome(fields, minConfidence, hasAnyWarning);
    }
}
