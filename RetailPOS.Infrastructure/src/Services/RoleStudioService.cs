/*
 * Manages a tree of roles and their per-module permission rows through the EF Core context. Most
 * public methods start with LoadAsync, which supplies the caller, the role tree and the build
 * right, and then pass that context to the Require helpers before reading or writing. For a
 * restricted caller, reads are limited by VisibleIds to the caller's own role and the roles below
 * it, with hidden names left out. Writes keep a ceiling rule: grants that are copied, moved or
 * imported are clamped through RoleCeiling to what the parent role holds, and a move is simulated
 * top down before anything is written. History is rebuilt from audit log rows for Role and
 * Permission records by parsing their JSON values.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Interceptors;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Builds and reads the role tree: names, reporting lines, grants copied and
/// clamped to the role above, templates and the change history.
/// </summary>
public class RoleStudioService : IRoleStudioService
{
    /// <summary>
    /// Longest name ValidNameAsync accepts, counted after trimming.
    /// </summary>
    public const int MaxNameLength = 50;

    private readonly RetailPosDbContext _db;
    /// <summary>
    /// May be null; it is passed as is to RoleRank.ResolveAsync, which works out the actor.
    /// </summary>
    private readonly ICurrentUserAccessor? _currentUser;

    // Permission columns as written in the audit log, and the word shown for each.
    private static readonly (string Key, string Char)[] FlagWords =
    {
        ("CanView", "View"),
        ("CanAdd", "Add"),
        ("CanEdit", "Edit"),
        ("CanDelete", "Delete"),
        ("CanApprove", "Approve"),
        ("CanPrint", "Print"),
        ("CanExport", "Export"),
        ("FullAccess", "FullAccess"),
    };

    public RoleStudioService(RetailPosDbContext db, ICurrentUserAccessor? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
    }

    // ===== Who the login is — read once per call, not once per active role =====

    private sealed record Context(RoleActor Actor, RoleHierarchy Tree, bool MayBuild);

    /// <summary>
    /// The three lookups run in this order because MayBuildAsync needs the resolved actor. The
    /// resulting record is handed to the static check helpers, so none of them touches the
    /// database.
    /// </summary>
    private async Task<Context> LoadAsync(CancellationToken ct)
    {
        var actor = await RoleRank.ResolveAsync(_db, _currentUser, ct);
        var tree = await RoleRank.LoadTreeAsync(_db, ct);
        return new Context(actor, tree, await RoleRank.MayBuildAsync(_db, actor, ct));
    }

    /// <summary>
    /// Looks the name up in the already loaded tree; an id that is not in the tree passes a null
    /// name to RoleRules.
    /// </summary>
    private static bool IsHidden(RoleHierarchy tree, int id) => RoleRules.IsHiddenFromLists(tree.Get(id)?.Name);

    /// <summary>
    /// The order of the cases matters. An unrestricted actor sees every role that is not hidden. A
    /// restricted actor without a role sees nothing. While the tree is not built, everyone sees all
    /// roles that are not hidden. Otherwise only the actor's role and its descendants are kept.
    /// Example: an actor on role 4 with descendants 7 and 9 gets {4, 7, 9}, minus any hidden ones.
    /// </summary>
    private static List<int> VisibleIds(Context c)
    {
        var all = c.Tree.Nodes.Where(n => !RoleRules.IsHiddenFromLists(n.Name)).Select(n => n.Id);
        if (c.Actor.Unrestricted) return all.ToList();
        // An empty list makes every query below that filters on it return nothing.
        if (c.Actor.RoleId is not { } mine) return new();
        if (!c.Tree.IsBuilt) return all.ToList();
        var keep = c.Tree.DescendantsOf(mine).ToHashSet();
        keep.Add(mine);
        return all.Where(keep.Contains).ToList();
    }

    private static void RequireBuild(Context c)
    {
        if (!c.MayBuild) throw new InvalidOperationException("Only a vendor login can create, rename, move or delete roles.");
    }

    /// <summary>
    /// Hidden roles are reported as missing, the same as ids absent from the tree, rather than as
    /// forbidden.
    /// </summary>
    private static void RequireManage(Context c, int roleId)
    {
        if (!c.Tree.Contains(roleId) || IsHidden(c.Tree, roleId)) throw new KeyNotFoundException("That role no longer exists.");
        if (!RoleRank.MayManage(c.Actor, c.Tree, roleId)) throw new InvalidOperationException("You can only change roles below your own.");
    }

    /// <summary>
    /// A null parent means the top level; only the existence check is skipped for it, and
    /// MayPlaceUnder still decides.
    /// </summary>
    private static void RequirePlaceUnder(Context c, int? parentId)
    {
        if (parentId is { } p && (!c.Tree.Contains(p) || IsHidden(c.Tree, p)))
            throw new KeyNotFoundException("The role above no longer exists.");
        if (!RoleRank.MayPlaceUnder(c.Actor, c.Tree, parentId)) throw new InvalidOperationException("You can only place roles below your own.");
    }

    /// <summary>
    /// Returns the trimmed name. Uniqueness is checked in memory against every other role name,
    /// trimmed and compared case-insensitively, so " manager " clashes with "Manager". exceptRoleId
    /// keeps a role being renamed from clashing with itself.
    /// </summary>
    private async Task<string> ValidNameAsync(string? name, int? exceptRoleId, CancellationToken ct)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0) throw new InvalidOperationException("Give the role a name.");
        if (n.Length > MaxNameLength) throw new InvalidOperationException($"A role name can be at most {MaxNameLength} characters.");
        if (string.Equals(n, "Super Admin", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("That name is reserved.");
        var taken = await _db.Roles.AsNoTracking()
            .Where(r => exceptRoleId == null || r.Id != exceptRoleId)
            .Select(r => r.Name).ToListAsync(ct);
        if (taken.Any(x => string.Equals(x.Trim(), n, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"There is already a role called \"{n}\".");
        return n;
    }

    /// <summary>
    /// Accepts only #RRGGBB or #RRGGBBAA and returns it upper-cased, so " #a1b2c3 " becomes
    /// "#A1B2C3". A blank value, a three-digit shorthand or any other form becomes null rather than
    /// an error.
    /// </summary>
    private static string? ValidColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var h = hex.Trim();
        return Regex.IsMatch(h, "^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$") ? h.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Blank gives null; otherwise the trimmed key is cut to at most 40 characters.
    /// </summary>
    private static string? ValidIcon(string? key)
        => string.IsNullOrWhiteSpace(key) ? null : key.Trim()[..Math.Min(key.Trim().Length, 40)];

    // ===== Reading =====

    public async Task<RoleTreeDto> GetTreeAsync(CancellationToken ct = default)
    {
        // The tree is read once and reused to work out parents, visibility and the CanManage flag
        // for every node.
        var c = await LoadAsync(ct);
        var visible = VisibleIds(c);

        var roles = await _db.Roles.AsNoTracking()
            .Where(r => visible.Contains(r.Id)).ToListAsync(ct);

        // Only role id and active state are loaded, and both member counts per role are taken from
        // this one list in memory.
        var membersRaw = await _db.Users.AsNoTracking().Where(u => visible.Contains(u.RoleId))
            .Select(u => new { u.RoleId, u.IsActive }).ToListAsync(ct);

        // The parents' grants are loaded too, to flag a role that holds more
        // than the role above it.
        var pids = visible.Concat(visible.Select(id => c.Tree.ParentOf(id)).OfType<int>()).Distinct();
        // Grants are read without tracking. Every id asked for gets an entry, so a role whose
        // parent exists always finds a map, possibly empty.
        var rowsByRole = await RowsByRoleAsync(pids, false, ct);

        var nodes = new List<RoleTreeNodeDto>();
        foreach (var r in roles)
        {
            var pid = c.Tree.ParentOf(r.Id);
            var parentId = pid is { } p && visible.Contains(p) ? p : (int?)null;   // a hidden parent reads as a root
            // A role with no permission rows gets an empty map, giving it a grant count of 0 and
            // no overflow.
            var rows = rowsByRole.TryGetValue(r.Id, out var mine) ? mine : new Dictionary<PermissionModule, Permission>();
            Dictionary<PermissionModule, Permission>? parentRows = null;
            var above = pid is { } p2 && rowsByRole.TryGetValue(p2, out parentRows);
            // Over is true when any module's flags do not fit the parent's flags for that module;
            // a module the parent has no row for is compared against a missing row.
            var over = above && rows.Any(kv => !RoleCeiling.Fits(RoleCeiling.Flags.Of(kv.Value), RoleCeiling.Flags.Of(parentRows!.GetValueOrDefault(kv.Key))));
            // The grant count counts modules with at least one flag set. CanManage is false for
            // the actor's own role even when MayManage would allow it, and the last argument marks
            // that role.
            nodes.Add(new RoleTreeNodeDto(r.Id, r.Name, r.Description, r.IsSystemRole, parentId, r.SortOrder,
                r.ColorHex, r.IconKey,
                membersRaw.Count(u => u.RoleId == r.Id && u.IsActive),
                membersRaw.Count(u => u.RoleId == r.Id && !u.IsActive),
                rows.Values.Count(p => RoleCeiling.Flags.Of(p).Any),
                over,
                CanManage: RoleRank.MayManage(c.Actor, c.Tree, r.Id) && r.Id != c.Actor.RoleId,
                r.Id == c.Actor.RoleId));
        }

        // Only a stored value of "true", in any letter case, turns this on; a missing setting
        // reads as false.
        var ownerMay = string.Equals(await _db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == "Roles.OwnerMayBuild").Select(s => s.Value).FirstOrDefaultAsync(ct),
            "true", StringComparison.OrdinalIgnoreCase);

        return new RoleTreeDto(nodes, c.Actor.Unrestricted, c.MayBuild, ownerMay);
    }

    /// <summary>
    /// Returns the raw rows of the visible roles, with each module given as its enum name; no
    /// ceiling or RoleRules check is applied here.
    /// </summary>
    public async Task<IReadOnlyList<PermissionRowDto>> GetMatrixAsync(CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        var visible = VisibleIds(c);

        return await _db.Permissions.AsNoTracking()
            .Where(p => visible.Contains(p.RoleId))
            .Select(p => new PermissionRowDto(p.Id, p.RoleId, p.Module.ToString(),
                p.CanView, p.CanAdd, p.CanEdit, p.CanDelete, p.CanApprove, p.CanPrint, p.CanExport, p.FullAccess))
            .ToListAsync(ct);
    }

    // ===== Who can — the reverse map of the matrix =====

    public async Task<IReadOnlyList<WhoCanRowDto>> WhoCanAsync(string module, string action, CancellationToken ct = default)
    {
        // Module names are matched case-sensitively, and an unknown one returns an empty list
        // before any database work.
        if (!Enum.TryParse<PermissionModule>(module, out var m)) return Array.Empty<WhoCanRowDto>();
        var c = await LoadAsync(ct);
        var visible = VisibleIds(c);

        // Flag filtering runs in memory after loading, because Holds and RoleRules.MayHold are
        // plain C#. Each row is tested on its Expanded flags, and rows whose role may not hold the
        // module under RoleRules are dropped.
        var holders = (await _db.Permissions.AsNoTracking()
                .Where(p => visible.Contains(p.RoleId) && p.Module == m)
                .ToListAsync(ct))
            .Where(p => Holds(RoleCeiling.Flags.Of(p).Expanded, action))
            .Where(p => RoleRules.MayHold(c.Tree.Get(p.RoleId)?.Name, m))
            .Select(p => p.RoleId).ToHashSet();

        var roles = await _db.Roles.AsNoTracking().Where(r => holders.Contains(r.Id)).ToListAsync(ct);
        // Maps each role to its position in chart order; roles missing from it sort last through
        // int.MaxValue.
        var order = c.Tree.InChartOrder().Select((n, i) => (n.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Only active users are listed, sorted by full name. The username stands in when the full
        // name is blank.
        var users = await _db.Users.AsNoTracking().Where(u => holders.Contains(u.RoleId) && u.IsActive)
            .OrderBy(u => u.FullName).Select(u => new { u.RoleId, u.FullName, u.Username }).ToListAsync(ct);

        return roles.OrderBy(r => order.GetValueOrDefault(r.Id, int.MaxValue))
            .Select(r => new WhoCanRowDto(r.Id, r.Name, r.ColorHex,
                users.Where(u => u.RoleId == r.Id).Select(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName).ToList()))
            .ToList();
    }

    /// <summary>
    /// Action names are matched exactly; any other string, including an empty one, asks whether at
    /// least one flag is set.
    /// </summary>
    private static bool Holds(RoleCeiling.Flags f, string action) => action switch
    {
        "View" => f.View, "Add" => f.Add, "Edit" => f.Edit, "Delete" => f.Delete,
        "Approve" => f.Approve, "Print" => f.Print, "Export" => f.Export, "FullAccess" => f.Full,
        _ => f.Any,
    };

    /// <summary>
    /// Take is clamped to 1..1000 only to size the query, at four times that many rows. The loop
    /// stops once the result reaches take, and that check runs after an add, so a take of 0 still
    /// returns one entry when any row survives the filters.
    /// </summary>
    public async Task<IReadOnlyList<RoleHistoryEntryDto>> GetHistoryAsync(int? roleId, int take = 200, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        var visible = VisibleIds(c).ToHashSet();

        // Pull a little more than asked for: the filter below can drop rows.
        var entries = await _db.AuditLogEntries.AsNoTracking()
            .Where(e => e.RecordType == "Role" || e.RecordType == "Permission")
            .OrderByDescending(e => e.Timestamp).ThenByDescending(e => e.Id)
            .Take(Math.Clamp(take, 1, 1000) * 4)
            .ToListAsync(ct);

        // Only positive user ids are looked up. A stamp of -1 is shown as the vendor below, and
        // null or unknown ids give no name.
        var userIds = entries.Select(e => e.UserId).OfType<int>().Where(i => i > 0).Distinct().ToList();
        // IgnoreQueryFilters lets names resolve even for users and roles that the context's global
        // filters would hide.
        var users = await _db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.FullName, u.Username })
            .ToDictionaryAsync(u => u.Id, u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName, ct);

        var roleNames = await _db.Roles.AsNoTracking().IgnoreQueryFilters()
            .Select(r => new { r.Id, r.Name }).ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        var result = new List<RoleHistoryEntryDto>();
        foreach (var e in entries)
        {
            // Blank or malformed JSON comes back as an empty map, so every field reads as missing.
            var oldV = Parse(e.OldValuesJson);
            var newV = Parse(e.NewValuesJson);

            int recordId;
            string change;
            string? module = null;
            string what;
            // Role entries use the audit record id directly. Permission entries take the role id
            // from the JSON.
            if (e.RecordType == "Role")
            {
                recordId = e.RecordId;
                change = e.Action switch
                {
                    AuditAction.Create => "RoleAdded",
                    AuditAction.Delete => "RoleDeleted",
                    _ => "RoleChanged",
                };
                what = DescribeRole(oldV, newV, roleNames, e.Action);
            }
            else
            {
                // New values are read first and old values second, so a delete, which has no new
                // values, still finds its role. The value is 0 when neither side holds a RoleId.
                recordId = GetInt(newV, "RoleId") ?? GetInt(oldV, "RoleId") ?? 0;
                change = "Permissions";
                var mod = GetInt(newV, "Module");
                // The module comes from the new values only and must be a defined enum number;
                // otherwise, as on a delete, it stays null.
                module = mod is { } m && Enum.IsDefined(typeof(PermissionModule), m)
                    ? ((PermissionModule)m).ToString() : null;
                what = DescribeFlags(oldV, newV, e.Action);
            }

            if (what.Length == 0) continue;   // saved with nothing behind it
            // The optional role filter is applied after the description, so the row budget counts
            // entries for other roles too.
            if (roleId is { } onlyIt && recordId != onlyIt) continue;
            // Entries for roles outside the visible set are dropped, except that an unrestricted
            // actor keeps every delete entry.
            if (!visible.Contains(recordId) && !(c.Actor.Unrestricted && e.Action == AuditAction.Delete)) continue;

            var stamp = e.UserId;
            // Example: stamp -1 gives "Vendor", stamp 12 gives that user's name if it was found,
            // and null or an unknown id gives null.
            var byWho = stamp is -1 ? "Vendor" : stamp is { } id && users.TryGetValue(id, out var n) ? n : null;

            // The stored timestamp is treated as UTC and converted to the process's local time
            // zone.
            result.Add(new RoleHistoryEntryDto(
                DateTime.SpecifyKind(e.Timestamp, DateTimeKind.Utc).ToLocalTime(),
                byWho, change, recordId, roleNames.GetValueOrDefault(recordId), module, what));

            if (result.Count >= take) break;
        }

        return result;
    }

    /// <summary>
    /// Because of the fallback, the Get helpers below never throw on bad audit JSON.
    /// </summary>
    private static Dictionary<string, JsonElement> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Only JSON numbers that fit an Int32 count; a string such as "5" gives null.
    /// </summary>
    private static int? GetInt(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Anything but JSON true, including a missing key, reads as false.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.True;

    private static string? GetString(Dictionary<string, JsonElement> d, string key)
        => d.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Example: old {CanView:true} and new {CanView:true, CanEdit:true} gives "+Edit"; turning View
    /// off and Print on gives "-View +Print". A delete is always "-*", whatever the values. No
    /// change gives an empty string, which the caller skips.
    /// </summary>
    private static string DescribeFlags(Dictionary<string, JsonElement> oldV, Dictionary<string, JsonElement> newV, AuditAction action)
    {
        if (action == AuditAction.Delete) return "-*";

        var parts = new List<string>();
        foreach (var (key, letter) in FlagWords)
        {
            var was = GetBool(oldV, key);
            var now = GetBool(newV, key);
            if (was != now) parts.Add((now ? "+" : "-") + letter);
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Example outputs: a create gives "name:Cashier|parent:Manager", a delete gives
    /// "name:Cashier", and an update gives parts such as
    /// "name:Clerk&gt;Cashier|parent:-&gt;Manager|colour". Here "-" means no parent, and a parent
    /// id with no known name prints as empty.
    /// </summary>
    private static string DescribeRole(Dictionary<string, JsonElement> oldV, Dictionary<string, JsonElement> newV, IReadOnlyDictionary<int, string> names, AuditAction action)
    {
        if (action == AuditAction.Create) return $"name:{GetString(newV, "Name")}" + (GetInt(newV, "ParentRoleId") is { } p ? $"|parent:{names.GetValueOrDefault(p)}" : "");
        if (action == AuditAction.Delete) return $"name:{GetString(oldV, "Name")}";

        var parts = new List<string>();
        if (GetString(oldV, "Name") != GetString(newV, "Name")) parts.Add($"name:{GetString(oldV, "Name")}>{GetString(newV, "Name")}");
        if (GetInt(oldV, "ParentRoleId") != GetInt(newV, "ParentRoleId"))
            parts.Add($"parent:{(GetInt(oldV, "ParentRoleId") is { } a ? names.GetValueOrDefault(a) : "-")}>{(GetInt(newV, "ParentRoleId") is { } b ? names.GetValueOrDefault(b) : "-")}");
        if (GetString(oldV, "Description") != GetString(newV, "Description")) parts.Add("description");
        if (GetString(oldV, "ColorHex") != GetString(newV, "ColorHex")) parts.Add("colour");
        if (GetString(oldV, "IconKey") != GetString(newV, "IconKey")) parts.Add("icon");
        return string.Join('|', parts);
    }

    // ===== Editing =====

    private int NextSortOrder(RoleHierarchy tree, int? parentId)
        => tree.ChildrenOf(parentId).Select(n => n.SortOrder).DefaultIfEmpty(-1).Max() + 1;

    /// <summary>
    /// Checks run before anything is written: build right, placement under the parent, then a
    /// unique name. New roles are never system roles and are appended after their future siblings.
    /// </summary>
    public async Task<int> CreateRoleAsync(CreateRoleDto dto, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        RequireBuild(c);
        RequirePlaceUnder(c, dto.ParentRoleId);
        var name = await ValidNameAsync(dto.Name, null, ct);

        var role = new Role
        {
            Name = name,
            Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description!.Trim(),
            ParentRoleId = dto.ParentRoleId,
            SortOrder = NextSortOrder(c.Tree, dto.ParentRoleId),
            ColorHex = ValidColor(dto.ColorHex),
            IconKey = ValidIcon(dto.IconKey),
            IsActive = true,
            IsSystemRole = false,   // system roles are seeded, never created here
        };
        // The copy source must be visible to the actor, and it is checked before the role is
        // added.
        if (dto.CopyFromRoleId is { } copyFrom && !VisibleIds(c).Contains(copyFrom)) throw new InvalidOperationException("You can only copy roles you can see.");
        _db.Roles.Add(role);
        // Saving here gives the role its generated Id, which the copied grant rows need.
        await _db.SaveChangesAsync(ct);

        // Grants copied from another role are trimmed to what the parent holds.
        if (dto.CopyFromRoleId is { } src)
            await CopyPermissionsAsync(src, role.Id, dto.ParentRoleId, ct);

        return role.Id;
    }

    /// <summary>
    /// With a parent, each source row is clamped to the parent's row for the same module. Example:
    /// a source holding View+Edit under a parent holding only View gives a View row. Rows left with
    /// no flag are not written. Without a parent, the source flags are copied unchanged.
    /// </summary>
    private async Task CopyPermissionsAsync(int fromRoleId, int toRoleId, int? parentId, CancellationToken ct)
    {
        var src = await _db.Permissions.AsNoTracking().Where(p => p.RoleId == fromRoleId).ToListAsync(ct);
        var parentRows = parentId is { } pid
            ? await _db.Permissions.AsNoTracking().Where(p => p.RoleId == pid).ToDictionaryAsync(p => p.Module, ct)
            : null;

        foreach (var p in src)
        {
            var f = RoleCeiling.Flags.Of(p);
            if (parentRows is not null) f = RoleCeiling.Clamp(f, RoleCeiling.Flags.Of(parentRows.GetValueOrDefault(p.Module)));
            if (!f.Any) continue;
            var row = new Permission { RoleId = toRoleId, Module = p.Module };
            f.WriteTo(row);
            _db.Permissions.Add(row);
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Inserts a new role between roleId and its parent. The new role takes the old parent and the
    /// lowered role's sort position, and it receives the lowered role's grants clamped to that
    /// parent. The lowered role then becomes its child at sort order 0.
    /// </summary>
    public async Task<int> InsertAboveAsync(int roleId, CreateRoleDto dto, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        RequireBuild(c);
        RequireManage(c, roleId);

        // The new role takes the reporting line; the one moved down keeps the
        // grants it already had.
        var parentId = c.Tree.ParentOf(roleId);
        // A restricted actor may not insert above a role whose parent is hidden; the helper on the
        // next line lets an unrestricted actor through in that case.
        if (parentId is { } loweredP && IsHidden(c.Tree, loweredP) && !c.Actor.Unrestricted)
            throw new InvalidOperationException("You can only place roles below your own.");
        RequirePlaceUnderOrHiddenTop(c, parentId);

        var name = await ValidNameAsync(dto.Name, null, ct);
        // Loaded with tracking, because its parent and sort order are changed further down.
        var target = await _db.Roles.FirstAsync(r => r.Id == roleId, ct);
        var role = new Role
        {
            Name = name,
            Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description!.Trim(),
            ParentRoleId = parentId,
            SortOrder = target.SortOrder,
            ColorHex = ValidColor(dto.ColorHex),
            IconKey = ValidIcon(dto.IconKey),
            IsActive = true,
            IsSystemRole = false,
        };
        _db.Roles.Add(role);
        await _db.SaveChangesAsync(ct);

        // The new role gets the lowered role's grants, trimmed to the parent;
        // then the lowered role moves under it.
        await CopyPermissionsAsync(roleId, role.Id, parentId, ct);

        // This happens after the copy, when the new role's Id is already saved; the lowered role's
        // own grants are left as they were.
        target.ParentRoleId = role.Id;
        target.SortOrder = 0;
        await _db.SaveChangesAsync(ct);

        return role.Id;
    }

    // An unrestricted login may place a role under a hidden parent.
    private static void RequirePlaceUnderOrHiddenTop(Context c, int? parentId)
    {
        // Every other case, including a visible or null parent, goes through the normal existence
        // and rank checks.
        if (parentId is { } p && IsHidden(c.Tree, p) && c.Actor.Unrestricted) return;
        RequirePlaceUnder(c, parentId);
    }

    /// <summary>
    /// The name goes through validation only when it differs ordinally from the stored one, so a
    /// change of letter case alone counts as a rename and is checked with the role itself excluded.
    /// Description, colour and icon are always overwritten, so blank or invalid values clear them.
    /// </summary>
    public async Task UpdateRoleAsync(int roleId, SaveRoleDto dto, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        RequireBuild(c);
        RequireManage(c, roleId);
        var role = await _db.Roles.FirstAsync(r => r.Id == roleId, ct);

        var name = (dto.Name ?? string.Empty).Trim();
        if (!string.Equals(name, role.Name, StringComparison.Ordinal))
        {
            if (role.IsSystemRole) throw new InvalidOperationException("Built-in roles keep their names.");
            role.Name = await ValidNameAsync(name, roleId, ct);
        }

        role.Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description!.Trim();
        role.ColorHex = ValidColor(dto.ColorHex);
        role.IconKey = ValidIcon(dto.IconKey);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Shared by preview and move so that both refuse the same cases; WouldLoop rejects a new
    /// parent the tree reports as lying below the moved role.
    /// </summary>
    private void CheckMove(Context c, int roleId, int? newParentId)
    {
        RequireBuild(c);
        RequireManage(c, roleId);
        RequirePlaceUnder(c, newParentId);
        if (c.Tree.WouldLoop(roleId, newParentId))
            throw new InvalidOperationException("A role cannot go under a role that is below it.");
    }

    /// <summary>Works out what placing a role under a new parent would cut:
    /// the role and everything below it are clamped, top down, to what the
    /// role above each holds. Returns the losses and the clamped flags of
    /// every row that changes.</summary>
    private async Task<(List<RoleSwitchLossDto> Losses, Dictionary<(int RoleId, PermissionModule Module), RoleCeiling.Flags> Changed)>
        SimulateMoveAsync(Context c, int roleId, int? newParentId, CancellationToken ct)
    {
        // The loop below needs a parent's entry in holds before its children are processed; a role
        // whose parent has no entry yet is not clamped.
        var touched = new List<int> { roleId };
        touched.AddRange(c.Tree.DescendantsOf(roleId));
        var ids = touched.ToList();
        // The new parent's rows are loaded only as the top ceiling; the parent itself is never
        // clamped.
        if (newParentId is { } pp) ids.Add(pp);

        var rows = await RowsByRoleAsync(ids, false, ct);

        var losses = new List<RoleSwitchLossDto>();
        var changed = new Dictionary<(int, PermissionModule), RoleCeiling.Flags>();

        // What each role holds after the move; a role's ceiling is what its
        // parent holds after being clamped itself.
        var holds = new Dictionary<int, Dictionary<PermissionModule, RoleCeiling.Flags>>();
        // With a null new parent the moved role has no ceiling and keeps its grants, and only the
        // roles below it are clamped to their clamped parents.
        if (newParentId is { } host)
            holds[host] = rows[host].ToDictionary(kv => kv.Key, kv => RoleCeiling.Flags.Of(kv.Value));

        foreach (var id in touched)
        {
            var above = id == roleId ? newParentId : c.Tree.ParentOf(id);
            var now = new Dictionary<PermissionModule, RoleCeiling.Flags>();
            foreach (var (m, p) in rows[id])
            {
                var f = RoleCeiling.Flags.Of(p);
                if (above is { } parent && holds.TryGetValue(parent, out var ceiling))
                {
                    var clipped = RoleCeiling.Clamp(f, ceiling.GetValueOrDefault(m));
                    // Dropped is the number of switches cut for this module. Only modules that
                    // lose something are recorded, both as a loss and as a changed row. Example:
                    // Sales with View+Edit under a parent holding Sales View alone records one
                    // switch, and its child's Edit is then cut as well.
                    var dropped = RoleCeiling.Overflow(f, ceiling.GetValueOrDefault(m));
                    if (dropped > 0)
                    {
                        losses.Add(new RoleSwitchLossDto(id, c.Tree.Get(id)?.Name ?? "", m.ToString(), dropped));
                        changed[(id, m)] = clipped;
                    }
                    // The clamped flags, changed or not, become this role's ceiling for the roles
                    // below it.
                    f = clipped;
                }
                now[m] = f;
            }
            holds[id] = now;
        }

        return (losses, changed);
    }

    public async Task<MoveRolePreviewDto> PreviewMoveAsync(int roleId, int? newParentRoleId, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        CheckMove(c, roleId, newParentRoleId);
        var (losses, _) = await SimulateMoveAsync(c, roleId, newParentRoleId, ct);
        // Nothing is written; the total is the sum of switches across all recorded losses.
        return new MoveRolePreviewDto(roleId, newParentRoleId, losses.Sum(l => l.Switches), losses);
    }

    public async Task MoveRoleAsync(int roleId, int? newParentRoleId, int? position, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        CheckMove(c, roleId, newParentRoleId);

        var (_, changed) = await SimulateMoveAsync(c, roleId, newParentRoleId, ct);
        var touched = changed.Keys.Select(k => k.RoleId).Distinct().ToList();
        // Only rows that the simulation changed are rewritten, on tracked entities loaded for the
        // affected roles.
        foreach (var p in await _db.Permissions.Where(p => touched.Contains(p.RoleId)).ToListAsync(ct))
            if (changed.TryGetValue((p.RoleId, p.Module), out var f)) f.WriteTo(p);

        // The moved role is placed among its new siblings at the clamped position, and a null
        // position appends it. Example: siblings [3, 5, 8] with position 1 gives [3, R, 5, 8].
        var siblingIds = c.Tree.ChildrenOf(newParentRoleId).Where(n => n.Id != roleId).Select(n => n.Id).ToList();
        siblingIds.Insert(Math.Clamp(position ?? siblingIds.Count, 0, siblingIds.Count), roleId);

        var siblings = await _db.Roles.Where(r => siblingIds.Contains(r.Id)).ToListAsync(ct);
        // Sort orders are renumbered 0..n-1 across the new sibling group; the siblings left under
        // the old parent keep their numbers.
        foreach (var s in siblings) s.SortOrder = siblingIds.IndexOf(s.Id);
        siblings.First(s => s.Id == roleId).ParentRoleId = newParentRoleId;

        await _db.SaveChangesAsync(ct);   // roles and their grants go in one
    }

    public async Task DeleteRoleAsync(int roleId, int? reassignToRoleId, CancellationToken ct = default)
    {
        var c = await LoadAsync(ct);
        RequireBuild(c);
        RequireManage(c, roleId);

        var role = await _db.Roles.FirstAsync(r => r.Id == roleId, ct);
        if (role.IsSystemRole)
            throw new InvalidOperationException("Built-in roles cannot be deleted.");

        var users = await _db.Users.Where(u => u.RoleId == roleId).ToListAsync(ct);
        if (users.Count > 0)
        {
            // Users must be moved elsewhere before the role goes, and the target must differ from
            // the role and be manageable by the actor.
            if (reassignToRoleId is not { } to || to == roleId)
                throw new InvalidOperationException("This role still has users. Choose the role they move to.");
            RequireManage(c, to);

            // Moving the shop's last active admin logins to a role that cannot
            // manage users would leave nobody able to.
            var admins = await AdminGuard.AdminRoleIdsAsync(_db, ct);
            // The delete is blocked only when all four conditions hold: the role is an admin role,
            // the target is not, some of its users are active, and no active user outside this
            // role has an admin role.
            if (admins.Contains(roleId) && !admins.Contains(to)
                && users.Any(u => u.IsActive)
                && !await _db.Users.AnyAsync(u => u.IsActive && u.RoleId != roleId && admins.Contains(u.RoleId), ct))
                throw new InvalidOperationException("These are the shop's last admin logins - move them to a role that can manage users.");

            foreach (var u in users) u.RoleId = to;
        }

        // Children move up to the deleted role's parent and are numbered after the existing
        // siblings, in the order the query returns them.
        var childIds = c.Tree.ChildrenOf(roleId).Select(n => n.Id).ToList();
        var parentId = c.Tree.ParentOf(roleId);
        var next = NextSortOrder(c.Tree, parentId);
        foreach (var child in await _db.Roles.Where(r => childIds.Contains(r.Id)).ToListAsync(ct))
        {
            child.ParentRoleId = parentId;
            child.SortOrder = next++;
        }

        // The role's permission rows are removed explicitly together with the role, and the single
        // save below commits these changes with the user and child moves.
        _db.Permissions.RemoveRange(await _db.Permissions.Where(p => p.RoleId == roleId).ToListAsync(ct));
        _db.Roles.Remove(role);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Trim a role, and the roles below it, to what its current parent
    /// holds. Returns how many switches were cut; 0 when nothing was above it.</summary>
    public async Task<int> TrimToParentAsync(int roleId, CancellationToken ct = default)
    {
        // The current parent is passed to SimulateMoveAsync as if it were a new one, so the role
        // and everything below it are clamped top down. Only RequireManage is checked here, not
        // RequireBuild.
        var c = await LoadAsync(ct);
        RequireManage(c, roleId);

        if (c.Tree.ParentOf(roleId) is not { } parentId) return 0;   // no parent, nothing above to stay under

        var (losses, changed) = await SimulateMoveAsync(c, roleId, parentId, ct);
        // Nothing is saved when the simulation changes no row.
        if (changed.Count == 0) return 0;

        var touched = changed.Keys.Select(k => k.RoleId).Distinct().ToList();
        foreach (var p in await _db.Permissions.Where(p => touched.Contains(p.RoleId)).ToListAsync(ct))
            if (changed.TryGetValue((p.RoleId, p.Module), out var f)) f.WriteTo(p);

        await _db.SaveChangesAsync(ct);
        return losses.Sum(l => l.Switches);
    }

    // ===== Templates — copies, taken then applied to the live shop =====

    /// <summary>Clone an exported layout into this shop. Roles whose name is
    /// already taken are skipped; a parent that cannot be found falls back to
    /// the default parent. Grants are trimmed to what the parent holds.</summary>
    public async Task<ApplyTemplateResultDto> ApplyTemplateAsync(IReadOnlyList<TemplateRoleDto> roles, CancellationToken ct = default)
    {
        // Each template entry is handled and saved on its own. The role is saved first so that its
        // Id exists, then its grants are saved, so the names in the result reflect entries already
        // written.
        var c = await LoadAsync(ct);
        RequireBuild(c);

        var copied = new List<string>();
        var skipped = new List<string>();

        // The default parent is found by the exact, case-sensitive name "Manager". An unrestricted
        // actor gets it even when it is null, which means the top level. A restricted actor gets
        // it only if it may place roles there, otherwise its own role.
        var managerId = c.Tree.Nodes.FirstOrDefault(n => n.Name == "Manager")?.Id;
        var defaultParent = c.Actor.Unrestricted ? managerId
            : managerId is { } mgr && RoleRank.MayPlaceUnder(c.Actor, c.Tree, mgr) ? mgr : c.Actor.RoleId;

        foreach (var t in roles)
        {
            // Names are reloaded on each pass so that roles added earlier in this import count
            // both for skipping and as parents.
            var existing = await _db.Roles.AsNoTracking().Select(r => new { r.Id, r.Name }).ToListAsync(ct);
            if (existing.Any(r => string.Equals(r.Name.Trim(), t.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            { skipped.Add(t.Name); continue; }

            // Parent names are matched case-insensitively but without trimming, unlike the skip
            // check above; an unknown parent name falls back to the default parent.
            int? pid = t.ParentName is null ? defaultParent
                : existing.FirstOrDefault(r => string.Equals(r.Name, t.ParentName, StringComparison.OrdinalIgnoreCase))?.Id ?? defaultParent;

            // Roles added earlier in this import can be parents, so the tree is read afresh.
            var tree = await RoleRank.LoadTreeAsync(_db, ct);
            // The with-expression swaps in the fresh tree. A refusal throws and ends the import,
            // while earlier entries stay saved.
            RequirePlaceUnder(c with { Tree = tree }, pid);
            var name = await ValidNameAsync(t.Name, null, ct);

            var clone = new Role { Name = name, Description = t.Description, ParentRoleId = pid,
                SortOrder = NextSortOrder(tree, pid), ColorHex = ValidColor(t.ColorHex), IconKey = ValidIcon(t.IconKey),
                IsActive = true, IsSystemRole = false };
            _db.Roles.Add(clone);
            await _db.SaveChangesAsync(ct);

            Dictionary<PermissionModule, Permission>? parentRows = pid is { } p2
                ? await _db.Permissions.AsNoTracking().Where(x => x.RoleId == p2).ToDictionaryAsync(x => x.Module, ct)
                : null;

            foreach (var g in t.Grants)
            {
                // Unknown module names and the Backup module are never imported.
                if (!Enum.TryParse<PermissionModule>(g.Module, out var m) || m == PermissionModule.Backup)
                    continue;

                var f = new RoleCeiling.Flags(g.CanView, g.CanAdd, g.CanEdit, g.CanDelete, g.CanApprove, g.CanPrint, g.CanExport, g.FullAccess);
                if (parentRows is not null) f = RoleCeiling.Clamp(f, RoleCeiling.Flags.Of(parentRows.GetValueOrDefault(m)));
                if (!f.Any) continue;

                var row = new Permission { RoleId = clone.Id, Module = m };
                f.WriteTo(row);
                _db.Permissions.Add(row);
            }

            await _db.SaveChangesAsync(ct);
            // The recorded name is the trimmed name returned by ValidNameAsync, not the raw
            // template text.
            copied.Add(name);
        }

        return new ApplyTemplateResultDto(copied, skipped);
    }

    // ===== Vendor switch =====

    public async Task SetOwnerMayBuildAsync(bool allowed, CancellationToken ct = default)
    {
        // Only an unrestricted actor may change this. The setting is created or updated with
        // lowercase "true" or "false", which GetTreeAsync reads case-insensitively.
        var actor = await RoleRank.ResolveAsync(_db, _currentUser, ct);
        if (!actor.Unrestricted) throw new InvalidOperationException("Only a vendor login can change this.");

        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Key == "Roles.OwnerMayBuild", ct);
        if (row is null) _db.SystemSettings.Add(new SystemSetting { Key = "Roles.OwnerMayBuild", Value = allowed ? "true" : "false" });
        else row.Value = allowed ? "true" : "false";
        await _db.SaveChangesAsync(ct);
    }

    // ===== Helpers =====

    private async Task<Dictionary<int, Dictionary<PermissionModule, Permission>>> RowsByRoleAsync(IEnumerable<int> roleIds, bool track, CancellationToken ct)
    {
        // Ids must not repeat, since ToDictionary throws on a duplicate key. Every requested id
        // gets an entry, empty if it has no rows, so callers can index it directly. When a role
        // has several rows for one module, the first one loaded is kept.
        var ids = roleIds.ToList();
        IQueryable<Permission> query = _db.Permissions.Where(p => ids.Contains(p.RoleId));
        if (!track) query = query.AsNoTracking();
        var rows = await query.ToListAsync(ct);
        return ids.ToDictionary(id => id, id => rows.Where(r => r.RoleId == id).GroupBy(r => r.Module).ToDictionary(g => g.Key, g => g.First()));
    }
}
