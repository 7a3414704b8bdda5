namespace RetailPOS.Application.DTOs;

/// <summary>
/// Everything the print layout needs beyond the grid data itself: the header text, the
/// localised word for "total", and the rest. It is plain DTO so the layout knows nothing
/// about repositories.
/// </summary>
public class ReportPrintRequestDto
{
    /// <summary>Report title - printed large at the top.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Optional second line - date range, period, generated-at text.</summary>
    public string? Subtitle { get; set; }

    /// <summary>Shop name printed above the title (null = omitted).</summary>
    public string? ShopName { get; set; }

    /// <summary>The column headers to print.</summary>
    public IReadOnlyList<string> Headers { get; set; } = Array.Empty<string>();

    /// <summary>Localised word for "total" on the totals row.</summary>
    public string TotalLabel { get; set; } = "Total";

    /// <summary>Localised "printed" caption for the footer.</summary>
    public string PrintedLabel { get; set; } = "Printed";

    /// <summary>Localised "page" word for the footer.</summary>
    public string PageLabel { get; set; } = "Page";

    /// <summary>True for RTL scripts (Urdu/Arabic) - mirrors the table columns.</summary>
    public bool RightToLeft { get; set; }

    /// <summary>
    /// Localised display text for the semantic text cells (yes/no, the stock
    /// alerts, a system user's friendly name). Keys are the report ids and
    /// <see cref="ReportColumnDto.SemanticKey"/> values; empty means nothing
    /// registered and the raw value is printed unchanged.
    /// </summary>
    public Dictionary<string, string> ValueLabels { get; set; } = new();
}
