using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services
{
    public class TerminalService : ITerminalService
    {
        private readonly RetailPosDbContext _db;

        public TerminalService(RetailPosDbContext db)
        {
            _db = db;
        }

        // Auto-register this machine as a Terminal keyed by MachineGuid. Race-safe across multiple
        // terminals waking up at once; create a new non-host Terminal if the machine is genuinely
        // unrecognised (MachineGuid still set so it stays recognised on restart).
        public async Task<int> ResolveOrRegisterTerminalAsync(string machineGuid, string machineName, CancellationToken ct = default)
        {
            var existing = await _db.Terminals.FirstOrDefaultAsync(t => t.MachineGuid == machineGuid, ct);
            if (existing is not null) return existing.Id;

            async Task<int> insertNew()
            {
                // The machine is looked up again under the lock, because another till may have
                // registered it between the first check and the lock being taken.
                existing = await _db.Terminals.FirstOrDefaultAsync(t => t.MachineGuid == machineGuid, ct);
                if (existing is not null) return existing.Id;

                // A single pristine host-placeholder may be claimed by the first terminal to register
                // (so a Host-role app is "promoted" onto its own machine rather than creating a separate
                // record alongside an unused placeholder).
                var placeholder = await _db.Terminals.FirstOrDefaultAsync(t => t.IsHostTerminal && t.MachineGuid == null, ct);
                // Only a host placeholder with no MachineGuid is claimed, so a host already bound
                // to another machine is never taken over.
                if (placeholder is not null)
                {
                    placeholder.MachineGuid = machineGuid;
                    await _db.SaveChangesAsync(ct);
                    return placeholder.Id;
                }

                // The number in the name comes from the row count, so if rows have been deleted it
                // can repeat an existing name. For example, three rows give "Terminal 4 (name)".
                var next = (await _db.Terminals.CountAsync(ct)) + 1;
                var t = new Terminal
                {
                    Name = $"Terminal {next} ({machineName})",
                    MachineId = machineName,
                    MachineGuid = machineGuid,
                    IsHostTerminal = false,
                };
                _db.Terminals.Add(t);
                await _db.SaveChangesAsync(ct);
                return t.Id;
            }

            // Two terminals both resolving an unknown-to-the-DB machine may race; SQLite uses an
            // in-process lock around the lookup+insert, SQL Server uses an applock.
            if (_db.Database.IsSqlite())
            {
                // This lock only works within one process; it waits up to 10000 ms.
                using var lockHandle = await InProcessAppLock.AcquireAsync("TerminalRegistration", 10000, ct);
                return await insertNew();
            }

            // The applock is owned by the session, so the connection is opened explicitly here to
            // keep the acquire, the lookup and insert, and the release on one session.
            await _db.Database.OpenConnectionAsync(ct);
            try
            {
                var acquire = await _db.Database.SqlQueryRaw<int>(
                    "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 10000; SELECT @result AS [Value];",
                    new Microsoft.Data.SqlClient.SqlParameter("@resource", "TerminalRegistration")).ToListAsync(ct);
                // sp_getapplock returns a negative code on timeout, deadlock, cancellation or
                // error, so any negative result means the lock was not granted and registration
                // must not proceed.
                if (acquire.First() < 0)
                    throw new InvalidOperationException("Another terminal is registering at the same moment - please retry.");

                return await insertNew();
            }
            finally
            {
                // Errors from the release are swallowed so the connection still gets closed;
                // closing the session also frees a session-owned applock.
                try { await _db.Database.ExecuteSqlRawAsync("EXEC sp_releaseapplock @resource = {0}, @LockOwner = 'Session'", "TerminalRegistration"); } catch { }
                await _db.Database.CloseConnectionAsync();
            }
        }

        public async Task<IReadOnlyList<TerminalDto>> GetTerminalsAsync(CancellationToken ct = default)
        {
            // The open-shift terminal ids are loaded first and then matched with Contains in the
            // projection.
            var openTerminalIds = await _db.ShiftSessions.Where(s => s.Status == Domain.Enums.ShiftStatus.Open).Select(s => s.TerminalId).ToListAsync(ct);
            return await _db.Terminals.AsNoTracking().OrderBy(t => t.Id)
                .Select(t => new TerminalDto(t.Id, t.Name, t.MachineId, t.IsHostTerminal, openTerminalIds.Contains(t.Id)))
                .ToListAsync(ct);
        }

        public async Task RenameTerminalAsync(int id, string name, CancellationToken ct = default)
        {
            // A name that is null, empty or only whitespace is rejected before the database is
            // queried.
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Terminal name cannot be blank.");
            var entity = await _db.Terminals.FirstOrDefaultAsync(t => t.Id == id, ct)
                ?? throw new KeyNotFoundException($"Terminal {id} not found.");
            entity.Name = name;
            await _db.SaveChangesAsync(ct);
        }
    }
}
