using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Persistence for the visual reporting/bill designer. Every save is versioned: the design
/// row keeps the current definition for fast reads, and each save writes an immutable
/// <see cref="PrintDesignVersion"/> snapshot. Older versions are trimmed past the last
/// <see cref="KeepVersions"/> saves so a chatty save-after-every-edit workflow can't grow the
/// table without bound.
/// </summary>
public class PrintDesignService : IPrintDesignService
{
    /// <summary>History depth: how many saves back the History dialog can restore.</summary>
    public const int KeepVersions = 20;

    /// <summary>Sanity cap on a definition's size - a runaway design can't be a legitimate one,
    /// and the definitions are stored as text, so bound the bytes too.</summary>
    public const int MaxDefinitionLength = 8 * 1024 * 1024;

    private readonly RetailPosDbContext _db;
    private readonly ICurrentUserAccessor _currentUser;

    public PrintDesignService(RetailPosDbContext db, ICurrentUserAccessor currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    // ---------- Designs ----------

    public async Task<List<PrintDesignSummaryDto>> ListAsync(string? documentType = null, CancellationToken ct = default)
    {
        var q = _db.PrintDesigns.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(documentType))
        {
            q = q.Where(d => d.DocumentType == documentType);
        }

        // Within each document type, the default sorts first and the rest follow by name.
        var designs = await q.OrderBy(d => d.DocumentType).ThenByDescending(d => d.IsDefault).ThenBy(d => d.Name)
            .ToListAsync(ct);

        // Who last saved each one - best-effort, since a changelog entry outlives a user's
        // deletion and the field is nullable rather than a real foreign key.
        var userIds = designs.Select(d => d.ModifiedByUserId ?? d.CreatedByUserId)
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        // IgnoreQueryFilters lets users hidden by a global filter still resolve to a name here.
        // Ids that match no user show as null.
        var names = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return designs.Select(d =>
        {
            var owner = d.ModifiedByUserId ?? d.CreatedByUserId;
            return new PrintDesignSummaryDto(
                d.Id, d.Name, d.DocumentType, d.IsDefault, d.CurrentVersion,
                d.ModifiedAt ?? d.CreatedAt, owner.HasValue && names.TryGetValue(owner.Value, out var n) ? n : null);
        }).ToList();
    }

