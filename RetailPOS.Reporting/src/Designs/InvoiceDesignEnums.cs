namespace RetailPOS.Reporting.Designs;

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

public enum TitleStyle
{
    Band,
    Plain,
    Stacked,
}

public enum InfoStyle
{
    Boxes,
    Pills,
    Panels,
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

/// <summary>
/// Members are numbered by position, so None is 0, the value of an unset field; inserting members
/// renumbers later ones.
/// </summary>
public enum WatermarkMode
{
    None,
    Automatic,
    Paid,
    Copy,
    Draft,
    Cancelled,
    Custom,
}

public enum QrPlacement
{
    BesideTotals,
    BelowTotals,
    Header,
}

#if LEGACY_DUPLICATE // ThermalDesign.cs declares the thermal enums with the SingleLine and AsEntered values its callers use.
public enum ThermalItemsStyle { Columns, TwoLine }

public enum ThermalItemsOrder { AsSold, ByName, ByCategory }
#endif
