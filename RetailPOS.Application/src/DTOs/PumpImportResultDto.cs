/*
 * Import outcome: the count applied plus a read-only list of problem messages.
 */
namespace RetailPOS.Application.DTOs;

public record PumpImportResultDto(int Applied, IReadOnlyList<string> Problems);
