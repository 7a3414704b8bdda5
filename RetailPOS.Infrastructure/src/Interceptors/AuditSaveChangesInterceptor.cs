/*
 * Hooks every save of the context in two phases. Before the save, Stamp sets creation or
 * modification time and user on tracked BaseEntity rows and puts each added, modified or deleted
 * row in a pending list, reading the old and new values of changed rows. After the save,
 * AddAuditRows turns that list into AuditLogEntry rows, now that added rows have their ids, and a
 * second save writes them; the _writingAudit flag makes that nested save skip both phases. A
 * failed save clears the list, and a failed audit save detaches its rows so the caller still sees
 * success.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Interceptors;

/// <summary>
/// Stamps who and when on every saved row and writes one audit entry per created, changed or
/// deleted row once the save has given new rows their ids.
/// </summary>
public class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    private readonly ICurrentUserAccessor _currentUser;
    /// <summary>
    /// Holds what Stamp found until the save completes; both value strings are null for added rows,
    /// and only the old values are set for hard deletes.
    /// </summary>
    private readonly List<(EntityEntry Entry, AuditAction Action, string? OldValues, string? NewValues)> _pending = new();
    /// <summary>
    /// True while the audit rows are being saved, so the nested save neither stamps again nor
    /// audits the audit rows; the after-save callbacks reset it in finally.
    /// </summary>
    private bool _writingAudit;

    public AuditSaveChangesInterceptor(ICurrentUserAccessor currentUser) => _currentUser = currentUser;

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        var rows = AddAuditRows(eventData.Context);
        // Null means there is nothing to audit, or this call is the nested audit save itself.
        if (rows is null) return result;
        // This save re-enters the interceptor, where _writingAudit makes both callbacks return at
        // once; if it fails, the audit rows are detached so a later save of the same context does
        // not carry them.
        try { eventData.Context!.SaveChanges(); }
        catch { Detach(eventData.Context!, rows); }
        finally { _writingAudit = false; }
        return result;
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        var rows = AddAuditRows(eventData.Context);
        if (rows is null) return result;
        try { await eventData.Context!.SaveChangesAsync(cancellationToken); }
        catch { Detach(eventData.Context!, rows); }
        finally { _writingAudit = false; }
        return result;
    }

    // The data is already saved; an audit row that cannot be written must not report it as failed.
    private static void Detach(DbContext context, List<AuditLogEntry> rows)
    {
        foreach (var row in rows) context.Entry(row).State = EntityState.Detached;
    }

    /// <summary>
    /// A failed save leaves nothing to audit, so the pending entries are dropped instead of being
    /// logged after some later save.
    /// </summary>
    public override void SaveChangesFailed(DbContextErrorEventData eventData) => _pending.Clear();

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        _pending.Clear();
        return Task.CompletedTask;
    }

    private void Stamp(DbContext? context)
    {
        // During the nested audit save nothing is stamped or collected, so the audit rows are
        // never audited in turn.
        if (context is null || _writingAudit) return;
        // Each save starts from a fresh list.
        _pending.Clear();
        var now = DateTime.UtcNow;
        var userId = _currentUser.UserId;

        foreach (var entry in context.ChangeTracker.Entries<BaseEntity>().ToList())
        {
            if (entry.Entity is AuditLogEntry) continue;
            switch (entry.State)
            {
                case EntityState.Added:
                    // A creation time the caller already set is kept and only the default value is
                    // replaced; CreatedByUserId likewise keeps any value already there.
                    if (entry.Entity.CreatedAt == default) entry.Entity.CreatedAt = now;
                    entry.Entity.CreatedByUserId ??= userId;
                    _pending.Add((entry, AuditAction.Create, null, null));
                    break;
                case EntityState.Modified:
                    // Both sides of the change are read now: once saved, no property is modified any more.
                    var old = Values(entry, original: true, changedOnly: true);
                    var changed = Values(entry, original: false, changedOnly: true);
                    // The stamps are set after the values were read, so these columns do not show
                    // up in the logged change.
                    entry.Entity.ModifiedAt = now;
                    entry.Entity.ModifiedByUserId = userId;
                    // A modified row whose IsDeleted flag is now true is logged as a delete;
                    // AddAuditRows then drops the new values for every delete.
                    _pending.Add((entry, entry.Entity.IsDeleted ? AuditAction.Delete : AuditAction.Update, old, changed));
                    break;
                case EntityState.Deleted:
                    // A hard delete logs every original property value, since nothing of the row
                    // remains afterwards.
                    _pending.Add((entry, AuditAction.Delete, Values(entry, original: true, changedOnly: false), null));
                    break;
            }
        }
    }

    private List<AuditLogEntry>? AddAuditRows(DbContext? context)
    {
        if (context is null || _writingAudit || _pending.Count == 0) return null;
        // Ids are read only now, after the save, so added rows log the keys the database gave
        // them; creates carry no values in the list, and their full current values are serialized
        // here. Example: one product added and another soft-deleted in the same save give two
        // rows, a Create with all current values and a Delete with the old changed values and no
        // new ones.
        var rows = _pending.Select(p => new AuditLogEntry
        {
            UserId = _currentUser.UserId,
            IpAddress = _currentUser.IpAddress,
            Module = p.Entry.Metadata.ClrType.Name,
            RecordType = p.Entry.Metadata.ClrType.Name,
            RecordId = ((BaseEntity)p.Entry.Entity).Id,
            Action = p.Action,
            OldValuesJson = p.OldValues,
            NewValuesJson = p.Action == AuditAction.Delete ? null
                : p.NewValues ?? Values(p.Entry, original: false, changedOnly: false),
            Timestamp = DateTime.UtcNow,
        }).ToList();
        _pending.Clear();
        context.Set<AuditLogEntry>().AddRange(rows);
        // Set before the caller runs the nested save; that caller resets it in finally.
        _writingAudit = true;
        return rows;
    }

    /// <summary>
    /// Serializes property names and values as a JSON object; with changedOnly, only the properties
    /// EF marks as modified are included, so an update logs only its changed columns.
    /// </summary>
    private static string Values(EntityEntry entry, bool original, bool changedOnly)
    {
        var values = new Dictionary<string, object?>();
        foreach (var p in entry.Properties)
        {
            if (changedOnly && !p.IsModified) continue;
            values[p.Metadata.Name] = original ? p.OriginalValue : p.CurrentValue;
        }
        return JsonSerializer.Serialize(values);
    }
}
