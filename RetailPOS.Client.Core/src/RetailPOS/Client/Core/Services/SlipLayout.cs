namespace RetailPOS.Client.Core.Services;

/// <summary>
/// Shared, side-effect-free slip data: a bilingual title, the labelled rows and an optional note line.
/// </summary>
public record SlipData(string TitleEn, string TitleOther, IReadOnlyList<SlipRow> Rows, string? NoteLine = null);

/// <summary>
/// One slip row, with a label in each language and its value. The row is printed plain unless Bold
/// is set.
/// </summary>
public record SlipRow(string Label, string LabelOther, string Value, bool Bold = false);
