namespace RetailPOS.Application.Services;

/// <summary>Severity of a health-check finding.</summary>
public enum HealthLevel
{
    /// <summary>
    /// Zero, so an unset HealthLevel defaults to Ok.
    /// </summary>
    Ok = 0,
    Warning = 1,
    Problem = 2,
}

/// <summary>Runs the system health checks and returns their report.</summary>
public interface IHealthCheckService
{
    Task<HealthReportDto> RunAsync(CancellationToken ct = default);
}