    public async Task<PrintDesignDto?> GetAsync(int id, CancellationToken ct = default)
    {
        var design = await _db.PrintDesigns.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, ct);
        return design is null ? null : await ToDtoAsync(design, ct);
    }

    public async Task<PrintDesignDto?> GetDefaultAsync(string documentType, CancellationToken ct = default)
    {
        // Only one default per document type is expected. If several are ever marked, the most
        // recently changed one wins.
        var design = await _db.PrintDesigns.AsNoTracking()
            .Where(d => d.DocumentType == documentType && d.IsDefault)
            .OrderByDescending(d => d.ModifiedAt ?? d.CreatedAt).FirstOrDefaultAsync(ct);
        return design is null ? null : await ToDtoAsync(design, ct);
    }

    public async Task<int> SaveAsync(SavePrintDesignDto dto, CancellationToken ct = default)
    {
        // Name is trimmed before the checks, so a name made only of spaces is rejected as empty,
        // and the 100-character limit applies to the trimmed text.
        var name = (dto.Name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("Give the design a name.");
        if (name.Length > 100) throw new InvalidOperationException("A design name can be at most 100 characters.");
        if (!PrintDocumentTypes.All.Contains(dto.DocumentType))
        {
            throw new InvalidOperationException("Unknown document type: " + dto.DocumentType);
        }
        if (string.IsNullOrWhiteSpace(dto.DefinitionJson))
        {
            throw new InvalidOperationException("The design is empty.");
        }
        // This compares UTF-16 characters, not bytes, so the limit is 8 * 1024 * 1024 = 8,388,608
        // characters.
        if (dto.DefinitionJson.Length > MaxDefinitionLength)
        {
            throw new InvalidOperationException("The design is too large - use a smaller banner image.");
        }

        PrintDesign design;
        if (dto.Id is { } existing)
        {
            design = await _db.PrintDesigns.FirstOrDefaultAsync(d => d.Id == existing, ct)
                ?? throw new InvalidOperationException("That design no longer exists - it may have been deleted.");
            // A default for one document type doesn't carry over when the design moves to another.
            if (design.DocumentType != dto.DocumentType && design.IsDefault)
            {
                design.IsDefault = false;
            }
        }
        else
        {
            design = new PrintDesign();
            _db.PrintDesigns.Add(design);
        }

        design.Name = name;
        design.DocumentType = dto.DocumentType;
        // A new design starts at CurrentVersion 0, so its first save becomes version 1. The
        // version number only grows, even when older snapshots are trimmed.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        design.CurrentVersion += 1;
        // This first save gives a new design its Id, which the snapshot below needs. The design
        // row and the snapshot are written in two SaveChangesAsync calls of one transaction.
        await _db.SaveChangesAsync(ct);

        // The snapshot is written after the design row so a brand-new design has a real Id.
        _db.PrintDesignVersions.Add(new PrintDesignVersion
        {
            PrintDesignId = design.Id,
            Version = design.CurrentVersion,
            DefinitionJson = dto.DefinitionJson,
            SavedAt = DateTime.UtcNow,
            SavedByUserId = _currentUser.UserId,
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        await TrimHistoryAsync(design.Id, design.CurrentVersion, ct);
        return design.Id;
    }

    public async Task SetDefaultAsync(int id, CancellationToken ct = default)
    {
        var design = await _db.PrintDesigns.FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new InvalidOperationException("That design no longer exists - it may have been deleted.");

        // "Use for all" is exclusive per document type - clear the previous default first.
        var others = await _db.PrintDesigns
            .Where(d => d.DocumentType == design.DocumentType && d.IsDefault && d.Id != id)
            .ToListAsync(ct);
        // Other defaults of the same type are cleared in the same SaveChangesAsync, so one default
        // per document type holds after this call.
        foreach (var other in others) other.IsDefault = false;
        design.IsDefault = true;
        await _db.SaveChangesAsync(ct);
    }

    public async Task ClearDefaultAsync(string documentType, CancellationToken ct = default)
    {
        // If no default is set for the type, this still runs and changes nothing.
        var defaults = await _db.PrintDesigns.Where(d => d.DocumentType == documentType && d.IsDefault).ToListAsync(ct);
        foreach (var d in defaults) d.IsDefault = false;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var design = await _db.PrintDesigns.FirstOrDefaultAsync(d => d.Id == id, ct);
        if (design is null) return;
        // The default flag is cleared before removal. DeleteAsync does nothing when the Id is not
        // found.
        design.IsDefault = false;
        _db.PrintDesigns.Remove(design);
        await _db.SaveChangesAsync(ct);
    }

    // ---------- History ----------

    public async Task<List<PrintDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
    {
        var design = await _db.PrintDesigns.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, ct);
        // An unknown design returns an empty list rather than throwing.
        if (design is null) return [];

        var rows = await _db.PrintDesignVersions.AsNoTracking()
            .Where(v => v.PrintDesignId == id)
            .OrderByDescending(v => v.Version)
            .Select(v => new { v.Version, v.SavedAt, v.SavedByUserId })
            .ToListAsync(ct);

        var userIds = rows.Where(r => r.SavedByUserId.HasValue).Select(r => r.SavedByUserId!.Value).Distinct().ToList();
        var names = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        return rows.Select(r => new PrintDesignVersionDto(
            r.Version, r.SavedAt, r.SavedByUserId is { } uid && names.TryGetValue(uid, out var n) ? n : null,
            r.Version == design.CurrentVersion)).ToList();
    }

    public async Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
    {
        var design = await _db.PrintDesigns.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new InvalidOperationException("That design no longer exists - it may have been deleted.");
        // The requested version may already have been trimmed. In that case it is reported as gone
        // instead of being restored.
        var snapshot = await _db.PrintDesignVersions.AsNoTracking()
            .FirstOrDefaultAsync(v => v.PrintDesignId == id && v.Version == version, ct)
            ?? throw new InvalidOperationException($"Version {version} is no longer in this design's history.");

        // Restoring is a save - it appends a new version rather than rewriting one in place,
        // so "undo the mistake" is itself undoable from the same History dialog.
        await SaveAsync(new SavePrintDesignDto(id, design.Name, design.DocumentType, snapshot.DefinitionJson), ct);
    }

    // ---------- helpers ----------

    private async Task<PrintDesignDto> ToDtoAsync(PrintDesign design, CancellationToken ct)
    {
        // The definition lives only in the snapshot for CurrentVersion. If that row is missing,
        // the DTO carries an empty string rather than null.
        var json = await _db.PrintDesignVersions.AsNoTracking()
            .Where(v => v.PrintDesignId == design.Id && v.Version == design.CurrentVersion)
            .Select(v => v.DefinitionJson).FirstOrDefaultAsync(ct) ?? "";
        return new PrintDesignDto(design.Id, design.Name, design.DocumentType, design.IsDefault,
            design.CurrentVersion, json);
    }

    private async Task TrimHistoryAsync(int designId, int currentVersion, CancellationToken ct)
    {
        // With KeepVersions = 20, saving version 25 gives keepFrom = 5, so versions 1-5 are
        // deleted and 6-25 (twenty rows) stay. Up to version 20, keepFrom is zero or less and
        // nothing is deleted.
        var keepFrom = currentVersion - KeepVersions;
        if (keepFrom <= 0) return;
        // ExecuteDeleteAsync runs straight against the database, outside the change tracker and
        // the earlier SaveChangesAsync calls, so it must come after the new snapshot is stored.
        await _db.PrintDesignVersions.Where(v => v.PrintDesignId == designId && v.Version <= keepFrom).ExecuteDeleteAsync(ct);
    }
}
