namespace RetailPOS.Domain.Security;

/// <summary>
/// One role in the organisation chart.
///
/// Everything else in the system looks roles up <em>by name</em>. Those names remain the
/// source of truth for permission data because they are what is stored.
///
/// This type adds the <em>shape</em> on top: who reports to whom. <see cref="Id"/> is the
/// stable handle the tree joins on, so renaming a role never severs the chart.
/// </summary>
public sealed record RoleNode(int Id, int? ParentId, string Name, int SortOrder = 0);

/// <summary>
/// The organisation chart, with the safety rules the admin tool relies on.
///
/// Pure data and pure functions, so it can be used without a database or a renderer:
/// deciding which ceilings are in force, and drawing the tree.
/// </summary>
public sealed class RoleHierarchy
{
    private readonly Dictionary<int, RoleNode> _nodes;
    private readonly Dictionary<int, int?> _parent = new();

    /// <summary>
    /// A later role with the same Id replaces an earlier one.
    /// </summary>
    public RoleHierarchy(IEnumerable<RoleNode> roles)
    {
        _nodes = new Dictionary<int, RoleNode>();
        // Every node must be loaded before any parent is resolved, because SafeParent looks
        // parents up in _nodes.
        foreach (var role in roles)
            _nodes[role.Id] = role;

        // A role pointing at a parent that no longer exists is detached, not dropped. A
        // missing FK target would otherwise orphan an entire subtree of real staff.
        foreach (var id in _nodes.Keys)
            _parent[id] = SafeParent(id);
    }

    public IReadOnlyCollection<RoleNode> Nodes => _nodes.Values;

    public bool Contains(int id) => _nodes.ContainsKey(id);

    public RoleNode? Get(int id) => _nodes.TryGetValue(id, out var n) ? n : null;

    /// <summary>True when the tree has been given a shape at all.</summary>
    public bool IsBuilt => _parent.Values.Any(p => p is not null);

    /// <summary>
    /// Works from the stored ParentId, not from _parent, so it can run while _parent is still being
    /// filled.
    /// </summary>
    private int? SafeParent(int id)
    {
        var p = _nodes[id].ParentId;

        // No parent, a parent that has gone missing, or a role that names itself.
        if (p is null || p == id || !_nodes.ContainsKey(p.Value))
            return null;

        // Follow the chain upwards. If it runs into a loop the role is detached; a chain
        // that simply ends keeps the parent.
        var seen = new HashSet<int> { id };
        // Every role in a loop is detached, and so is any role whose chain leads into one. For
        // C→A→B→A, C, A and B all become roots.
        int? cursor = p;
        while (cursor is not null)
        {
            if (!seen.Add(cursor.Value)) return null;
            if (!_nodes.TryGetValue(cursor.Value, out var n)) break;
            cursor = n.ParentId is int pid && _nodes.ContainsKey(pid) ? pid : null;
        }
        return p;
    }

    /// <summary>Who this role answers to directly. Null for a root.</summary>
    public int? ParentOf(int id) => _parent.TryGetValue(id, out var p) ? p : null;

    /// <summary>
    /// Everyone above, nearest first. This is the chain the ceilings run along.
    /// Guarded against loops so a bad edit made elsewhere cannot hang the UI.
    /// </summary>
    public IReadOnlyList<int> AncestorsOf(int id)
    {
        // Nearest first: for clerk→supervisor→manager, AncestorsOf(clerk) is [supervisor,
        // manager].
        var result = new List<int>();
        var seen = new HashSet<int> { id };
        var cursor = ParentOf(id);

        while (cursor is not null)
        {
            if (!seen.Add(cursor.Value)) break; // loop guard
            result.Add(cursor.Value);
            cursor = ParentOf(cursor.Value);
        }

        return result;
    }

    /// <summary>
    /// Passing null lists the roots, including roles detached for a missing parent or a loop. Each
    /// call scans every role.
    /// </summary>
    public IReadOnlyList<RoleNode> ChildrenOf(int? id) =>
        _nodes.Values
            .Where(n => ParentOf(n.Id) == id)
            .OrderBy(n => n.SortOrder)
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Every role beneath this one, at any depth.</summary>
    public IReadOnlyList<int> DescendantsOf(int id)
    {
        // The starting role itself is not in the result. Children come before grandchildren.
        var result = new List<int>();
        var seen = new HashSet<int> { id };
        var queue = new Queue<int>();
        queue.Enqueue(id);

        while (queue.Count > 0)
        {
            foreach (var child in ChildrenOf(queue.Dequeue()))
            {
                if (!seen.Add(child.Id)) continue; // loop guard, and keeps shared subtrees once
                result.Add(child.Id);
                queue.Enqueue(child.Id);
            }
        }

        return result;
    }

    /// <summary>True when <paramref name="id"/> sits somewhere beneath <paramref name="aboveId"/>.</summary>
    public bool IsBelow(int id, int aboveId) =>
        id != aboveId && AncestorsOf(id).Contains(aboveId);

    /// <summary>
    /// A root has depth 0.
    /// </summary>
    public int Depth(int id) => AncestorsOf(id).Count;

    /// <summary>
    /// Whether giving <paramref name="id"/> the parent <paramref name="newParentId"/> would
    /// loop the chart. Choosing no parent is always allowed.
    /// </summary>
    public bool WouldLoop(int id, int? newParentId)
    {
        // Example: putting a manager under a clerk who reports to that manager gives true, because
        // the clerk is already below the manager.
        if (newParentId is not int p) return false;
        return p == id || IsBelow(p, id);
    }

    /// <summary>
    /// Roles in depth-first order, roots first. Used for display and for anywhere that must
    /// visit a parent before anything it reports to, for example cloning a structure.
    /// </summary>
    public IReadOnlyList<RoleNode> InChartOrder()
    {
        var result = new List<RoleNode>();
        var seen = new HashSet<int>();

        void Walk(int? parent)
        {
            foreach (var child in ChildrenOf(parent))
            {
                if (!seen.Add(child.Id)) continue;
                result.Add(child);
                Walk(child.Id);
            }
        }

        // Starting from null visits each root, and the constructor leaves no loop behind, so every
        // role is reached. Recursion goes as deep as the longest chain.
        Walk(null);
        return result;
    }
}
