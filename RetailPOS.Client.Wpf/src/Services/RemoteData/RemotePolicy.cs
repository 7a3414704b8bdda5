/*
 * Holds which Add, Edit and Delete actions each RemoteGroup may perform, as a set of allowed
 * actions per group. ToString and Parse turn it into the text stored under the Setting key, and
 * LoadAsync and SaveAsync read and write that setting through the database context.
 */
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// What remote laptops are allowed to add/edit/delete. The hub stores the list as a SystemSetting so
/// hub screens can change it; remote laptops read it. Only the hub can change the list.
/// </summary>
public sealed class RemotePolicy
{
    /// <summary>
    /// Key of the SystemSetting row that stores the text form of the policy.
    /// </summary>
    public const string Setting = "RemoteAccess.Allowed";
    /// <summary>Default when nothing is configured: everything remote except sales.</summary>
    public static RemotePolicy Default
    {
        get
        {
            var p = new RemotePolicy();
            foreach (var g in Enum.GetValues<RemoteGroup>())
                if (g != RemoteGroup.Sales)
                    foreach (var a in Enum.GetValues<RemoteAction>()) p.Set(g, a, true);
            return p;
        }
    }

    private readonly Dictionary<RemoteGroup, HashSet<RemoteAction>> _allowed = new();
    /// <summary>
    /// A group with no entry in the dictionary allows nothing.
    /// </summary>
    public bool IsAllowed(RemoteGroup group, RemoteAction action) => _allowed.TryGetValue(group, out var s) && s.Contains(action);
    public void Set(RemoteGroup group, RemoteAction action, bool allowed)
    {
        if (!_allowed.TryGetValue(group, out var s)) _allowed[group] = s = new();
        if (allowed) s.Add(action); else s.Remove(action);
    }

    /// <summary>"Group:AED;Group:AED;...". Add/Edit/Delete letters per group; empty = nothing.</summary>
    public override string ToString() => string.Join(";", Enum.GetValues<RemoteGroup>().Select(g =>
        g + ":" + (IsAllowed(g, RemoteAction.Add) ? "A" : "") + (IsAllowed(g, RemoteAction.Edit) ? "E" : "") + (IsAllowed(g, RemoteAction.Delete) ? "D" : "")));

    public static RemotePolicy Parse(string? text)
    {
        // Only empty or whitespace text falls back to Default; any other text starts from nothing
        // allowed.
        if (string.IsNullOrWhiteSpace(text)) return Default;
        var p = new RemotePolicy();
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each part looks like "Group:AED". Unknown group names are skipped, and a group
            // written twice takes the letters of its last part. "Sales" alone or "Sales:" turns
            // every action off for Sales.
            var kv = part.Split(':');
            if (!Enum.TryParse<RemoteGroup>(kv[0], true, out var g)) continue;
            var letters = kv.Length > 1 ? kv[1].ToUpperInvariant() : "";
            // Each letter is tested anywhere in the upper-cased text, so "ea" allows Edit and Add.
            p.Set(g, RemoteAction.Add, letters.Contains('A'));
            p.Set(g, RemoteAction.Edit, letters.Contains('E'));
            p.Set(g, RemoteAction.Delete, letters.Contains('D'));
        }
        return p;
    }

    /// <summary>
    /// No stored row gives null here, which Parse turns into Default.
    /// </summary>
    public static async Task<RemotePolicy> LoadAsync(RetailPosDbContext db, CancellationToken ct = default)
        => Parse(await db.SystemSettings.AsNoTracking().Where(s => s.Key == Setting).Select(s => s.Value).FirstOrDefaultAsync(ct));

    public static Task SaveAsync(RetailPosDbContext db, RemotePolicy policy, CancellationToken ct = default)
        => ShopDataAgent.SetSettingAsync(db, Setting, policy.ToString(), ct);
}
