/*
 * Declares the fixed sets of choices a receipt design can take for column alignment, header,
 * title, info, totals, QR placement, thermal item rows, header language and the words line.
 */
namespace RetailPOS.Reporting.Designs;

/// <summary>
/// Members carry implicit numbers from zero upward, so reordering them changes any value cast to an
/// integer.
/// </summary>
public enum ColumnAlign
{
    Left,
    Center,
    Right,
}

public enum HeaderStyle
{
    ThreeColumn,
    LogoLeft,
    Banner,
}

public enum HeaderTextAlign
{
    Side,
    Centered,
}

public enum InfoStyle
{
    Boxes,
    Pills,
    Panels,
}

public enum QrPlacement
{
    BesideTotals,
    BelowTotals,
    Header,
}

public enum ThermalItemsStyle
{
    Columns,
    TwoLine,
}

/// <summary>language used for a column header: english, arabic or urdu.</summary>
public enum ThermalLanguage
{
    English,
    Arabic,
    Urdu,
}

public enum TitleStyle
{
    Band,
    Plain,
    Stacked,
}

public enum TotalsStyle
{
    Bands,
    Grid,
}

public enum WordsLine
{
    None,
    Arabic,
    English,
    Both,
}
