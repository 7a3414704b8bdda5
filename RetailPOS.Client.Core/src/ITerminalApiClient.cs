/*
 * Terminal calls: map a machine GUID and name to a terminal id, list and rename terminals, and
 * record heartbeats carrying app version, optional IP and latency. Terminal health can also be
 * read.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public interface ITerminalApiClient
{
    Task<int> ResolveOrRegisterTerminalAsync(string machineGuid, string machineName, CancellationToken ct = default);
    Task<List<TerminalDto>> GetTerminalsAsync(CancellationToken ct = default);
    Task RenameTerminalAsync(int id, string name, CancellationToken ct = default);
    Task RecordHeartbeatAsync(int terminalId, string appVersion, string? ip, int? latencyMs, CancellationToken ct = default);
    Task<List<TerminalHealthDto>> GetTerminalHealthAsync(CancellationToken ct = default);
}
