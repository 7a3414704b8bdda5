/*
 * Immutable record holding counts of imported and failed rows plus a read-only list of failure
 * messages.
 */
namespace RetailPOS.Application.DTOs;

public record ProductImportResultDto(
    int Imported,
    int Failed,
    IReadOnlyList<string> FailureMessages);
