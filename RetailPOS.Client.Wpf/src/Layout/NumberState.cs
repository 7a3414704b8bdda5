namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The four states a <c>type="number"</c> input cycles through as the
/// user edits its text. Chrome exposes this via the element's
/// <c>:valid</c> / <c>:invalid</c> pseudo-classes plus the spec-defined
/// behaviour that an empty or unparseable value never commits to
/// <c>element.value</c>.
/// </summary>
public enum NumberState
{
    /// <summary>The field contains no characters. Chrome treats this as
    /// <c>:invalid</c> too, but the visual difference (no border, no
    /// marks) is what this enum lets a caller surface.</summary>
    Empty,

    /// <summary>The text parses unambiguously as a Double inside the
    /// <c>min</c>/<c>max</c> range. This is the only state that
    /// promotes to the bound DP <c>double?</c>.</summary>
    Valid,

    /// <summary>The text contains characters Chrome would treat as
    /// punctuation rather than as a numeric continuation — letters,
    /// spaces, a sign in a non-leading position, or a second decimal
    /// separator.</summary>
    NotANumber,

    /// <summary>The text parses as a Double but the value falls outside
    /// <c>[min, max]</c>. Per spec the out-of-range byte is kept in the
    /// field but does not promote.</summary>
    OutOfRange
}
