namespace BubbleSheetStudio.Scanning;

/// <summary>
/// One answer field read off a completed form photo. Value is the text read for this field,
/// or null when a position had no clearly filled bubble, or more than one; Warning describes
/// why (null when readable).
/// </summary>
public record FieldReadResult(
    string BlockId,
    string HostFieldKey,
    string? Value,
    double Confidence,    // how decisively the winning bubble beat the runner-up
    string? Warning);
