using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>One node of the role tree, with everything its card needs.</summary>
public partial class RoleCardViewModel : ObservableObject
{
    public RoleCardViewModel(RoleTreeNodeDto dto, RoleCardViewModel? parent)
    {
        Dto = dto;
        Parent = parent;
        // Roots are depth 0, their children 1, and so on; LevelText adds one.
        Depth = parent is null ? 0 : parent.Depth + 1;
        ColorHex = RoleVisuals.ColorOf(dto.ColorHex, dto.Name);
        ColorBrush = RoleVisuals.Brush(ColorHex, 255);
        TintBrush = RoleVisuals.Brush(ColorHex, 0x22);
        Glyph = RoleVisuals.GlyphOf(dto.IconKey, dto.Name);
    }

    public RoleTreeNodeDto Dto { get; }
    public RoleCardViewModel? Parent { get; }
    public ObservableCollection<RoleCardViewModel> Children { get; } = new();

    public int Id => Dto.Id;
    public string Name => Dto.Name;
    public string? Description => Dto.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Dto.Description);
    public bool IsSystemRole => Dto.IsSystemRole;
    public bool CanManage => Dto.CanManage;
    public bool IsOwnRole => Dto.IsOwnRole;
    /// <summary>
    /// A top-level card never shows this, whatever the DTO says, matching the empty ExceedsText.
    /// </summary>
    public bool ExceedsParent => Dto.ExceedsParent && Parent is not null;
    public int Depth { get; }

    public string ColorHex { get; }
    public Brush ColorBrush { get; }
    public Brush TintBrush { get; }
    public string Glyph { get; }

    /// <summary>"Level 1" is the top, so an administrator reads it as the place in the company.</summary>
    public string LevelText => string.Format(RoleVisuals.T("RoleStudio.LevelN", "Level {0}"), Depth + 1);

    public string Summary
    {
        get
        {
            // Only exactly 1 takes the singular, so 0 reads "0 users".
            var users = Dto.ActiveUsers == 1
                ? RoleVisuals.T("RoleStudio.OneUser", "1 user")
                : string.Format(RoleVisuals.T("RoleStudio.NUsers", "{0} users"), Dto.ActiveUsers);
            var screens = Dto.GrantedModules == 1
                ? RoleVisuals.T("RoleStudio.OneScreen", "1 screen")
                : string.Format(RoleVisuals.T("RoleStudio.NScreens", "{0} screens"), Dto.GrantedModules);
            // For example, "3 users  ·  1 screen".
            return users + "  ·  " + screens;
        }
    }

    public string ExceedsText => Parent is null
        ? string.Empty
        : string.Format(RoleVisuals.T("RoleStudio.HoldsMoreThan", "Holds more than {0}"), Parent.Name);

    /// <summary>Every descendant, itself included - used to prevent cycles while dragging.</summary>
    public System.Collections.Generic.IEnumerable<RoleCardViewModel> SelfAndBelow()
    {
        // Parent before children, walked lazily, so it reflects Children at the moment of
        // enumeration. A card dropped onto any of these would become its own ancestor.
        yield return this;
        foreach (var child in Children)
            foreach (var d in child.SelfAndBelow())
                yield return d;
    }

    /// <summary>The name with its place in the tree, for pickers that cannot draw a card.</summary>
    public string IndentedName => new string(' ', Depth * 4) + Name;

    [ObservableProperty] private bool isSelected;
    /// <summary>
    /// New cards start expanded, so the whole tree is visible at first.
    /// </summary>
    [ObservableProperty] private bool isExpanded = true;
    [ObservableProperty] private bool isDropTarget;
}

/// <summary>One entry in a "who sits above whom" picker.</summary>
public sealed record RoleChoice(int? Id, string Label, Brush? Color)
{
    /// <summary>
    /// Lets controls without an item template show the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One row of the roles-versus-boundaries matrix: a boundary name, a yes/no
/// per role, and the group it belongs to.
/// </summary>
public sealed class MatrixRowViewModel
{
    public MatrixRowViewModel(string label, bool isGroup, System.Collections.Generic.IReadOnlyList<MatrixCellViewModel> cells)
    {
        Label = label;
        IsGroup = isGroup;
        Cells = cells;
    }

    public string Label { get; }
    public bool IsGroup { get; }
    public System.Collections.Generic.IReadOnlyList<MatrixCellViewModel> Cells { get; }
}

public sealed class MatrixCellViewModel
{
    public MatrixCellViewModel(int roleId, string text, Brush background, Brush foreground, string tooltip)
    {
        RoleId = roleId;
        Text = text;
        Background = background;
        Foreground = foreground;
        Tooltip = tooltip;
    }

    public int RoleId { get; }
    public string Text { get; }
    public Brush Background { get; }
    public Brush Foreground { get; }
    public string Tooltip { get; }

    /// <summary>
    /// An empty Text marks a cell with no text.
    /// </summary>
    public bool HasText => Text.Length > 0;
}
