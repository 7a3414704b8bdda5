/*
 * Immutable record describing a terminal, its optional machine id and its shift status.
 */
namespace RetailPOS.Application.DTOs;

public record TerminalDto(int Id, string Name, string? MachineId, bool IsHostTerminal, bool HasOpenShift);
