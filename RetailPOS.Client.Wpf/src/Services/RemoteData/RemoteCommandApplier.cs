using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// Runs a command as the shop PC would: in its own scope, as the laptop's user through
/// UserSessionService, with that user's rights and the shop's policy checked first.
/// Anything not on RemoteEntryCatalog is refused here too, not only on the laptop.
/// </summary>
public sealed class RemoteCommandApplier
{
    private readonly IServiceProvider _root;
    private readonly UserSessionService _session;

    public RemoteCommandApplier(IServiceProvider root, UserSessionService session)
    {
        _root = root;
        _session = session;
    }

    /// <summary>One row: claim it as Applying, send it, record Applied or Rejected. Any failure is stored
    /// as Rejected with the message the user should see.</summary>
    public async Task<ApplyOutcome> PostAsync(long hubId, string fromStatus, string? decidedBy,
        CancellationToken ct = default)
    {
        RemoteLogRow? row;
        using (var scope = _root.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            row = await RemoteCommandLog.GetAsync(db, hubId, ct)
                ?? throw new InvalidOperationException("No such remote entry.");
            // A row passed in already as Applying is sent without a new claim. Otherwise, if the
            // move to Applying does not happen, nothing is sent and the row's stored state is
            // returned as it stands.
            if (fromStatus != "Applying"
                && !await RemoteCommandLog.MoveAsync(db, hubId, fromStatus, "Applying", decidedBy: decidedBy, ct: ct))
                return new ApplyOutcome(row.Status, row.Message, row.RealId, row.DocNo);
        }

        ApplyOutcome outcome;
        try
        {
            // Any failure from here, even unreadable JSON, is caught below and stored as a
            // rejection instead of leaving the row in Applying.
            var cmd = JsonSerializer.Deserialize<RemoteCommand>(row.CommandJson, RemoteCodec.Json)!;
            outcome = await ApplyAsync(cmd, row.UserId, row.DeviceId, ct);
        }
        catch (Exception ex)
        {
            outcome = ApplyOutcome.Reject(Plain(ex));
        }

        // CancellationToken.None: once the handler has run, the outcome must still be written even
        // if the caller cancelled; otherwise the row would stay in Applying.
        using (var scope = _root.CreateScope())
            await RemoteCommandLog.MoveAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>(),
                hubId, "Applying", outcome.Status, outcome.Message, outcome.RealId, outcome.DocNo, decidedBy,
                CancellationToken.None);
        return outcome;
    }

    public async Task<ApplyOutcome> ApplyAsync(RemoteCommand cmd, int boundUserId, int deviceId,
        CancellationToken ct = default)
    {
        if (RemoteEntryCatalog.Find(cmd.Interface, cmd.Method) is not { } entry)
            return ApplyOutcome.Reject($"{cmd.Interface}.{cmd.Method} cannot be sent from a remote laptop.");

        // The handlers act as whoever the shop Session says is logged in, so the laptop must work as the
        // same user it was added for.
        if (cmd.UserId != boundUserId)
            return ApplyOutcome.Reject("This laptop was added for another user. Sign in on the laptop as "
                + "the user it was added for.");

        using var scope = _root.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailPosDbContext>();

        var user = await db.Users.AsNoTracking().Where(u => u.Id == boundUserId)
            .Select(u => new { u.FullName, u.IsActive }).FirstOrDefaultAsync(ct);
        if (user is null || !user.IsActive)
            return ApplyOutcome.Reject("The user this laptop works as is no longer active at the shop.");

        // Same check every shop screen does: user rights, else role rights.
        // Without it any logged-in user could save anything by sending the matching message from a laptop.
        var rights = await sp.GetRequiredService<IRolePermissionApiClient>().GetMyPermissionsAsync(boundUserId, ct);
        // A module missing from the rights map refuses the entry, and an action other than Add,
        // Edit or Delete needs FullAccess.
        if (!rights.TryGetValue(entry.Module, out var lvl)
            || !(lvl.FullAccess ||
                entry.Action switch { RemoteAction.Add => lvl.CanAdd, RemoteAction.Edit => lvl.CanEdit,
                    RemoteAction.Delete => lvl.CanDelete, _ => false }))
            return ApplyOutcome.Reject($"{user.FullName} has no permission for this at the shop "
                + $"({entry.Module}, {entry.Action}).");

        var policy = await RemotePolicy.LoadAsync(db, ct);
        if (!policy.IsAllowed(entry.Group, entry.Action))
            return ApplyOutcome.Reject($"The owner does not allow this from remote PCs ({entry.Kind}, "
                + $"{entry.Action}). It can be allowed on the shop PC: Settings > Remote Data Entry.");

        int? shiftId = null;
        // The shift is opened or joined before the handler runs, so the sale is stamped with it
        // from the start.
        if (entry.Kind == "SalesInvoice")
            // Ahead of this sale, never retroactively.
            try { shiftId = await RemoteShiftAsync(sp, db, boundUserId, user.FullName!, ct); }
            catch (Exception ex) { return ApplyOutcome.Reject("No shift could be opened for this sale at the shop: "
                + Plain(ex)); }

        var method = entry.Interface.GetMethod(entry.Method)!;
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var pi = parameters[i];
            // Tokens always come from this call, never from the laptop's message.
            if (pi.ParameterType == typeof(CancellationToken)) { args[i] = ct; continue; }

            if (!cmd.Args.TryGetValue(pi.Name!, out var el))
            {
                // An argument the laptop did not send falls back to the method's default; with no
                // default, the entry is refused.
                if (pi.HasDefaultValue) { args[i] = pi.DefaultValue; continue; }
                return ApplyOutcome.Reject($"The entry is missing '{pi.Name}' (made with another program version?).");
            }

            // - SalesInvoice: always the session just opened or joined at this shop.
            JsonNode? node = JsonNode.Parse(el.GetRawText());
            // Only a top-level ShiftSessionId is replaced. This runs before remapping, so the
            // laptop's own shift id is overwritten rather than looked up as a temporary id.
            if (shiftId is int sid && node is JsonObject movedObj && movedObj.ContainsKey("ShiftSessionId"))
                movedObj["ShiftSessionId"] = sid;

            // A temporary id is only another laptop's id if THIS laptop's device issued it.
            if (await RemapAsync(db, deviceId, pi.Name!, node, x => node = x, ct) is { } unresolved)
                return ApplyOutcome.Reject($"It refers to an entry from this laptop that was not posted "
                    + $"(temporary id {unresolved}). Post or remove that one first.");

            try { args[i] = node is null ? null : JsonSerializer.Deserialize(node, pi.ParameterType, RemoteCodec.Json); }
            catch (JsonException ex) { return ApplyOutcome.Reject($"The entry could not be read ('{pi.Name}'): {ex.Message}"); }
        }

        var service = sp.GetRequiredService(entry.Interface);
        object? result = null;
        try
        {
            // Everything the handler does is as this user: created/approved-by fields, the shift lookup,
            // the operation log - the same stamp a shop operator gets.
            using (_session.ActAs(boundUserId, user.FullName!))
            {
                // Every catalog method is expected to return a Task. Errors thrown before its
                // first await come wrapped in TargetInvocationException, which Plain unwraps.
                var task = (Task)method.Invoke(service, args)!;
                await task;
                // Task<T>.Result is read by reflection; a plain Task leaves result null.
                if (method.ReturnType.IsGenericType)
                    result = method.ReturnType.GetProperty(nameof(Task<int>.Result))!.GetValue(task);
            }
        }
        catch (Exception ex)
        {
            return ApplyOutcome.Reject(Plain(ex));
        }

        var (realId, docNo) = RemoteCodec.ReadOutcome(result);
        return new ApplyOutcome("Applied", null, realId, docNo);
    }

    /// <summary>The laptop has no terminal GUID or shift of its own: one is kept per laptop user at the shop.</summary>
    public const string RemoteTerminalGuid = "remote-entries-user-";

    private async Task<int> RemoteShiftAsync(IServiceProvider sp, RetailPosDbContext db, int userId,
        string userName, CancellationToken ct)
    {
        // For example, user 7 gets "remote-entries-user-7", so each laptop user gets their own
        // remote terminal.
        var guid = RemoteTerminalGuid + userId;
        var terminalId = await db.Terminals.Where(t => t.MachineGuid == guid).Select(t => (int?)t.Id)
            .FirstOrDefaultAsync(ct);

        // A shift this user already has open at the shop, the one on the remote terminal first.
        if (await db.ShiftSessions.AsNoTracking()
                .Where(s => s.UserId == userId && s.Status == ShiftStatus.Open)
                .OrderByDescending(s => s.TerminalId == terminalId).Select(s => (int?)s.Id).FirstOrDefaultAsync(ct) is { } existing)
            return existing;

        // The terminal is saved first so it has an Id for the shift.
        if (terminalId is null)
        {
            var terminal = new Terminal { Name = "Remote entries - " + userName, MachineId = "REMOTE", MachineGuid = guid };
            db.Terminals.Add(terminal);
            await db.SaveChangesAsync(ct);
            terminalId = terminal.Id;
        }

        // Through the same service a shop operator uses - one shift, counted the same way.
        using (_session.ActAs(userId, userName))
            return await sp.GetRequiredService<IShiftApiClient>().OpenShiftAsync(
                new OpenShiftRequestDto(terminalId.Value, userId, 0m), ct);
    }

    /// <summary>
    /// Replaces every id-shaped field holding a value &lt; 0 with the real id this device was given. Returns
    /// the unresolved value when it has none: one that does not belong to this device must be stopped, not
    /// looked up further down.
    /// </summary>
    private static async Task<int?> RemapAsync(RetailPosDbContext db, int deviceId, string? name, JsonNode? node,
        Action<JsonNode?> replace, CancellationToken ct)
    {
        switch (node)
        {
            // Only negative integers under id-shaped names are temporary. For example,
            // "CustomerId": -3 becomes the real id posted for this device's -3; positive ids pass
            // unchanged.
            case JsonValue v when IsIdName(name) && v.TryGetValue<int>(out var t) && t < 0:
                if (await RemoteCommandLog.RealIdForAsync(db, deviceId, t, ct) is { } resolved)
                    replace(JsonValue.Create(resolved));
                else return t;
                break;
            case JsonObject obj:
                // ToList takes a copy because the callback writes back into obj during the loop.
                foreach (var (key, val) in obj.ToList())
                    if (await RemapAsync(db, deviceId, key, val, x => obj[key] = x, ct) is { } un) return un;
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    // "ProductIds" items are checked as "ProductId". Other arrays use "item",
                    // which is not id-shaped, so only objects inside them are remapped.
                    var item = name?.EndsWith("Ids", StringComparison.Ordinal) == true ? name[..^1] : "item";
                    if (await RemapAsync(db, deviceId, item, arr[i], x => arr[i] = x, ct) is { } un) return un;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Matches "id" in any case, or a name ending in "Id" or "ID".
    /// </summary>
    private static bool IsIdName(string? name) => string.Equals(name, "id", StringComparison.OrdinalIgnoreCase)
                                                  || name?.EndsWith("Id", StringComparison.Ordinal) == true
                                                  || name?.EndsWith("ID", StringComparison.Ordinal) == true;

    /// <summary>The message the user should see - EF wraps the real cause in an opaque outer message.</summary>
    private static string Plain(Exception ex)
    {
        // Reflection and task wrappers are peeled off until the real exception is reached.
        while (ex is TargetInvocationException or AggregateException && ex.InnerException is not null)
            ex = ex.InnerException;
        var msg = ex.Message;
        if (ex is DbUpdateException && ex.InnerException is not null) msg += " " + ex.InnerException.Message;
        // Capped at 900 characters.
        return msg.Length <= 900 ? msg : msg[..900];
    }
}
