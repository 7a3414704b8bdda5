namespace RetailPOS.Application.DTOs;

/// <summary>
/// Ratio divides one summed field by another rather than folding a single column.
/// </summary>
public enum StudioAggregate { None, Sum, Avg, Min, Max, Count, CountDistinct, First, Last, Ratio, Average = Avg }

/// <summary>
/// Row calculations run on each detail row; Summary ones run on totals after grouping.
/// </summary>
public enum StudioCalcStage { Row, Summary }

/// <summary>
/// Hour, Weekday and MonthOfYear fold values from different days together, unlike Day to Year.
/// </summary>
public enum StudioDateBucket { None, Day, Week, Month, Quarter, Year, Hour, Weekday, MonthOfYear, DayOfWeek = Weekday, MonthNumber = MonthOfYear }

public enum StudioFieldKind
{
    Text, Code, Integer, Quantity, Money, Percent, Date, DateTime, Boolean,
    // The names the studio engine and its sources use.
    Currency = Money, Bool = Boolean, Duration = Boolean + 1, Ratio, Category,
    // The names the client's studio screens use for a field whose values are labels to translate.
    Dimension = Category, Grouping = Category
}

public enum StudioHighlightStyle
{
    Red, Green, Amber, Blue, Bold, Grey,
    // The names the studio renderer and templates use.
    NegativeRed = Red, PositiveGreen = Green, WarningYellow = Amber, Orange = Amber, Info = Blue, GroupHeader = Bold, Muted = Grey,
    RedBold = Grey + 1,
    // The names the client's studio grids use.
    BandGray = Grey, Flag = Amber
}

public enum StudioLogic { And, Or }

/// <summary>
/// IsEmpty, IsNotEmpty, IsTrue and IsFalse take no value; Between and NotBetween take two; InList
/// and NotInList take a list.
/// </summary>
public enum StudioOperator
{
    Equals,
    NotEquals,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    Between,
    NotBetween,
    InList,
    NotInList,
    IsEmpty,
    IsNotEmpty,
    IsTrue,
    IsFalse,
    // The names the studio engine and templates use.
    Equal = Equals, NotEqual = NotEquals, DoesNotContain = NotContains, IsNotBlank = IsNotEmpty,
    // The names the client's studio screens use.
    IsNotNull = IsNotEmpty
}

public enum StudioOrientation { Auto, Portrait, Landscape }

public enum StudioPaperSize { A4, A3, A5, Letter, Legal }

/// <summary>
/// LastNDays needs a day count; Custom uses the dates given by the user.
/// </summary>
public enum StudioPeriodPreset
{
    Custom,
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    ThisQuarter,
    LastQuarter,
    ThisYear,
    LastYear,
    LastNDays,
    AllTime,
    MonthToDate,
    YearToDate,
    // The names the studio templates use.
    CustomDays = LastNDays,
    NextMonths = YearToDate + 1
}

public enum StudioRowKind { Detail, GroupHeader, Subtotal, GrandTotal, Total = GrandTotal, Divider,
    // The names the client's studio grids use.
    Band = GroupHeader, SubtotalRow = Subtotal, SubtotalColumn = Divider + 1 }

/// <summary>
/// Rank, RunningTotal and the Change options depend on row order, so they follow sorting.
/// </summary>
public enum StudioShowAs
{
    Value, PercentOfTotal, PercentOfGroup, RunningTotal, Rank, ChangeFromPrevious, ChangePctFromPrevious,
    // The names the studio engine and its templates use.
    Normal = Value, Amount = Value, PercentOfColumn = PercentOfTotal, PercentOfParent = PercentOfGroup, RankDescending = Rank,
    DifferenceFromPrevious = ChangeFromPrevious, DifferenceFromPreviousPercent = ChangePctFromPrevious,
    CumulativePercent = ChangePctFromPrevious + 1,
    // The name the report pack uses for the plain value.
    Total = Value
}
