/*
 * Stores paper-form templates (a name, a process type, flags and a JSON design) through the EF
 * Core context, and serves the field keys each process type accepts from a static table.
 * EnsureDefaultTemplatesAsync seeds one built-in template per process type; each is inserted when
 * missing and its design rebuilt when IsValidDesignJson rejects the stored one. SaveTemplateAsync
 * checks the name and design, checks each block's HostFieldKey against the same static table that
 * GetAvailableFieldKeys serves, then inserts or updates and reloads the row through
 * GetTemplateByIdAsync. Every method shares the one injected context, so each call saves only
 * through it.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>Persists paper-form designs.</summary>
public class PaperFormService : IPaperFormService
{
    private readonly RetailPosDbContext _db;

    public PaperFormService(RetailPosDbContext db) => _db = db;

    /// <summary>
    /// Hard-coded host-known fields per surface — the designer's palette has no other way to know
    /// which HostFieldKeys are valid.
    /// </summary>
    private static readonly Dictionary<string, AvailableFieldKeyDto[]> KnownFieldKeys = new()
    {
        ["TankDip"] =
        [
            new("TankDip", "DipValue", "Dip Reading (Liters)", "NumericDigitGrid"),
            new("TankDip", "DipReadingMm", "Dip Stick Reading (mm)", "NumericDigitGrid"),
            new("TankDip", "WaterLevel", "Water Level (mm)", "NumericDigitGrid"),
        ],
        ["NozzleReading"] =
        [
            new("NozzleReading", "ClosingReading", "Closing Meter Reading", "NumericDigitGrid"),
        ],
        ["CreditSlip"] =
        [
            new("CreditSlip", "Date", "Date", "DateGrid"),
            new("CreditSlip", "VehicleNo", "Vehicle No. (digits only)", "NumericDigitGrid"),
            new("CreditSlip", "FuelType", "Fuel Type", "ChoiceGrid"),
            new("CreditSlip", "Liters", "Liters", "NumericDigitGrid"),
            new("CreditSlip", "Amount", "Amount (Rs.)", "NumericDigitGrid"),
        ],
    };

    /// <summary>
    /// The lookup uses the dictionary's default ordinal, case-sensitive comparison, so "tankdip" or
    /// an unknown type yields an empty list rather than an error.
    /// </summary>
    public IReadOnlyList<AvailableFieldKeyDto> GetAvailableFieldKeys(string processType)
        => KnownFieldKeys.TryGetValue(processType, out var keys) ? keys : [];

    // ------------------------------------------------------------------- seed defaults

    /// <inheritdoc />
    public async Task EnsureDefaultTemplatesAsync(CancellationToken ct = default)
    {
        // "Tank Dip Reading Sheet" — three numeric boxes (HostFieldKey "DipValue" is the main reading).
        await EnsureBuiltInTemplateAsync("Tank Dip Reading Sheet", "TankDip", BuildDefaultTankDipDesignJson, ct);

        // "Nozzle Reading Sheet" — one numeric box for the Closing Meter Reading (HostFieldKey "ClosingReading").
        await EnsureBuiltInTemplateAsync("Nozzle Reading Sheet", "NozzleReading", BuildDefaultNozzleReadingDesignJson, ct);

        // "Credit Slip" — HostFieldKeys "Date" / "VehicleNo" / "FuelType" / "Liters" / "Amount".
        await EnsureBuiltInTemplateAsync("Credit Slip", "CreditSlip", BuildDefaultCreditSlipDesignJson, ct);
    }

    /// <summary>
    /// Matches the built-in row by process type and IsBuiltIn, not by name, so a built-in row with
    /// a different name still counts as existing and no second row is added.
    /// </summary>
    private async Task EnsureBuiltInTemplateAsync(string name, string processType, Func<string> buildDesignJson, CancellationToken ct)
    {
        var existing = await _db.PaperFormTemplates
            .FirstOrDefaultAsync(t => t.ProcessType == processType && t.IsBuiltIn, ct);
        // The builder runs only on insert or re-seed, so an intact stored design keeps its block
        // Keys across startups.
        if (existing is null)
        {
            _db.PaperFormTemplates.Add(new PaperFormTemplate
            {
                Name = name,
                ProcessType = processType,
                IsActive = true,
                IsBuiltIn = true,
                DesignJson = buildDesignJson(),
            });
            await _db.SaveChangesAsync(ct);
            return;
        }

        // Re-seed a built-in row whose stored design can't be parsed or has a non-numeric block Type —
        // built-in rows aren't editable, so this is the only way a fix can reach an existing install.
        if (!IsValidDesignJson(existing.DesignJson))
        {
            // Replaces the whole design, so every block gets a fresh Key from the builder.
            existing.DesignJson = buildDesignJson();
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Returns false for JSON that does not parse, for any block whose Type is present but not a
    /// JSON number, and for shapes the enumeration can't walk; a design with neither Pages nor
    /// Blocks passes.
    /// </summary>
    private static bool IsValidDesignJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var blockSets = new List<JsonElement>();
            // When Pages is present, only each page's Blocks are checked and a root-level Blocks
            // array is ignored; a page without Blocks adds nothing.
            if (root.TryGetProperty("Pages", out var pages))
            {
                // If Pages is not an array, EnumerateArray throws and the catch below turns that
                // into false.
                foreach (var page in pages.EnumerateArray())
                    if (page.TryGetProperty("Blocks", out var pageBlocks)) blockSets.Add(pageBlocks);
            }
            else if (root.TryGetProperty("Blocks", out var blocks))
            {
                blockSets.Add(blocks);
            }

            foreach (var set in blockSets)
            foreach (var row in set.EnumerateArray())
            {
                // A block with no Type passes; {"Type":1} passes while {"Type":"NumericDigitGrid"}
                // returns false and triggers a re-seed.
                if (row.TryGetProperty("Type", out var typeElement) && typeElement.ValueKind != JsonValueKind.Number)
                    return false;
            }
            return true;
        }
        catch
        {
            // Parse errors, including an empty string, and non-array Pages or Blocks all land here
            // as an invalid design.
            return false;
        }
    }

    /// <summary>
    /// "Tank Dip Reading Sheet": numeric boxes for the dip reading in liters, the dip stick reading
    /// and the water level.
    /// </summary>
    private static string BuildDefaultTankDipDesignJson()
    {
        // Serialized as-is, so the anonymous members' names and order become the stored JSON
        // property names, including "super" and the lowercase x, y, w and h.
        var payload = new
        {
            Name = "Tank Dip Reading Sheet",
            WidthMm = 210.0,
            LengthMm = 297.0,
            Blocks = new object[]
            {
                new
                {
                    // The "N" format gives 32 hex digits with no hyphens; each build makes new
                    // keys, so two builds of the same sheet never share block Keys.
                    Key = Guid.NewGuid().ToString("N"),
                    super = "Dip Reading (Liters)",
                    Type = 1,
                    x = 20.0,
                    y = 30.0,
                    w = 60.0,
                    h = 24.0,
                    Digits = 5,
                    DecimalPlaces = 0,
                    Choices = Array.Empty<string>(),
                    Required = true,
                    HostFieldKey = "DipValue",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"),
                    super = "Dip Stick Reading (mm)",
                    Type = 1,
                    x = 20.0,
                    y = 65.0,
                    w = 60.0,
                    h = 24.0,
                    Digits = 4,
                    DecimalPlaces = 0,
                    Choices = Array.Empty<string>(),
                    Required = false,
                    HostFieldKey = "DipReadingMm",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"),
                    super = "Water Level (mm)",
                    Type = 1,
                    x = 20.0,
                    y = 100.0,
                    w = 60.0,
                    h = 24.0,
                    Digits = 3,
                    DecimalPlaces = 0,
                    Choices = Array.Empty<string>(),
                    Required = false,
                    HostFieldKey = "WaterLevel",
                },
            },
        };
        // Type is written as a JSON number here, which is what IsValidDesignJson requires for the
        // row to stay unchanged on later startups.
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// "Nozzle Reading Sheet": one numeric "Closing Meter Reading" box.
    /// </summary>
    private static string BuildDefaultNozzleReadingDesignJson()
    {
        var payload = new
        {
            Name = "Nozzle Reading Sheet",
            WidthMm = 210.0,
            LengthMm = 297.0,
            Blocks = new object[]
            {
                new
                {
                    // Digits = 6 with DecimalPlaces = 2 on this single block, the only place in
                    // the nozzle sheet where a decimal part is set.
                    Key = Guid.NewGuid().ToString("N"),
                    super = "Closing Meter Reading",
                    Type = 1,
                    x = 20.0,
                    y = 30.0,
                    w = 70.0,
                    h = 24.0,
                    Digits = 6,
                    DecimalPlaces = 2,
                    Choices = Array.Empty<string>(),
                    Required = true,
                    HostFieldKey = "ClosingReading",
                },
            },
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// "Credit Slip": date, vehicle number, fuel type, liters, and amount. All but the vehicle number
    /// are marked Required by default.
    /// </summary>
    private static string BuildDefaultCreditSlipDesignJson()
    {
        // Every HostFieldKey used below must appear in the CreditSlip entry of KnownFieldKeys, or
        // saving this design through SaveTemplateAsync would throw.
        var payload = new
        {
            Name = "Credit Slip",
            WidthMm = 210.0,
            LengthMm = 297.0,
            Blocks = new object[]
            {
                new
                {
                    // The Type values here are 2, 1 and 3 across blocks, all JSON numbers, so this
                    // design passes IsValidDesignJson.
                    Key = Guid.NewGuid().ToString("N"), super = "Date",
                    Type = 2, // DateGrid
                    x = 20.0, y = 25.0, w = 65.0, h = 24.0, Digits = 4, DecimalPlaces = 0,
                    Choices = Array.Empty<string>(), Required = true, HostFieldKey = "Date",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"), super = "Vehicle No.",
                    Type = 1, // NumericDigitGrid
                    x = 20.0, y = 95.0, w = 55.0, h = 24.0, Digits = 5, DecimalPlaces = 0,
                    Choices = Array.Empty<string>(), Required = false, HostFieldKey = "VehicleNo",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"), super = "Fuel Type",
                    Type = 3, // ChoiceGrid
                    x = 20.0, y = 165.0, w = 90.0, h = 20.0, Digits = 4, DecimalPlaces = 0,
                    Choices = new[] { "Petrol", "Diesel", "HiOctane" }, Required = true, HostFieldKey = "FuelType",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"), super = "Liters",
                    Type = 1, // NumericDigitGrid
                    x = 20.0, y = 200.0, w = 55.0, h = 24.0, Digits = 4, DecimalPlaces = 2,
                    Choices = Array.Empty<string>(), Required = true, HostFieldKey = "Liters",
                },
                new
                {
                    Key = Guid.NewGuid().ToString("N"), super = "Amount (Rs.)",
                    Type = 1, // NumericDigitGrid
                    x = 90.0, y = 200.0, w = 65.0, h = 24.0, Digits = 6, DecimalPlaces = 0,
                    Choices = Array.Empty<string>(), Required = true, HostFieldKey = "Amount",
                },
            },
        };
        return JsonSerializer.Serialize(payload);
    }

    // ------------------------------------------------------------------- CRUD

    public async Task<IReadOnlyList<PaperFormTemplateListItemDto>> GetTemplatesAsync(CancellationToken ct = default)
        => await _db.PaperFormTemplates
            .AsNoTracking()
            .OrderBy(t => t.Name)
            .Select(t => new PaperFormTemplateListItemDto(t.Id, t.Name, t.ProcessType, t.IsActive, t.IsBuiltIn))
            .ToListAsync(ct);

    public async Task<PaperFormTemplateResultDto?> GetTemplateByIdAsync(int id, CancellationToken ct = default)
    {
        // Read without tracking, so the returned DTO reflects the stored row and later edits to it
        // are not saved by the context.
        var t = await _db.PaperFormTemplates.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return t is null
            ? null
            : new PaperFormTemplateResultDto(t.Id, t.Name, t.ProcessType, t.IsActive, t.IsBuiltIn, t.DesignJson);
    }

    public async Task<PaperFormTemplateResultDto> SaveTemplateAsync(SavePaperFormTemplateDto dto, CancellationToken ct = default)
    {
        // Name and design are checked before any database access, so a blank value fails without
        // touching the store.
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new InvalidOperationException("Give this form a name.");
        if (string.IsNullOrWhiteSpace(dto.DesignJson))
            throw new InvalidOperationException("This form has no design yet.");

        // Reject unknown HostFieldKeys at save time rather than failing later, far from the design
        // that introduced the typo.
        ValidateHostFieldKeys(dto.DesignJson, dto.ProcessType);

        PaperFormTemplate template;
        // A null Id creates a new row; a non-null Id that matches no row throws instead of
        // inserting.
        if (dto.Id is { } id)
        {
            template = await _db.PaperFormTemplates.FirstOrDefaultAsync(t => t.Id == id, ct)
                       ?? throw new InvalidOperationException("Form template not found.");
            // Only Name and DesignJson change on an existing row; ProcessType, IsActive and
            // IsBuiltIn keep their stored values.
            template.Name = dto.Name;
        }
        else
        {
            // New rows start active and never built-in, so only the seeding path creates built-in
            // rows.
            template = new PaperFormTemplate { ProcessType = dto.ProcessType, IsActive = true, IsBuiltIn = false, Name = dto.Name };
            _db.PaperFormTemplates.Add(template);
        }
        template.DesignJson = dto.DesignJson;
        await _db.SaveChangesAsync(ct);

        // For a new row, EF Core fills template.Id with the database-generated key during
        // SaveChangesAsync, which this reload by id depends on.
        return await GetTemplateByIdAsync(template.Id, ct)
               ?? throw new InvalidOperationException("Template could not be reloaded after saving.");
    }

    /// <summary>
    /// Keys are compared with the HashSet's default ordinal, case-sensitive comparison, so
    /// "dipvalue" is rejected for TankDip; for an unknown process type the set is empty and any
    /// non-blank key throws.
    /// </summary>
    private static void ValidateHostFieldKeys(string designJson, string processType)
    {
        var knownKeys = KnownFieldKeys.TryGetValue(processType, out var keys)
            ? keys.Select(k => k.FieldKey).ToHashSet()
            : [];

        // Malformed JSON throws here and propagates to the SaveTemplateAsync caller, since nothing
        // catches it.
        using var doc = JsonDocument.Parse(designJson);
        // Only the root-level Blocks array is inspected; a design with no root Blocks passes
        // without any key check.
        if (!doc.RootElement.TryGetProperty("Blocks", out var blocks)) return;

        foreach (var block in blocks.EnumerateArray())
        {
            // Blocks without a HostFieldKey, or with a non-string one such as a number or null,
            // are skipped rather than rejected.
            if (!block.TryGetProperty("HostFieldKey", out var keyElement) || keyElement.ValueKind != JsonValueKind.String)
                continue;
            var key = keyElement.GetString();
            // Empty or whitespace keys are allowed, so a block can leave its host field unset.
            if (!string.IsNullOrWhiteSpace(key) && !knownKeys.Contains(key))
                throw new InvalidOperationException($"'{key}' isn't a recognized field for {processType}.");
        }
    }

    /// <summary>
    /// Works on built-in and user rows alike, and throws when no row has the given id.
    /// </summary>
    public async Task SetTemplateActiveAsync(int id, bool isActive, CancellationToken ct = default)
    {
        var t = await _db.PaperFormTemplates.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("Form template not found.");
        // Only the flag changes; the design and name are left as stored.
        t.IsActive = isActive;
        await _db.SaveChangesAsync(ct);
    }
}
