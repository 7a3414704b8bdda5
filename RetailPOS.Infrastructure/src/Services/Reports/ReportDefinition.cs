using RetailPOS.Application.DTOs;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// One catalog entry: its descriptor plus the row function that runs it.
/// </summary>
internal sealed class ReportDefinition
{
    public required ReportDefinitionDto Dto { get; init; }

    /// <summary>Report rows, in declared column order.</summary>
    public required Func<ReportContext, Task<IEnumerable<object[]>>> Run { get; init; }

    public string Id => Dto.Id;
}
