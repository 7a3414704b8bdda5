/*
 * Maps machines to terminal rows and reports terminal status from one injected DbContext.
 * ResolveOrRegisterTerminalAsync returns the id of the terminal whose machine GUID matches. If
 * none matches, it takes a named registration lock and registers under it: an in-process lock on
 * SQLite, a session-owned SQL Server application lock otherwise. The listing and health queries
 * mark terminals that have an open shift session. RecordHeartbeatAsync stores liveness fields, and
 * RenameTerminalAsync changes a name.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class TerminalService : ITerminalService
{
    private readonly RetailPosDbContext _db;
    public TerminalService(RetailPosDbContext db) => _db = db;

    public async Task<int> ResolveOrRegisterTerminalAsync(string machineGuid, string machineName, CancellationToken ct = default)
    {
        Terminal? existing = await _db.Terminals.FirstOrDefaultAsync(t => t.MachineGuid == machineGuid, ct);
        // Fast path without any lock for machines that are already registered.
        if (existing is not null) return existing.Id;

        // SQLite has no sp_getapplock, so registration is serialized within the process using the
        // same resource name and timeout value as the SQL Server path.
        if (Microsoft.EntityFrameworkCore.SqliteDatabaseFacadeExtensions.IsSqlite(_db.Database))
        {
            using (await InProcessAppLock.AcquireAsync("TerminalRegistration", 10_000, ct))
            {
                return await RegisterUnderLockAsync();
            }
        }

        // The connection is opened explicitly so that the session-owned lock, the registration
        // queries and the release all run on one database session.
        await _db.Database.OpenConnectionAsync(ct);
        try
        {
            var lockResult = await _db.Database.SqlQueryRaw<int>(
                    "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 10000; SELECT @result AS [Value];",
                    new SqlParameter("@resource", "TerminalRegistration"))
                .ToListAsync(ct);
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, deadlock or error, so negatives abort with a retryable message.
            if (lockResult.First() < 0) throw new InvalidOperationException("Another terminal is registering at the same moment - please retry.");
            return await RegisterUnderLockAsync();
        }
        finally
        {
            // Release errors are swallowed so that the connection is still closed.
            try { await _db.Database.ExecuteSqlRawAsync("EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", "TerminalRegistration"); } catch { }
            await _db.Database.CloseConnectionAsync();
        }

        async Task<int> RegisterUnderLockAsync()
        {
            // Rechecked under the lock because another registrant may have inserted this GUID
            // after the unlocked lookup; this reassigns the captured outer variable.
            existing = await _db.Terminals.FirstOrDefaultAsync(t => t.MachineGuid == machineGuid, ct);
            if (existing is not null) return existing.Id;

            // One-time: adopt any legacy host row that never recorded a machine GUID.
            Terminal? legacyHost = await _db.Terminals.FirstOrDefaultAsync(t => t.IsHostTerminal && t.MachineGuid == null, ct);
            // A host row with no GUID is claimed by the first machine to register, instead of
            // creating a new row.
            if (legacyHost is not null)
            {
                legacyHost.MachineGuid = machineGuid;
                await _db.SaveChangesAsync(ct);
                return legacyHost.Id;
            }

            // The number comes from the row count, for example 3 existing rows give "Terminal 4
            // (machineName)".
            int nextNum = await _db.Terminals.CountAsync(ct) + 1;
            var newTerminal = new Terminal
            {
                Name = $"Terminal {nextNum} ({machineName})",
                MachineId = machineName,
                MachineGuid = machineGuid,
                IsHostTerminal = false,
            };
            _db.Terminals.Add(newTerminal);
            await _db.SaveChangesAsync(ct);
            return newTerminal.Id;
        }
    }

    public async Task<IReadOnlyList<TerminalDto>> GetTerminalsAsync(CancellationToken ct = default)
    {
        // Ids are loaded first so that Contains becomes an IN list in the terminal query;
        // duplicate ids from several open sessions do not change the result.
        var openTerminalIds = await _db.ShiftSessions.Where(s => s.Status == ShiftStatus.Open).Select(s => s.TerminalId).ToListAsync(ct);
        return await _db.Terminals.AsNoTracking().OrderBy(t => t.Id)
            .Select(t => new TerminalDto(t.Id, t.Name, t.MachineId, t.IsHostTerminal, openTerminalIds.Contains(t.Id)))
            .ToListAsync(ct);
    }

    public async Task RecordHeartbeatAsync(int terminalId, string appVersion, string? ip, int? latencyMs, CancellationToken ct = default)
    {
        // Inputs are truncated rather than rejected, so a 50-character version keeps its first 40
        // characters.
        string? version = appVersion is not null && appVersion.Length > 40 ? appVersion[..40] : appVersion;
        string? address = ip is not null && ip.Length > 64 ? ip[..64] : ip;
        // On SQLite the timestamp comes from the application clock; otherwise the database
        // server's UTC clock is used. An unknown id updates no rows and raises no error.
        DateTime? now = Microsoft.EntityFrameworkCore.SqliteDatabaseFacadeExtensions.IsSqlite(_db.Database) ? DateTime.UtcNow : null;
        if (now is not null)
        {
            await _db.Terminals.Where(t => t.Id == terminalId)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.LastSeenAtUtc, now).SetProperty(t => t.AppVersion, version)
                                           .SetProperty(t => t.LastIp, address).SetProperty(t => t.LatencyMs, latencyMs), ct);
        }
        else
        {
            // Interpolated values are sent as SQL parameters, not spliced into the text.
            await _db.Database.ExecuteSqlInterpolatedAsync($"UPDATE Terminals SET LastSeenAtUtc = SYSUTCDATETIME(), AppVersion = {version}, LastIp = {address}, LatencyMs = {latencyMs} WHERE Id = {terminalId}", ct);
        }
    }

    public async Task<IReadOnlyList<TerminalHealthDto>> GetTerminalHealthAsync(CancellationToken ct = default)
    {
        var openTerminalIds = await _db.ShiftSessions.Where(s => s.Status == ShiftStatus.Open).Select(s => s.TerminalId).ToListAsync(ct);
        return await _db.Terminals.AsNoTracking().OrderBy(t => t.Id)
            .Select(t => new TerminalHealthDto(t.Id, t.Name, t.MachineId, t.IsHostTerminal, openTerminalIds.Contains(t.Id), t.LastSeenAtUtc, t.AppVersion, t.LastIp, t.LatencyMs))
            .ToListAsync(ct);
    }

    public async Task RenameTerminalAsync(int id, string name, CancellationToken ct = default)
    {
        // Blank names are rejected before lookup, and an unknown id throws KeyNotFoundException.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Terminal name cannot be blank.");
        (await _db.Terminals.FirstOrDefaultAsync(t => t.Id == id, ct) ?? throw new KeyNotFoundException($"Terminal {id} not found.")).Name = name;
        await _db.SaveChangesAsync(ct);
    }
}
