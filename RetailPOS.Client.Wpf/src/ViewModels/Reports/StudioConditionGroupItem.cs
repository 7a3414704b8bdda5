using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// A nested condition group on a selection, with its own And/Or join,
/// its filters and any further groups nested inside it. Groups that
/// end up empty are left out on save.
/// </summary>
public partial class StudioConditionGroupItem : ObservableObject
{
    /// <summary>Join between the group's own filters.</summary>
    [ObservableProperty] private int logicCode;

    /// <summary>The group's filters.</summary>
    public ObservableCollection<StudioConditionItem> Conditions { get; } = new();

    /// <summary>Groups nested inside this group.</summary>
    public ObservableCollection<StudioConditionGroupItem> Groups { get; } = new();

    /// <summary>
    /// Filters with a blank field or that are not complete are dropped, and child groups are
    /// converted first and then dropped if empty, so a nest of empty groups collapses away on save.
    /// </summary>
    public StudioConditionGroup ToModel() => new()
    {
        Logic = (StudioLogic)LogicCode,
        Conditions = Conditions
            .Where(c => !string.IsNullOrWhiteSpace(c.Field) && c.IsComplete)
            .Select(c => c.ToModel())
            .ToList(),
        Groups = Groups
            .Select(g => g.ToModel())
            .Where(g => !g.IsEmpty)
            .ToList(),
    };

    /// <summary>
    /// Replaces the group's whole contents rather than merging, so calling it twice on one item
    /// leaves no stale rows.
    /// </summary>
    public void Load(StudioConditionGroup g)
    {
        LogicCode = (int)g.Logic;
        Conditions.Clear();
        foreach (var c in g.Conditions)
            Conditions.Add(StudioConditionItem.From(c));
        Groups.Clear();
        foreach (var sub in g.Groups)
        {
            // Each saved sub-group gets its own item and recursive load, so nesting depth in the
            // panel matches the saved definition.
            var item = new StudioConditionGroupItem();
            item.Load(sub);
            Groups.Add(item);
        }
    }
}
