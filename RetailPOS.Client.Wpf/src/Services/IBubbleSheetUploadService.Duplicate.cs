using System.Threading;
using System.Threading.Tasks;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// OCR scan flow against the Bubble Sheet cloud API. Reads the
/// active tenant's claim code + APK signature hash from preferences,
/// POSTs the filled sheet, and returns the OCR outcome as a typed
/// result. Lives in Client.Wpf (not Client.Core) because the upload
/// needs the bubble-sheet model types for type-safe outcome handling.
/// </summary>
public interface IBubbleSheetUploadService
{
    /// <summary>
    /// Upload <paramref name="photoPath"/> as a completed sheet for
    /// the given <paramref name="processType"/>. Returns <see cref="BubbleSheetScanSuccess"/>
    /// when OCR is high-confidence, <see cref="BubbleSheetScanLowConfidence"/>
    /// when the result should be reviewed manually, or
    /// <see cref="BubbleSheetScanFailure"/> when the upload itself
    /// failed (network, cooldown, signature mismatch).
    /// </summary>
    Task<BubbleSheetScanOutcome> ScanAsync(
        string processType,
        string photoPath,
        CancellationToken ct = default);
}
