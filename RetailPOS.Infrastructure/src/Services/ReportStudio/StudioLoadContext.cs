using RetailPOS.Application.Services;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Context passed through the Report Studio pipeline:
///   <c>ReportDataLoader</c> gets called with one per report. It pulls <c>From</c>,
///   <c>To</c>, <c>BranchId</c>, <c>TenantId</c> off the runner's options and makes
///   that bag of values available to specialised loaders without each one having to
///   re-parse <c>ReportRunOptions</c>.
/// </summary>
/// <remarks>
/// Built this way (instead of passing <c>ReportRunOptions</c> directly) because
/// <c>ReportRunOptions</c> lives in <c>RetailPOS.Application.Services</c> along with
/// the rest of WPF transport; pushing it deep into Infrastructure data loaders would
/// invert the layering. The context is a small POCO with primitives only.
/// </remarks>
public sealed class StudioLoadContext
{
    /// <summary>Repo handle. Loaders open read-only queries via <c>AsNoTracking</c>.</summary>
    public required IUnitOfWork Db { get; init; }

    /// <summary>Period start (Asia/Riyadh date). Pass from <c>ReportRunOptions.From</c>.</summary>
    public required DateTime From { get; init; }

    /// <summary>Period end (exclusive). Pass from <c>ReportRunOptions.To</c>.</summary>
    public required DateTime To { get; init; }

    /// <summary>
    /// Optional scope values. Neither loader shown here filters on BranchId or TenantId, so setting
    /// them does not narrow the orders or nozzle sales returned.
    /// </summary>
    public int? BranchId  { get; init; }
    public int? TenantId  { get; init; }
    /// <summary>
    /// Passed to every EF async call in the loaders. Cancelling it aborts the in-flight query with
    /// an OperationCanceledException, not a partial list.
    /// </summary>
    public CancellationToken Ct { get; init; }

    /// <summary>How many top customers / items the caller wants returned.</summary>
    public int TopN { get; init; } = 10;
}
