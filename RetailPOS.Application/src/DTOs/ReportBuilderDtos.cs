namespace RetailPOS.Application.DTOs;

/// <summary>What gets shown for a column.</summary>
public enum ReportColumnKind
{
    /// <summary>Words, shown as they are.</summary>
    Text,
    /// <summary>A whole number.</summary>
    Integer,
    /// <summary>A fractional amount of something — kilograms, or 1.5 of a thing.</summary>
    Quantity,
    /// <summary>An amount of money.</summary>
    Money,
    /// <summary>0-100, with a percent sign.</summary>
    Percent,
    /// <summary>A day.</summary>
    Date,
    /// <summary>A day and time.</summary>
    DateTime,
    /// <summary>A reference number or code.</summary>
    Code,
    /// <summary>A finding's wording, which the print may replace by its value label.</summary>
    Finding,
    // The names the report studio maps from.
    Number = Integer,
    Duration = Finding + 1,
    Boolean,
    // The names the report runner uses for a column whose values are labels to translate.
    Status = Finding,
    Label = Finding,
    // The daily sales report's name for a column of keys, shown translated.
    Entity = Finding
}

/// <summary>What kind of value a filter takes.</summary>
public enum ReportFilterKind
{
    /// <summary>
    /// A from and to date, unlike AsOfDate, which is a single day.
    /// </summary>
    DateRange,
    AsOfDate,
    Customer,
    Supplier,
    Product,
    Category,
    Warehouse,
    User,
    Employee,
    PaymentMode,
    /// <summary>
    /// A number of days rather than a date, for filters that count back from today.
    /// </summary>
    Days,
    /// <summary>
    /// How many of the top rows to keep.
    /// </summary>
    TopN,
    Brand,
    // Names the report catalogues use: the date forms read the range, the day counts read Days.
    Date = DateRange,
    Period = DateRange,
    FromTo = DateRange,
    DueWithin = Days,
    Branch = Brand + 1,
    Search,
    Driver,
    Tanker,
    Status,
    ControlledSubstance,
    ColdChain
}

/// <summary>Which statement a definition is built on — the accounting printouts rather than a query.</summary>
public enum StatementKind
{
    /// <summary>
    /// Built from the accounting records rather than a query over tables.
    /// </summary>
    BalanceSheet,
    TrialBalance,
    ProfitAndLoss,
    CashFlow,
    DayBook,
    ShiftClosing
}
