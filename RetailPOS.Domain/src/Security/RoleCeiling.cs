using RetailPOS.Domain.Entities;

namespace RetailPOS.Domain.Security;

/// <summary>
/// The rule for what one role may give another.
///
///   Nothing in a role's grid may exceed the grid of the role above it.
///
/// So a role can never reach further than the person who granted it could have reached
/// themselves. That keeps the ladder honest: a manager can build someone who is almost
/// as capable as a manager, but not a clerk who is more capable than the manager who
/// made them.
/// </summary>
public static class RoleCeiling
{
    /// <summary>Seven actions plus the full-access shorthand.</summary>
    public readonly record struct Flags(
        bool View, bool Add, bool Edit, bool Delete, bool Approve, bool Print, bool Export,
        bool Full)
    {
        /// <summary>
        /// All flags false, so a missing permission row reads as no access at all.
        /// </summary>
        public static readonly Flags None = default;
        public static readonly Flags All = new(true, true, true, true, true, true, true, true);

        /// <summary>
        /// A role with no row for a module is treated the same as a row with nothing ticked.
        /// </summary>
        public static Flags Of(Permission? p) =>
            p is null ? None
                      : new(p.CanView, p.CanAdd, p.CanEdit, p.CanDelete, p.CanApprove,
                            p.CanPrint, p.CanExport, p.FullAccess);

        /// <summary>
        /// <c>FullAccess</c> is shorthand for every action. Comparisons must look at the
        /// shorthand and the seven spelled out together, or granting someone "full
        /// access" would slip past a check written against the seven alone.
        /// </summary>
        public Flags Expanded => Full ? All : this;

        public bool Any => View || Add || Edit || Delete || Approve || Print || Export || Full;

        /// <summary>
        /// Counts the flags as stored, not expanded: Full alone counts 1, and all eight ticked
        /// counts 8.
        /// </summary>
        public int Count =>
            new[] { View, Add, Edit, Delete, Approve, Print, Export, Full }.Count(b => b);

        public void WriteTo(Permission p)
        {
            p.CanView = View; p.CanAdd = Add; p.CanEdit = Edit; p.CanDelete = Delete;
            p.CanApprove = Approve; p.CanPrint = Print; p.CanExport = Export;
            p.FullAccess = Full;
        }

        /// <summary>
        /// The record's generated ToString calls this. Adding Any and Count makes a logged grid
        /// show its totals, and returning true tells it that members were written.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append($"View = {View}, Add = {Add}, Edit = {Edit}, Delete = {Delete}, ");
            builder.Append($"Approve = {Approve}, Print = {Print}, Export = {Export}, Full = {Full}, ");
            builder.Append($"Any = {Any}, Count = {Count}");
            return true;
        }
    }

    /// <summary>Is every action in <paramref name="child"/> allowed by <paramref name="parent"/>?</summary>
    public static bool Fits(Flags child, Flags parent)
    {
        // The seven actions are compared expanded, so a Full parent admits any of them. Full
        // itself only fits under a Full parent, so a parent with all seven ticked still refuses a
        // child's Full.
        var c = child.Expanded;
        var p = parent.Expanded;

        return (!c.View    || p.View)
            && (!c.Add     || p.Add)
            && (!c.Edit    || p.Edit)
            && (!c.Delete  || p.Delete)
            && (!c.Approve || p.Approve)
            && (!c.Print   || p.Print)
            && (!c.Export  || p.Export)
            && (!child.Full || parent.Full);
    }

    /// <summary>
    /// Cut a child grid down to fit its parent. Returns what fits; what does not is simply
    /// gone, which is the point.
    /// </summary>
    public static Flags Clamp(Flags child, Flags parent)
    {
        // A Full parent allows everything, so the child is kept exactly, Full included.
        if (parent.Full) return child;

        var c = child.Expanded;
        var p = parent.Expanded;

        // Full is never passed on under a parent that lacks it. A Full child under a parent with
        // View and Print comes out as just View and Print.
        return new Flags(
            c.View    && p.View,
            c.Add     && p.Add,
            c.Edit    && p.Edit,
            c.Delete  && p.Delete,
            c.Approve && p.Approve,
            c.Print   && p.Print,
            c.Export  && p.Export,
            Full: false);
    }

    /// <summary>
    /// True when a <em>change</em> would add something the grid did not already allow.
    ///
    /// This exists so that a role already over its ceiling (an older role granted more than
    /// its parent now allows) can still be edited, so long as nobody widens it further. The
    /// plain <see cref="Fits"/> check alone would lock the user out of that role forever.
    ///
    /// Removing, tightening, or editing some other part of a grid that already overflows all
    /// pass. Only a genuinely new grant is refused.
    /// </summary>
    public static bool AddsBeyond(Flags old, Flags wanted, Flags parent)
    {
        // Example: old has View, Edit and Delete, and the parent only View. Dropping Delete adds
        // nothing and passes, but turning on Export is new and is refused.
        var o = old.Expanded;
        var w = wanted.Expanded;

        // What the change turns on that was not on before.
        var added = new Flags(
            w.View    && !o.View,
            w.Add     && !o.Add,
            w.Edit    && !o.Edit,
            w.Delete  && !o.Delete,
            w.Approve && !o.Approve,
            w.Print   && !o.Print,
            w.Export  && !o.Export,
            wanted.Full && !old.Full);

        // Nothing newly granted means nothing to refuse, however wide the grid still is.
        return added.Any && !Fits(added, parent);
    }

    /// <summary>How many granted actions are above the line. Zero when everything fits.</summary>
    public static int Overflow(Flags child, Flags parent)
    {
        if (Fits(child, parent)) return 0;

        var c = child.Expanded;
        var p = Clamp(child, parent);

        // Example: a Full child under a parent with only View expands to seven actions. Six of
        // them are cut, plus Full itself, so the overflow is 7.
        return N(c.View    && !p.View)
             + N(c.Add     && !p.Add)
             + N(c.Edit    && !p.Edit)
             + N(c.Delete  && !p.Delete)
             + N(c.Approve && !p.Approve)
             + N(c.Print   && !p.Print)
             + N(c.Export  && !p.Export)
             + N(child.Full && !p.Full);

        static int N(bool b) => b ? 1 : 0;
    }
}
