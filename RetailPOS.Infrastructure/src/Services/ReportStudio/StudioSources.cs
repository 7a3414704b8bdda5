using RetailPOS.Application.DTOs;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Everything a data source needs: the shared report fact layer, the open database context,
/// the period, the report definition and the requested language.
/// </summary>
internal sealed class StudioLoadContext(RetailPosDbContext db, DateTime from, DateTime to,
    string language, CancellationToken ct, StudioReportDefinition definition)
{
    public RetailPosDbContext Db { get; } = db;
    public DateTime From { get; } = from;
    public DateTime To { get; } = to;
    public string Language { get; } = language;
    public CancellationToken Ct { get; } = ct;
    public StudioReportDefinition Definition { get; } = definition;

    /// <summary>
    /// The fact layer takes inclusive end dates, so the exclusive To is moved back one day; a To of
    /// the 1st gives an end and as-of date of the previous day.
    /// </summary>
    public ReportContext Facts { get; } = new(db, new ReportParametersDto
    {
        FromDate = from, ToDate = to.AddDays(-1), AsOfDate = to.AddDays(-1)
    }, ct);

    /// <summary>
    /// Falls back to the base name when the requested language has no non-blank translation or is
    /// neither "ar" nor "ur".
    /// </summary>
    public string Local(string name, string? arabic, string? urdu) => Language switch
    {
        "ar" when !string.IsNullOrWhiteSpace(arabic) => arabic,
        "ur" when !string.IsNullOrWhiteSpace(urdu) => urdu,
        _ => name
    };
}

internal sealed class StudioField
{
    public required StudioFieldDto Dto { get; init; }

    /// <summary>Pulls the raw value from the loaded row object.</summary>
    public required Func<object, object?> Get { get; init; }

    /// <summary>Ratio definition: numerator and denominator field keys and a scale factor.</summary>
    public string? RatioNumerator { get; init; }
    public string? RatioDenominator { get; init; }
    /// <summary>
    /// Defaults to 1 so a ratio with no scale set is left unscaled.
    /// </summary>
    public decimal RatioScale { get; init; } = 1m;

    public string Key => Dto.Key;
}

internal sealed class StudioSource
{
    public required StudioSourceDto Dto { get; init; }
    public required Dictionary<string, StudioField> Fields { get; init; }
    public required Func<StudioLoadContext, Task<IReadOnlyList<object>>> Load { get; init; }
    public string Id => Dto.Id;
}
