using BubbleSheetStudio.Models;
using BubbleSheetStudio.Scanning;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Reads a hand-filled bubble sheet via BubbleSheetStudio's JSON-driven scan
/// pipeline locally, using the template's design JSON fetched via the API and the
/// captured photo.
/// </summary>
public record BubbleSheetFieldValue(string HostFieldKey, string Value, double Confidence, string? Warning);

/// <summary>
/// MinConfidence is 1.0 when no fields were read. HasAnyWarning alone picks the summary text.
/// </summary>
public record BubbleSheetScanOutcome(List<BubbleSheetFieldValue> Fields, double MinConfidence, bool HasAnyWarning)
{
    public string ConfidenceSummary => HasAnyWarning
        ? "Some values weren't clearly marked - check the fields below before saving."
        : "Read clearly. Review the values below, then save as usual.";
}

public interface IBubbleSheetUploadService
{
    /// <summary>
    /// Scans a captured bubble-sheet photo against the active template registered for
    /// <paramref name="processType"/>. Only fields that reference a HostFieldKey
    /// (i.e. a host-owned lookup field, not a fixed-choice bubble group) are returned.
    /// </summary>
    Task<BubbleSheetScanOutcome> ScanAsync(string processType, string photoPath, CancellationToken ct = default);
}

public class BubbleSheetUploadService : IBubbleSheetUploadService
{
    private readonly IPaperFormApiClient _paperFormApi;

    public BubbleSheetUploadService(IPaperFormApiClient paperFormApi) => _paperFormApi = paperFormApi;

    /// <summary>
    /// The token covers the API calls only, not the local scan.
    /// </summary>
    public async Task<BubbleSheetScanOutcome> ScanAsync(string processType, string photoPath, CancellationToken ct = default)
    {
        var templates = await _paperFormApi.GetTemplatesAsync(ct);
        // If several active templates share a process type, the first one in the returned list is
        // used.
        var template = templates.FirstOrDefault(t => t.ProcessType == processType && t.IsActive)
            ?? throw new InvalidOperationException($"No active bubble-sheet form is set up for {processType} yet - design one first under Paper Forms.");

        var full = await _paperFormApi.GetTemplateByIdAsync(template.Id, ct)
            ?? throw new InvalidOperationException($"The '{template.Name}' form could no longer be found.");

        // A design JSON of literal null lands here. Malformed JSON throws JsonException instead.
        var design = JsonSerializer.Deserialize<FormDesign>(full.DesignJson)
            ?? throw new InvalidOperationException($"The '{template.Name}' form's design is corrupted and can't be scanned against.");

        // Load the captured photo and run the FormScanner pipeline on it.
        using var photo = new Bitmap(photoPath);
        // Only fields mapped to a host key are kept, and a null read value becomes an empty
        // string.
        var results = FormScanner.Scan(photo, design)
            .Where(r => !string.IsNullOrWhiteSpace(r.HostFieldKey))
            .Select(r => new BubbleSheetFieldValue(r.HostFieldKey!, r.Value ?? string.Empty, r.Confidence, r.Warning))
            .ToList();

        // An empty result reports 1.0, so having no fields does not count as low confidence.
        var minConfidence = results.Count > 0 ? results.Min(f => f.Confidence) : 1.0;
        // Any field below 0.25 or with a scanner warning flags the sheet; for example, 0.2 with no
        // warning still flags it.
        var hasAnyWarning = results.Any(f => f.Confidence < 0.25 || f.Warning is not null);

        return new BubbleSheetScanOutcome(results, minConfidence, hasAnyWarning);
    }
}
