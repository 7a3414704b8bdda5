/*
 * Forwards terminal registration, renaming, heartbeats and health queries to the terminal service
 * in process. The two list methods copy their results into new Lists, and nothing else is changed.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of <see cref="ITerminalApiClient"/> used by the
/// standalone desktop build — terminal identification works offline with no
/// server round-trip.
/// </summary>
public class DirectTerminalApiClient : ITerminalApiClient
{
    private readonly ITerminalService _service;

    public DirectTerminalApiClient(ITerminalService service)
    {
        _service = service;
    }

    /// <summary>
    /// The machine guid and name go through unchanged, and the int the service returns is handed
    /// straight back.
    /// </summary>
    public Task<int> ResolveOrRegisterTerminalAsync(string machineGuid, string machineName, CancellationToken ct = default)
        => _service.ResolveOrRegisterTerminalAsync(machineGuid, machineName, ct);

    public async Task<List<TerminalDto>> GetTerminalsAsync(CancellationToken ct = default)
        => (await _service.GetTerminalsAsync(ct)).ToList();

    public Task RenameTerminalAsync(int id, string name, CancellationToken ct = default)
        => _service.RenameTerminalAsync(id, name, ct);

    /// <summary>
    /// The optional ip and latencyMs are forwarded as given, including null, so any handling of
    /// missing values belongs to the service.
    /// </summary>
    public Task RecordHeartbeatAsync(int terminalId, string appVersion, string? ip, int? latencyMs, CancellationToken ct = default)
        => _service.RecordHeartbeatAsync(terminalId, appVersion, ip, latencyMs, ct);

    public async Task<List<TerminalHealthDto>> GetTerminalHealthAsync(CancellationToken ct = default)
        => (await _service.GetTerminalHealthAsync(ct)).ToList();
}
