using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Terminals are keyed by MachineGuid, so renaming a machine never creates a second row.
/// </summary>
public interface ITerminalService
{
    /// <summary>
    /// Looks up a Terminal row by MachineGuid; creates one (default counter settings)
    /// if no row exists yet, or renames the existing row if the machine has been renamed.
    /// </summary>
    Task<int> ResolveOrRegisterTerminalAsync(string machineGuid, string machineName, CancellationToken ct = default);

    /// <summary>
    /// Every registered terminal.
    /// </summary>
    Task<IReadOnlyList<TerminalDto>> GetTerminalsAsync(CancellationToken ct = default);

    /// <summary>
    /// Changes a terminal's display name; its MachineGuid and id stay the same.
    /// </summary>
    Task RenameTerminalAsync(int id, string name, CancellationToken ct = default);

    Task RecordHeartbeatAsync(int terminalId, string appVersion, string? ip, int? latencyMs, CancellationToken ct = default);

    Task<IReadOnlyList<TerminalHealthDto>> GetTerminalHealthAsync(CancellationToken ct = default);
}
