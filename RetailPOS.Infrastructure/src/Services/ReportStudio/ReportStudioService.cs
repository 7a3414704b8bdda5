/*
 * Serves the Report Studio: a static catalogue of data sources, expression checking, running a
 * report definition against one source, saved designs with capped version history, and PDF or
 * spreadsheet output. The catalogue is built lazily, once per process, from the studio's own
 * sources plus one wrapper per library report, and sources are looked up by id ignoring case. A
 * run resolves the definition's period, passes the database context and dates to the source's
 * loader, and gives the loaded rows to an engine prepared from the definition beforehand. Saving
 * serializes the definition, raises the design's version, stores the JSON as a new version row,
 * and then drops versions older than the last KeepVersions. Restoring goes through that same save
 * path.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// The data sources the Report Studio reads from, the saved report designs
/// with their version history, and the rendering of a result.
/// </summary>
public class ReportStudioService : IReportStudioService
{
    /// <summary>
    /// The per-request database context. The source catalogue is static and shared, so each load
    /// receives this context through its load context instead of holding one.
    /// </summary>
    private readonly RetailPosDbContext _db;
    private readonly ICurrentUserAccessor _currentUser;

    /// <summary>
    /// Built once: the studio's own sources plus one per report in the
    /// library, whose loaders are the ordinary library report service.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<StudioSource>> AllSources = new(BuildSources);

    /// <summary>
    /// Lookup over the catalogue that ignores case, so "LIB.X" and "lib.x" find the same source.
    /// Source ids must be distinct ignoring case, or ToDictionary throws the first time this is
    /// read.
    /// </summary>
    private static readonly Lazy<Dictionary<string, StudioSource>> SourceById = new(() =>
        AllSources.Value.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase));

    private static IReadOnlyList<StudioSource> BuildSources() =>
        StudioSources.All().Concat(LibrarySources()).ToList();

    /// <summary>
    /// One source per report in the library, with fields taken from the
    /// report's own columns.
    /// </summary>
    private static IEnumerable<StudioSource> LibrarySources()
    {
        // This service is used here only to list report definitions, so it gets no database
        // context. A fresh service with the request's context is created for each load inside
        // Load.
        foreach (ReportDefinitionDto def in new Reports.ReportLibraryService(null!).GetDefinitions())
        {
            var fields = new Dictionary<string, StudioField>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < def.Columns.Count; i++)
            {
                ReportColumnDto c = def.Columns[i];
                // When two columns share a key, the first one keeps the field and its row
                // position, and later duplicates are skipped.
                if (fields.ContainsKey(c.Key))
                    continue;

                int index = i; // One capture per column, not one for the whole loop.
                // Column kinds without a studio counterpart fall back to Text.
                StudioFieldKind kind = c.Kind switch
                {
                    ReportColumnKind.Date      => StudioFieldKind.Date,
                    ReportColumnKind.Number    => StudioFieldKind.Integer,
                    ReportColumnKind.Money     => StudioFieldKind.Money,
                    ReportColumnKind.Percent   => StudioFieldKind.Percent,
                    ReportColumnKind.Quantity  => StudioFieldKind.Quantity,
                    ReportColumnKind.Duration  => StudioFieldKind.Duration,
                    ReportColumnKind.Boolean   => StudioFieldKind.Boolean,
                    _                          => StudioFieldKind.Text,
                };
                // Columns the library totals get Sum; other Money, Integer, Quantity and Duration
                // columns get Average; Percent, Date, Boolean and Text columns without a total get
                // None. For example, a Money column without Total averages, while a Percent column
                // with Total sums.
                StudioAggregate agg = c.Total ? StudioAggregate.Sum
                    : kind is StudioFieldKind.Money or StudioFieldKind.Integer or StudioFieldKind.Quantity
                        or StudioFieldKind.Duration ? StudioAggregate.Average
                        : StudioAggregate.None;

                fields[c.Key] = new StudioField
                {
                    Dto = new StudioFieldDto(c.Key, "Columns", kind, agg, Sensitive: false),
                    // DataTable hands integer columns back as int, which the engine's
                    // number handling would not accept. Doubles and proper decimals
                    // pass through untouched.
                    Get = row =>
                    {
                        // Each row is expected to be an object array laid out like def.Columns, so
                        // the captured position picks the value. An int 7 comes back as 7m.
                        object? v = ((object?[])row!)[index];
                        return v is int i32 ? (decimal)i32 : v;
                    },
                };
            }

            // The studio id gets a "lib." prefix, while the library run below needs the report's
            // plain id.
            string reportId = def.Id;
            yield return new StudioSource
            {
                Dto = new StudioSourceDto(
                    "lib." + def.Id,
                    def.Group,
                    def.Permission,
                    def.BusinessTypes,
                    def.Country,
                    true,
                    fields.Values.Select(f => f.Dto).ToList(),
                    def.Columns.Select(c => c.Key).Distinct().ToList(),
                    def.Id),
                Fields = fields,
                Load = async ctx =>
                {
                    // The studio period has an exclusive end and the library's is inclusive, so
                    // one day comes off: if ctx.To is the day after the last day, ToDate and
                    // AsOfDate become that last day. Days and TopN set on the design override the
                    // report's defaults.
                    var p = new ReportParametersDto
                    {
                        FromDate = ctx.From,
                        ToDate = ctx.To.AddDays(-1),
                        AsOfDate = ctx.To.AddDays(-1),
                        Days = ctx.Definition.LibraryDays ?? def.DefaultDays,
                        TopN = ctx.Definition.LibraryTopN ?? def.DefaultTopN,
                    };
                    // Built per load with the context the caller passes, so it reads the request's
                    // database and receives its cancellation token.
                    var report = await new Reports.ReportLibraryService(ctx.Db)
                        .RunAsync(reportId, p, ctx.Ct);
                    return report.Rows.Cast<object>().ToList();
                },
            };
        }
    }

    public ReportStudioService(RetailPosDbContext db, ICurrentUserAccessor currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>How many saved versions are kept per report, the current one included.</summary>
    public const int KeepVersions = 20;

    /// <summary>
    /// The largest definition, in characters, that a saved report may carry.
    /// </summary>
    private const int MaxDefinitionLength = 500_000;

    public IReadOnlyList<StudioSourceDto> GetSources() =>
        AllSources.Value.Select(s => s.Dto).ToList();

    public IReadOnlyList<StudioTemplateDto> GetTemplates() => StudioTemplates.All();

    private static StudioSource Source(string id)
    {
        // A null id is looked up as an empty string, because Dictionary.TryGetValue throws on a
        // null key. An unknown id becomes an InvalidOperationException instead of a null source.
        if (!SourceById.Value.TryGetValue(id ?? "", out StudioSource? source))
            throw new InvalidOperationException("This report's data source is not available in this version.");
        return source;
    }

    public async Task<StudioResultDto> RunAsync(
        StudioReportDefinition definition, StudioRunContextDto context,
        CancellationToken ct = default)
    {
        StudioSource source = Source(definition.SourceId);
        // A source limited to other business types or countries is refused before any preparation
        // or loading.
        if (!source.Dto.AppliesTo(context.BusinessType, context.Country))
            throw new InvalidOperationException("This data source is not used by this kind of business.");

        // Everything about the definition's own shape is worked out before a
        // single row is loaded — a field, an operator, the period's dates.
        StudioEngine engine = StudioEngine.Prepare(source, definition, context.AllowSensitive);

        // ResolvePeriod is given today's local date, so relative periods move with the server's
        // clock. The end it returns is exclusive.
        var (from, to) = StudioEngine.ResolvePeriod(definition.Period, DateTime.Today);
        // The whole definition goes along so a loader can read its own settings, as the library
        // loaders read LibraryDays and LibraryTopN.
        IReadOnlyList<object> rows = await source.Load(new StudioLoadContext(
            _db, from, to, context.Language, ct, definition));

        // The engine sees the exclusive bound every loader above it speaks;
        // the result reports the period the way a person thinks about it.
        return engine.Run(rows, from, to.AddDays(-1));
    }

    /// <summary>
    /// Returns null when the expression is usable, and otherwise a message to show the user.
    /// </summary>
    public string? CheckExpression(string sourceId, string expression,
        IReadOnlyList<StudioCalculation> calculations)
    {
        // No period, no database: an expression either parses and names fields
        // this source has or calculations the report defines, or it does not.
        if (!SourceById.Value.TryGetValue(sourceId ?? "", out StudioSource? source))
            return "Choose a data source first.";

        // Only a FormatException is turned into a message. Any other exception from the parser
        // passes to the caller.
        StudioExpression parsed;
        try { parsed = StudioExpression.Parse(expression); }
        catch (FormatException ex) { return ex.Message; }

        // Each referenced name must be a source field or a calculation key, the latter matched
        // ignoring case. The first name that is neither ends the check with its message.
        foreach (string field in parsed.Fields)
        {
            if (source.Fields.ContainsKey(field))
                continue;
            if (calculations.Any(c => string.Equals(c.Key, field, StringComparison.OrdinalIgnoreCase)))
                continue;
            return $"[{field}] is not a field of this data source.";
        }
        return null;
    }

    public async Task<IReadOnlyList<string>> GetDistinctValuesAsync(
        StudioReportDefinition definition, string field, StudioRunContextDto context,
        CancellationToken ct = default)
    {
        StudioSource source = Source(definition.SourceId);
        // A sensitive field yields an empty list for callers not allowed to see it. An unknown
        // field is not stopped here and is left to DistinctValues.
        if (source.Fields.TryGetValue(field, out StudioField? f) && f.Dto.Sensitive && !context.AllowSensitive)
            return Array.Empty<string>();

        var (from, to) = StudioEngine.ResolvePeriod(definition.Period, DateTime.Today);
        // The values come from the rows of the definition's whole period, loaded the same way as
        // for a run.
        IReadOnlyList<object> rows = await source.Load(new StudioLoadContext(_db, from, to, context.Language, ct, definition));
        return StudioEngine.DistinctValues(source, rows, field);
    }

    // ---- designs -----------------------------------------------------

    public async Task<IReadOnlyList<StudioDesignSummaryDto>> ListDesignsAsync(CancellationToken ct = default)
    {
        // All designs are read and then sorted in memory, because ordering by a culture-aware
        // StringComparer cannot be translated into the database query.
        List<ReportStudioDesign> all = await _db.ReportStudioDesigns.AsNoTracking()
            .ToListAsync(ct);
        // Favorites come first, then designs by folder, with unfiled designs (a null folder counts
        // as empty) ahead of named folders, then by name ignoring case in the current culture. The
        // date shown falls back to the creation time when a design was never modified.
        return all
            .OrderByDescending(d => d.IsFavorite)
            .ThenBy(d => d.Folder ?? "")
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => new StudioDesignSummaryDto(
            d.Id, d.Name, d.Folder, d.Description, d.SourceId, d.IsFavorite,
            d.CurrentVersion, d.ModifiedAt ?? d.CreatedAt)).ToList();
    }

    public async Task<StudioDesignDto?> GetDesignAsync(int id, CancellationToken ct = default)
    {
        ReportStudioDesign? design = await _db.ReportStudioDesigns.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (design == null) return null;

        string? json = await _db.ReportStudioDesignVersions.AsNoTracking()
            .Where(v => v.ReportStudioDesignId == id && v.Version == design.CurrentVersion)
            .Select(v => v.DefinitionJson).FirstOrDefaultAsync(ct);
        // A design whose current version row is missing is reported as not found, the same as a
        // missing design.
        if (json == null) return null;

        var definition = ReportStudioFiles.Deserialize(json);
        return new StudioDesignDto(design.Id, design.Name, design.Folder,
            design.IsFavorite, design.CurrentVersion, definition);
    }

    public async Task<int> SaveDesignAsync(int? id, string name, string? folder,
        StudioReportDefinition definition, CancellationToken ct = default)
    {
        // The name and folder are trimmed before their limits are checked, so surrounding spaces
        // do not count. A blank folder is stored as null.
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Give the report a name.");
        if (name.Length > 150)
            throw new InvalidOperationException("A report name can be at most 150 characters.");
        folder = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
        if (folder?.Length > 100)
            throw new InvalidOperationException("A folder name can be at most 100 characters.");

        // The definition names its source, so an unknown one cannot be
        // stored.
        if (definition.SourceId == "pack")
        {
            // A combined report is stored under the id "pack", which is not a source, so each
            // section's source is checked instead. Any unknown source throws, and nothing is
            // saved.
            if (definition.Pack == null)
                throw new InvalidOperationException("A combined report needs its list of reports.");
            foreach (StudioPackSection section in definition.Pack.Sections)
                Source(section.Definition.SourceId);
        }
        else
        {
            Source(definition.SourceId);
        }

        // The definition's name and the design's name are one thing.
        definition.Name = name;
        // Serialized after the name is set, so the stored JSON carries the design's name. The size
        // check runs before anything touches the database.
        string json = ReportStudioFiles.Serialize(definition);
        if (json.Length > MaxDefinitionLength)
            throw new InvalidOperationException("The report is too large to save.");

        ReportStudioDesign design;
        // An existing design is loaded with tracking so that the changes below are saved to it.
        if (id is { } existing)
        {
            design = await _db.ReportStudioDesigns.FirstOrDefaultAsync(d => d.Id == existing, ct)
                ?? throw new InvalidOperationException(
                    "That report no longer exists - it may have been deleted.");
        }
        else
        {
            design = new ReportStudioDesign();
            _db.ReportStudioDesigns.Add(design);
        }

        design.Name = name;
        design.Folder = folder;
        // A description longer than 500 characters is cut to its first 500.
        design.Description = definition.Description is { Length: > 500 } d ? d[..500] : definition.Description;
        design.SourceId = definition.SourceId;
        // The version increase and the new version row commit together, so a failure between them
        // leaves neither in place.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The new version number is one past the current one; for example, 4 becomes 5.
        design.CurrentVersion++;
        // This save gives a new design its Id, which the version row below needs.
        await _db.SaveChangesAsync(ct);

        _db.ReportStudioDesignVersions.Add(new ReportStudioDesignVersion
        {
            ReportStudioDesignId = design.Id,
            Version = design.CurrentVersion,
            DefinitionJson = json,
            SavedAt = DateTime.UtcNow,
            SavedByUserId = _currentUser.UserId,
        });
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // History past the cap goes; the current version always stays.
        List<ReportStudioDesignVersion> stale = await _db.ReportStudioDesignVersions
            .Where(v => v.ReportStudioDesignId == design.Id && v.Version <= design.CurrentVersion - KeepVersions)
            .ToListAsync(ct);
        // Pruning runs after the commit, in its own save. With CurrentVersion 25 and KeepVersions
        // 20, versions up to 5 are removed and versions 6 to 25 remain, twenty in all.
        if (stale.Count > 0)
        {
            _db.ReportStudioDesignVersions.RemoveRange(stale);
            await _db.SaveChangesAsync(ct);
        }

        return design.Id;
    }

    public async Task DeleteDesignAsync(int id, CancellationToken ct = default)
    {
        ReportStudioDesign? design = await _db.ReportStudioDesigns
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // Deleting an id that does not exist does nothing rather than raising an error.
        if (design == null) return;
        _db.ReportStudioDesigns.Remove(design);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetFavoriteAsync(int id, bool favorite, CancellationToken ct = default)
    {
        // Unlike delete, a missing design here throws, so the caller can tell the user.
        ReportStudioDesign design = await _db.ReportStudioDesigns
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException(
                "That report no longer exists - it may have been deleted.");
        design.IsFavorite = favorite;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<StudioDesignVersionDto>> GetHistoryAsync(int id, CancellationToken ct = default)
    {
        // Newest first. Only the version number, time and user are projected, so the JSON is never
        // read.
        var rows = await _db.ReportStudioDesignVersions
            .AsNoTracking()
            .Where(v => v.ReportStudioDesignId == id)
            .OrderByDescending(v => v.Version)
            .Select(v => new { v.Version, v.SavedAt, v.SavedByUserId })
            .ToListAsync(ct);

        // A version without a user shows no name.
        var userIds = rows.Where(v => v.SavedByUserId.HasValue).Select(v => v.SavedByUserId!.Value)
            .Distinct().ToList();
        // Query filters are bypassed so that names still resolve for users the context would
        // otherwise hide. Users that are not found show no name.
        Dictionary<int, string> names = await _db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // SavedAt is written as UTC, so it is converted to local time for display.
        return rows.Select(v => new StudioDesignVersionDto(v.Version, v.SavedAt.ToLocalTime(),
            v.SavedByUserId.HasValue && names.TryGetValue(v.SavedByUserId.Value, out string? n) ? n : null)).ToList();
    }

    /// <summary>
    /// Restoring version 3 of a design that is at version 10 writes version 11 with version 3's
    /// definition, renamed to the design's current name.
    /// </summary>
    public async Task RestoreVersionAsync(int id, int version, CancellationToken ct = default)
    {
        // Read without tracking. SaveDesignAsync loads the design again with tracking, and this
        // copy only supplies the current name and folder.
        ReportStudioDesign design = await _db.ReportStudioDesigns.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new InvalidOperationException(
                "That report no longer exists - it may have been deleted.");

        // A version that has been pruned past the cap, or that never existed, throws with the
        // version number in the message.
        string old = await _db.ReportStudioDesignVersions.AsNoTracking()
            .Where(v => v.ReportStudioDesignId == id && v.Version == version)
            .Select(v => v.DefinitionJson).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException($"Version {version} is no longer in this report's history.");

        // Restoring is saving an old version as a new one, not rewriting
        // history: the person can see what they undid, and undo the undo.
        await SaveDesignAsync(id, design.Name, design.Folder,
            ReportStudioFiles.Deserialize(old), ct);
    }

    // ---- rendering ---------------------------------------------------

    public byte[] RenderPdf(StudioResultDto result, StudioPage page, StudioPrintRequestDto request)
        => StudioPdfRenderer.Render(result, page, request);

    /// <summary>
    /// The renderers take an already computed result and return the file's bytes; nothing is loaded
    /// from the database.
    /// </summary>
    public byte[] RenderXlsx(StudioResultDto result, StudioPrintRequestDto request)
        => StudioXlsxWriter.Write(result, request);

    /// <summary>
    /// The pack variants render several section results into one file, and newPagePerSection is
    /// passed through to the PDF renderer.
    /// </summary>
    public byte[] RenderPackPdf(IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPage page, StudioPrintRequestDto request, bool newPagePerSection)
        => StudioPdfRenderer.RenderPack(sections, page, request, newPagePerSection);

    public byte[] RenderPackXlsx(IReadOnlyList<StudioPackSectionResultDto> sections,
        StudioPrintRequestDto request)
        => StudioXlsxWriter.WritePack(sections, request);
}
