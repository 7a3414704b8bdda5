namespace RetailPOS.Application.DTOs;

/// <summary>
/// One document's outcome within a batch processing run.
/// </summary>
public record ZatcaBatchItemResultDto(
    string Kind,
    int SourceId,
    string DocumentNo,
    bool Accepted,
    string Message);

/// <summary>
/// The summary of one batch processing run.
/// </summary>
public record ZatcaBatchResultDto(
    int Accepted,
    int NotAccepted,
    bool StoppedOffline,
    IReadOnlyList<ZatcaBatchItemResultDto> Items);
