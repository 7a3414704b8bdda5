namespace RetailPOS.Application.DTOs;

/// <summary>
/// Progress of an in-flight schema upgrade.
/// </summary>
/// <param name="Stage">Short description of what is being done right now.</param>
/// <param name="TablesDone">Tables completed so far.</param>
/// <param name="TablesTotal">Total tables to process.</param>
/// <param name="CurrentTable">Table being processed; null between tables.</param>
public record DatabaseUpgradeProgressDto(
    string Stage, int TablesDone, int TablesTotal, string? CurrentTable = null);
