namespace RetailPOS.Application.DTOs;

/// <summary>
/// Ratio divides one summed field by another rather than folding a single column.
/// </summary>
public enum StudioAggregate { None, Sum, Avg, Min, Max, Count, CountDistinct, First, Last, Ratio }

/// <summary>
/// Row calculations run on each detail row; Summary ones run on totals after grouping.
/// </summary>
public enum StudioCalcStage { Row, Summary }

/// <summary>
/// Hour, Weekday and MonthOfYear fold values from different days together, unlike Day to Year.
/// </summary>
public enum StudioDateBucket { None, Day, Week, Month, Quarter, Year, Hour, Weekday, MonthOfYear }

public enum StudioFieldKind { Text, Code, Integer, Quantity, Money, Percent, Date, DateTime, Boolean }

public enum StudioHighlightStyle { Red, Green, Amber, Blue, Bold, Grey }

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
    IsFalse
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
    YearToDate
}

public enum StudioRowKind { Detail, GroupHeader, Subtotal, GrandTotal }

/// <summary>
/// Rank, RunningTotal and the Change options depend on row order, so they follow sorting.
/// </summary>
public enum StudioShowAs { Value, PercentOfTotal, PercentOfGroup, RunningTotal, Rank, ChangeFromPrevious, ChangePctFromPrevious }
