namespace RetailPOS.Application.DTOs;

/// <summary>
/// Wire payload for a nozzle test entry being pushed to the server.
/// </summary>
public record NozzleTestSyncPayload(
    int NozzleId,
    DateTime TestDate,
    string? TesterName,
    decimal OpeningReading,
    decimal ClosingReading,
    decimal TestContainerVolume,
    bool IsRetanked,
    string? Notes);
