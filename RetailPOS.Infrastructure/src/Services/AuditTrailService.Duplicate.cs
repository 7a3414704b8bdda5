/*
 * Returns the newest audit log entries, optionally narrowed to one module and a date range, as
 * DTOs with the acting user's full name attached. It runs two queries: one for the entries, then
 * one that loads names only for the distinct user ids those entries reference, so names are not
 * looked up row by row.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class AuditTrailService : IAuditTrailService
{
    private readonly RetailPosDbContext _db;

    public AuditTrailService(RetailPosDbContext db) => _db = db;

    public async Task<IReadOnlyList<AuditLogEntryDto>> GetRecentAsync(
        int count,
        string? moduleFilter = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken ct = default)
    {
        IQueryable<Domain.Entities.AuditLogEntry> query = _db.AuditLogEntries.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(moduleFilter))
            query = query.Where(a => a.Module == moduleFilter);

        if (fromDate.HasValue)
            query = query.Where(a => a.Timestamp >= fromDate.Value);

        // The upper bound is midnight at the start of the day after toDate's date, so toDate
        // counts as a whole day whatever its time part. For example, a toDate of 10 March 09:30
        // keeps entries up to the end of 10 March.
        if (toDate.HasValue)
            query = query.Where(a => a.Timestamp < toDate.Value.Date.AddDays(1));

        // Sorting newest first before Take makes count keep the most recent matches.
        var entries = await query
            .OrderByDescending(a => a.Timestamp)
            .Take(count)
            .ToListAsync(ct);

        var userIds = entries
            .Where(e => e.UserId.HasValue)
            .Select(e => e.UserId!.Value)
            .Distinct()
            .ToList();

        var users = await _db.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // An entry with no user id, or whose user row is not found, gets a null name. Action is
        // written out as its enum name.
        return entries.Select(a => new AuditLogEntryDto(
            a.Id,
            a.Timestamp,
            a.UserId,
            a.UserId.HasValue && users.TryGetValue(a.UserId.Value, out var name) ? name : null,
            a.Module,
            a.Action.ToString(),
            a.RecordType,
            a.RecordId,
            a.OldValuesJson,
            a.NewValuesJson)).ToList();
    }
}
