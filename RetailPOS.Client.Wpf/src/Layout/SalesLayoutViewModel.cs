using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.Layout;

/// <summary>
/// The sales screen's customise-mode state: the layout being edited, the undo/redo
/// history, the selected panel's editor, and the save / export / import / reset commands.
/// </summary>
public partial class SalesLayoutViewModel : ObservableObject
{
    /// <summary>
    /// <b>Lets dependency injection build this object.</b> <c>ActivatorUtilitiesConstructor</c>
    /// makes <c>ActivatorUtilities.CreateInstance</c> pick this one.
    /// </summary>
    [Microsoft.Extensions.DependencyInjection.ActivatorUtilitiesConstructor]
    public SalesLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session,
        PermissionContext permissions)
        : this(scopes, session, permissions, ScreenLayoutProfile.Sales)
    {
    }

    /// <param name="profile">
    /// <b>What this layout editor knows about its screen.</b> The other screens' view models
    /// pass their own profile, so the same editor edits them.
    /// </param>
    protected SalesLayoutViewModel(IServiceScopeFactory scopes, UserSessionService session,
        PermissionContext permissions, ScreenLayoutProfile? profile)
        : this(
            // Each call creates its own scope and disposes it afterwards.
            withApi: async action =>
            {
                // One scope per call, so the API client and whatever it holds are released when
                // the call ends.
                using var scope = scopes.CreateScope();
                await action(scope.ServiceProvider.GetRequiredService<IScreenLayoutApiClient>());
            },
            terminalId: session.TerminalId,
            canCustomize: permissions.CanEdit(RetailPOS.Domain.Enums.PermissionModule.ScreenLayout),
            profile: profile)
    {
    }

    /// <param name="withApi">
    /// Runs an action against the screen-layout endpoints, or <c>null</c> for a local-only
    /// editor.
    /// </param>
    /// <param name="terminalId">The till's number - decides which layout this till saves for.</param>
    /// <param name="canCustomize">Whether the signed-in user holds <c>ScreenLayout:Edit</c>.</param>
    /// <param name="profile">
    /// What this layout editor knows about its screen. Defaults to the sales screen.
    /// </param>
    public SalesLayoutViewModel(Func<Func<IScreenLayoutApiClient, Task>, Task>? withApi,
        int terminalId, bool canCustomize, ScreenLayoutProfile? profile = null)
    {
        // Fallback, so a derived view model never stores a null profile.
        Profile = profile ?? ScreenLayoutProfile.Sales;
        _withApi = withApi;
        _terminalId = terminalId;
        _canCustomize = canCustomize;
        _savedJson = Current.ToJson();

        PanelChoices = SalesPanels.All
            .Select(p => new PanelChoice(p.Key, Profile.Label(p.LocKey))).ToList();
    }

    private readonly Func<Func<IScreenLayoutApiClient, Task>, Task>? _withApi;
    private readonly int _terminalId;
    private readonly bool _canCustomize;
    private string? _dragStart;
    private string _savedJson;

    [ObservableProperty] private bool isCustomizing;
    [ObservableProperty] private PanelEditorViewModel? selectedPanel;
    [ObservableProperty] private bool isDirty;
    [ObservableProperty] private bool hasTillLayout;
    [ObservableProperty] private bool hasShopLayout;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isError;
    [ObservableProperty] private bool isBusy;

    partial void OnSelectedPanelChanged(PanelEditorViewModel? value) => OnPropertyChanged(nameof(SelectedPanelChoice));
    partial void OnHasTillLayoutChanged(bool value) => OnPropertyChanged(nameof(SourceLocKey));
    partial void OnHasShopLayoutChanged(bool value) => OnPropertyChanged(nameof(SourceLocKey));

    /// <summary>The properties the screen binds to, re-announced after every change.</summary>
    private static readonly string[] BoundNames =
    {
        "RightColumnWidth", "CardColumns", "CardWidth", "CardImageHeight", "ShowCardImage",
        "ShowCardPrice", "ShowCardStock", "ShowCardCode", "CardNameFontSize", "CardPriceFontSize",
        "CardNameMaxHeight", "CategoryTabPadding", "CategoryTabFontSize", "CartRowHeight",
        "HasCustomSizes", "IsChangedFromStandard",
    };

    /// <summary>
    /// What this layout editor knows about the screen it edits - which panels it has, which items
    /// it offers, the names under the panels in its list, and which files belong to it.
    /// </summary>
    public ScreenLayoutProfile Profile { get; }

    /// <summary>
    /// Which screen this editor edits. It is written into exported files and sent with every
    /// save and load.
    /// </summary>
    public string Screen => Profile.Screen;

    /// <summary>
    /// The layout behind the screen as it is now. Loading, undo, presets and imports replace
    /// this wholesale, so code that needs it should read it here rather than hold a reference.
    /// </summary>
    public SalesLayout Current { get; private set; } = SalesLayout.Standard();

    /// <summary>
    /// The question asked before throwing changes away. Returns true to go ahead. The host may
    /// replace it.
    /// </summary>
    public Func<string, string, bool> Confirm { get; set; } =
        (text, caption) => AppDialog.Show(text, caption,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// <b>Looks up a theme brush.</b> The host may replace this.
    /// </summary>
    public Func<string, System.Windows.Media.Color?> ThemeColor { get; set; } = LayoutColors.FromTheme;

    /// <summary>Raised after every change, so the screen behind can be re-styled live.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>
    /// <b>Raised when customise mode switches on</b>, so the screen behind can make itself
    /// editable.
    /// </summary>
    public event EventHandler? CustomizeStarted;

    public bool CanCustomize => _canCustomize;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public bool IsChangedFromStandard => Current.ToJson() != SalesLayout.Standard().ToJson();

    #region Bound sizes and options

    public GridLength RightColumnWidth
    {
        get
        {
            if (Current.RightPanelShare is not { } share) return new GridLength(420);
            // A share s of the whole becomes a star weight against the other column's 1*: s=0.25
            // gives 0.25/0.75 = 0.333*, which is a quarter of the width. SetRightPanelShare clamps
            // s to 0.18-0.6, so 1 - s never reaches zero.
            return new GridLength(share / (1 - share), GridUnitType.Star);
        }
    }

    public int CardColumns => Current.Cards.Columns;

    /// <summary>
    /// With a fixed number of columns the cards stretch to fill them, so NaN leaves the width to
    /// layout; a width is set only when the columns flow freely.
    /// </summary>
    public double CardWidth => Current.Cards.Columns <= 0
        ? Current.Cards.CardWidth ?? 150
        : double.NaN;

    public double CardImageHeight => Current.Cards.ImageHeight ?? 100;
    public bool ShowCardImage => Current.Cards.ShowImage;
    public bool ShowCardPrice => Current.Cards.ShowPrice;
    public bool ShowCardStock => Current.Cards.ShowStock;
    public bool ShowCardCode => Current.Cards.ShowCode;
    public double CardNameFontSize => Current.Cards.NameFontSize ?? 12;
    public double CardPriceFontSize => Current.Cards.PriceFontSize ?? 13;

    public double CardNameMaxHeight
    {
        get
        {
            var cards = Current.Cards;
            // Two lines at the standard font keep a fixed 34, so an untouched layout keeps its
            // usual height instead of the formula's result.
            if (cards is { NameLines: 2, NameFontSize: null }) return 34;
            // The height follows the font: 3 lines at 14 give ceil(3 * 14 * 1.42) = ceil(59.64) =
            // 60.
            return Math.Ceiling(Current.Cards.NameLines * CardNameFontSize * 1.42);
        }
    }

    public Thickness CategoryTabPadding => new(16, Current.CategoryTabs.Height ?? 8,
        16, Current.CategoryTabs.Height ?? 8);

    public double CategoryTabFontSize => Current.CategoryTabs.FontSize ?? SystemFonts.MessageFontSize;

    public double CartRowHeight => Current.CartRowHeight ?? double.NaN;

    /// <summary>The text key that says where the layout on screen comes from.</summary>
    public string SourceLocKey => HasTillLayout
        ? "UI.Layout.SourceTill"
        : HasShopLayout ? "UI.Layout.SourceShop" : "UI.Layout.SourceStandard";

    #endregion

    #region Panels

    public IReadOnlyList<PanelChoice> PanelChoices { get; }

    public PanelChoice? SelectedPanelChoice
    {
        get => SelectedPanel == null ? null : PanelChoices.FirstOrDefault(c => c.Key == SelectedPanel.Key);
        set
        {
            if (value == null) { SelectedPanel = null; return; }
            EditPanel(value.Key);
        }
    }

    /// <summary>Whether a panel differs from the standard look in any way.</summary>
    public bool IsPanelChanged(string key)
    {
        // Any stored style or item override means the panel is changed, whatever the
        // panel-specific options below say.
        if (Current.Find(key) != null) return true;
        if (Profile.Items.Any(i => i.Panel == key && Current.FindItem(i.Key) != null)) return true;

        return key switch
        {
            "ProductCards" => !Current.Cards.IsStandard,
            "Categories" => !Current.CategoryTabs.IsStandard,
            "Cart" => Current.CartRowHeight.HasValue
                || !Current.CartColumnsInOrder().Select(c => c.Key)
                    .SequenceEqual(SalesCartColumns.All.Select(c => c.Key))
                || Current.CartColumns.Any(IsCustomizedColumn),
            _ => false,
        };
    }

    /// <summary>A cart column the layout hides or sizes itself.</summary>
    private static bool IsCustomizedColumn(CartColumnOption column) => !column.Visible || column.Width.HasValue;

    /// <summary>
    /// A colour the panel or its parent sets for itself, if it is one that can be read.
    /// </summary>
    private string? OwnColor(string key, Func<PanelStyle, string?> pick)
    {
        // The panel's own colour wins over its parent's. A value that cannot be parsed is skipped,
        // so a parent's readable colour still applies.
        foreach (var candidate in new[] { key, SalesPanels.ParentOf(key) })
        {
            if (candidate == null) continue;
            var style = Current.Find(candidate);
            if (style == null) continue;
            var value = pick(style);
            if (!string.IsNullOrEmpty(value) && LayoutColors.TryParse(value, out _)) return value;
        }
        return null;
    }

    internal System.Windows.Media.Color? BackgroundOf(string key) =>
        LayoutColors.TryParse(OwnColor(key, s => s.Background), out var color)
            ? color
            : ThemeColor("CardBackgroundBrush");

    internal Readability? ReadabilityOf(string key)
    {
        var background = OwnColor(key, s => s.Background);
        var text = OwnColor(key, s => s.TextColor);
        // With no colour of its own there is nothing to judge, so no readability is shown for
        // theme-only panels.
        if (background == null && text == null) return null;

        System.Windows.Media.Color? back = LayoutColors.TryParse(background, out var b)
            ? b : ThemeColor("CardBackgroundBrush");
        System.Windows.Media.Color? fore = LayoutColors.TryParse(text, out var f)
            ? f : ThemeColor("TextPrimaryBrush");

        // Needs both colours, including a theme lookup; when the theme has no brush the answer is
        // null.
        if (back is { } backColor && fore is { } foreColor) return new Readability(backColor, foreColor);
        return null;
    }

    #endregion

    #region Loading and changing

    /// <summary>Loads the layout this till shows, and where it comes from.</summary>
    public async Task LoadAsync()
    {
        if (_withApi == null) return;
        try
        {
            await _withApi(async api =>
            {
                var set = await api.GetAsync(Screen, _terminalId);
                HasShopLayout = set.ShopJson != null;
                HasTillLayout = set.TerminalJson != null;
                // A missing or unreadable effective layout falls back to the standard look.
                Use(SalesLayout.FromJsonOrStandard(set.EffectiveJson));
            });
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Sales screen layout could not be loaded: " + ex.Message);
        }
    }

    /// <summary>Puts a layout on screen as the saved one.</summary>
    public void Use(SalesLayout layout)
    {
        Current = layout;
        // The loaded layout becomes the baseline, so IsDirty is false until something differs from
        // it.
        _savedJson = layout.ToJson();
        OnPropertyChanged(nameof(LayoutName));
        SelectedPanel?.Reload();
        Changed();
    }

    /// <summary>Makes a change, recording an undo step when it changed anything.</summary>
    public void Edit(string? group, Action change)
    {
        var before = Current.ToJson();
        change();
        // A change that leaves the JSON as it was records no undo step and raises no change.
        if (Current.ToJson() == before) return;
        PushUndo(before, group);
        Changed();
    }

    /// <summary>Tells the screen and the panel list that the layout changed.</summary>
    public void Changed()
    {
        // Dirty means it differs from the last saved JSON, not merely that edits were made;
        // editing back to the saved state clears it.
        IsDirty = Current.ToJson() != _savedJson;
        foreach (var name in BoundNames) OnPropertyChanged(name);
        // The panel list recomputes its changed markers from the layout after every change, so
        // undo clears them too.
        foreach (var choice in PanelChoices) choice.IsChanged = IsPanelChanged(choice.Key);
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Replace(SalesLayout layout)
    {
        // Going through Edit gives a wholesale replacement one undo step, so import, preset and
        // reset-all can be undone.
        Edit(null, () => Current = layout);
        AfterWholeChange();
    }

    private void AfterWholeChange()
    {
        OnPropertyChanged(nameof(LayoutName));
        SelectedPanel?.Reload();
    }

    public void SetRightPanelShare(double share)
    {
        // Rounded to three places so that tiny pointer moves compare equal in JSON. Drag code
        // calls BeginDrag and EndDrag around this, since it records no undo step itself.
        Current.RightPanelShare = Math.Round(Math.Clamp(share, 0.18, 0.6), 3);
        Changed();
    }

    public void SetProductAreaShare(double share)
    {
        Current.ProductAreaShare = Math.Round(Math.Clamp(share, 0.2, 0.85), 3);
        Changed();
    }

    #endregion

    /// <summary>
    /// Switches the screen's editability on and off. Opening the editor does not open any
    /// panel. Leaving it warns about unsaved changes.
    /// </summary>
    /// <remarks>
    /// The question is asked here, not in the view's click handler, so that Escape - which
    /// calls Finish from the window - gets the same warning.
    /// </remarks>
    [RelayCommand]
    private void ToggleCustomize()
    {
        // Leaving goes through Finish so the unsaved-changes question is asked here as well.
        if (IsCustomizing) { Finish(); return; }
        if (!CanCustomize) return;
        // Each customise session starts with empty history, so undo cannot reach changes from an
        // earlier session.
        ClearHistory();
        // Nothing is chosen yet, so the editor shows its empty start screen until a panel is
        // picked.
        StatusMessage = null;
        SelectedPanel = null;
        IsCustomizing = true;
        CustomizeStarted?.Invoke(this, EventArgs.Empty);
    }

    private void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        _lastEditGroup = null;
        NotifyUndo();
    }

    /// <summary>
    /// <b>Opens a panel's editor.</b> Called by clicking the panel in the screen.
    /// </summary>
    [RelayCommand]
    private void EditPanel(string key)
    {
        // Keys outside the known panels are ignored, and nothing opens outside customise mode.
        if (!IsCustomizing || string.IsNullOrWhiteSpace(key)
            || SalesPanels.All.All(p => p.Key != key)) return;
        // Selecting the already open panel keeps its editor rather than building a new one.
        if (SelectedPanel?.Key == key) return;
        SelectedPanel = new PanelEditorViewModel(key, this);
    }

    /// <summary>
    /// <b>Closes the panel editor.</b> The editor goes back to its empty start screen.
    /// </summary>
    [RelayCommand]
    private void ShowStart() => SelectedPanel = null;

    #region Undo / redo

    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();

    /// <summary>
    /// The last edits of the same group merge into one undo step if they come quicker than
    /// this, so while a slider is being dragged the change is taken back in one step instead
    /// of one per step.
    /// </summary>
    private const double MergeWindowMs = 1500;
    private DateTime _lastEditAt;
    private string? _lastEditGroup;

    private void PushUndo(string before, string? group)
    {
        var now = DateTime.UtcNow;
        // An edit merges into the step already on the stack only when the same named group repeats
        // within the window. A null group never merges, and with no step on the stack there is
        // nothing to merge into.
        var merge = group != null && group == _lastEditGroup && _undo.Count > 0
            && (now - _lastEditAt).TotalMilliseconds < MergeWindowMs;
        // When merging, the older "before" stays on top, so one undo goes back to the state before
        // the whole run of edits.
        if (!merge) _undo.Push(before);
        _lastEditGroup = group;
        _lastEditAt = now;
        // Any new edit makes the redo steps stale, because they were taken from a branch that no
        // longer exists.
        _redo.Clear();
        NotifyUndo();
    }

    /// <summary>Records the layout as it is now as an undo step.</summary>
    public void Snapshot(bool force = false) => PushUndo(Current.ToJson(), force ? null : "snapshot");

    /// <summary>
    /// <b>Keeps the layout as it is when dragging starts</b>, so releasing the drag records
    /// one step however far it was moved.
    /// </summary>
    public void BeginDrag()
    {
        _dragStart = Current.ToJson();
    }

    /// <summary>Ends a hold that began with <see cref="BeginDrag"/>.</summary>
    public void EndDrag()
    {
        var start = _dragStart;
        // Only a drag that actually moved anything records a step. The start is cleared in every
        // case, so a stray EndDrag records nothing.
        if (start != null && start != Current.ToJson()) PushUndo(start, null);
        _dragStart = null;
    }

    private void NotifyUndo()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The state being left goes onto the other stack before it is replaced, so undo and redo
        // can each reverse the other.
        _redo.Push(Current.ToJson());
        Restore(_undo.Pop());
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Current.ToJson());
        Restore(_redo.Pop());
    }

    private void Restore(string json)
    {
        Current = SalesLayout.FromJsonOrStandard(json);
        // Ends any merge run, so the next edit after an undo starts its own step instead of
        // folding into one from before.
        _lastEditGroup = null;
        NotifyUndo();
        AfterWholeChange();
        Changed();
    }

    #endregion

    #region Resetting

    /// <summary>Puts the selected panel back to the standard look.</summary>
    [RelayCommand]
    private void ResetPanel()
    {
        if (SelectedPanel == null) return;
        var key = SelectedPanel.Key;
        Edit(null, () =>
        {
            // The whole reset is one Edit, so Undo restores all of the panel's settings together.
            Current.Panels.Remove(key);
            foreach (var item in SalesItems.All.Where(i => i.Panel == key))
                Current.Items.Remove(item.Key);
            if (key == "ProductCards") Current.Cards = new CardOptions();
            if (key == "Categories") Current.CategoryTabs = new CategoryTabOptions();
            if (key == "Cart")
            {
                Current.CartColumns.Clear();
                Current.CartRowHeight = null;
            }
        });
        // The open editor rereads the layout, because its fields still show the values that were
        // just removed.
        SelectedPanel.Reload();
    }

    [RelayCommand]
    private void ResetSizes()
    {
        Edit(null, () =>
        {
            Current.RightPanelShare = null;
            Current.ProductAreaShare = null;
        });
    }

    [RelayCommand]
    private void ResetAll()
    {
        // Nothing to reset, so no question is asked and no empty undo step is recorded.
        if (!IsChangedFromStandard) return;
        if (!Confirm(Text("UI.Layout.ConfirmResetAll",
                "Put the whole screen back to the standard look? Every panel's colours, fonts and sizes are reset.\n\nYou can still press Undo afterwards."),
                Text("UI.Layout.ResetAll", "Reset all")))
            return;

        Replace(SalesLayout.Standard());
        Status(Text("UI.Layout.StatusResetAll", "The standard look is on screen - press Save to keep it."), false);
    }

    [RelayCommand]
    private void Discard()
    {
        if (!IsDirty) return;
        if (!Confirm(Text("UI.Layout.ConfirmDiscard", "Throw away every change since the layout was last saved?"),
                Text("UI.Layout.Discard", "Discard changes")))
            return;
        DiscardChanges();
    }

    private void DiscardChanges()
    {
        // Unlike Replace, this is not undoable: the history is cleared with it.
        Current = SalesLayout.FromJsonOrStandard(_savedJson);
        ClearHistory();
        AfterWholeChange();
        Changed();
        Status("Changes discarded.", false);
    }

    #endregion

    /// <summary>
    /// <b>Ready-made looks the operator can put on screen at any time.</b>
    /// </summary>
    public IReadOnlyList<SalesLayoutPreset> Presets => SalesLayoutPresets.All;

    #region Exporting and importing

    /// <summary>The layout's name, for typing one in and for the export to carry it.</summary>
    public string LayoutName
    {
        get => Current.Name;
        set
        {
            // A blank name becomes "Standard"; other names are trimmed.
            Edit("LayoutName", () => Current.Name = string.IsNullOrWhiteSpace(value)
                ? "Standard" : value.Trim());
            // Raised again even when Edit found no change, so a binding that typed a blank or
            // padded name shows the normalised value.
            OnPropertyChanged(nameof(LayoutName));
        }
    }

    /// <summary>
    /// <b>Snaps the screen as it is being edited</b>, for the exported file. The host sets
    /// this.
    /// </summary>
    public Func<byte[]>? CapturePreview { get; set; }

    /// <summary>Replaces the whole layout with a ready-made look, and says what it is.</summary>
    [RelayCommand]
    private void ApplyPreset(SalesLayoutPreset? preset)
    {
        if (preset == null || !IsCustomizing) return;

        var nameTranslation = LocalizationService.Current?[preset.NameLocKey];
        // A missing translation comes back as the key itself, so the preset's key is shown
        // instead.
        var name = nameTranslation != null
            && nameTranslation != preset.NameLocKey
                ? nameTranslation
                : preset.Key;

        if (IsDirty && !Confirm(string.Format(Text("UI.Layout.ConfirmPreset",
                    "Put \"{0}\" on screen in place of your changes?\n\nYou can press Undo to get them back."), name),
                Text("UI.Layout.PresetsHeading", "Ready-made looks")))
            return;

        Replace(preset.Create());
        Status("\"" + Current.Name + "\" is on screen - change what you need, then Save.", false);
    }

    /// <summary>Puts the layout on screen as a file, to keep or send to an installation.</summary>
    public byte[] ExportBytes()
    {
        byte[]? picture = null;
        // Capture failures are swallowed and the export goes ahead without a picture.
        try { picture = CapturePreview?.Invoke(); }
        catch { /* the file is still good without the picture */ }

        return SalesLayoutPackage.Write(Current, Screen, picture, "QuadeLia");
    }

    /// <summary>
    /// Takes a layout from a file. Edits on top of it like any other change: the next save
    /// for the till records it, the next save for the shop saves it for the shop.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The file carries the layout of a different screen.
    /// </exception>
    public void ImportBytes(byte[] bytes)
    {
        var contents = SalesLayoutPackage.Read(bytes);
        // An exact comparison, so a file from another screen is never loaded into this one.
        if (!string.Equals(contents.Screen, Screen, StringComparison.Ordinal))
            throw new InvalidDataException("This layout file is for a different screen.");

        var layout = contents.Layout;
        // The name in the file's package overrides whatever name the layout inside it carries.
        layout.Name = contents.Name;
        Replace(layout);
    }

    [RelayCommand]
    private void Export()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Sales screen layout (*.bqlayout)|*.bqlayout",
            FileName = MakeFileName(Current.Name) + ".bqlayout",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            File.WriteAllBytes(dialog.FileName, ExportBytes());
            Status("Exported to " + dialog.FileName, false);
        }
        catch (Exception ex) { Status("Could not export: " + ex.Message, true); }
    }

    [RelayCommand]
    private void Import()
    {
        if (!IsCustomizing) return;

        // It replaces the layout wholesale, so unsaved edits would disappear without warning -
        // ask first.
        if (IsDirty && !Confirm(Text("UI.Layout.ConfirmImport",
                    "Your unsaved changes will be replaced by the layout in the file.\n\nYou can press Undo to get them back. Continue?"),
                Text("UI.Layout.Import", "Import")))
            return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Sales screen layout (*.bqlayout)|*.bqlayout",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            ImportBytes(File.ReadAllBytes(dialog.FileName));
            Status("Imported \"" + Current.Name + "\" - check the screen, then Save.", false);
        }
        catch (Exception ex) { Status("Could not import: " + ex.Message, true); }
    }

    /// <summary>A windows-safe file name out of a layout name - names are free text.</summary>
    private static string MakeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes a dash. A blank name falls back
        // to a fixed default.
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "sales-layout" : name)
            .Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        return safe.Trim();
    }

    #endregion

    #region Saving

    /// <summary>
    /// Saves the layout for the whole shop. Every till without its own layout shows this -
    /// and so does this till, if its own layout is removed on the way.
    /// </summary>
    [RelayCommand]
    private async Task SaveForShopAsync()
    {
        if (!CanCustomize || _withApi == null) return;
        // Taken before any await, so the baseline is set to what was sent even if edits happen
        // while it saves.
        var json = Current.ToJson();

        // Asked only when this till has its own layout. A Cancel counts as no.
        var alsoClearTill = HasTillLayout
            && Confirm("This till has its own layout, which it shows instead of the shop's. Remove it, so this till shows the shop layout too?",
                "Save for the shop");

        // When the till had its own layout and keeps it, it will not show what was just
        // saved for the shop. Say so, instead of leaving the screen and finding out.
        await SaveAsync(async api =>
        {
            await api.SaveShopAsync(Screen, json);
            // These flags are set only after the server call returns; a failure leaves them as
            // they were.
            HasShopLayout = true;
            if (alsoClearTill)
            {
                await api.DeleteTerminalAsync(Screen, _terminalId);
                HasTillLayout = false;
            }
        }, HasTillLayout && !alsoClearTill
                ? "Saved for the shop. This till keeps showing its own layout."
                : "Saved - every till without its own layout now shows this.",
            savedJson: json, keepCurrent: !HasTillLayout || alsoClearTill);
    }

    /// <summary>
    /// Saves the layout for this till only. Other tills are not affected.
    /// </summary>
    [RelayCommand]
    private async Task SaveForTillAsync()
    {
        if (!CanCustomize || _withApi == null) return;
        var json = Current.ToJson();

        await SaveAsync(async api =>
        {
            await api.SaveTerminalAsync(Screen, _terminalId, json);
            HasTillLayout = true;
        }, "Saved for this till only.", savedJson: json, keepCurrent: true);
    }

    /// <summary>
    /// Drops the till's own layout, so it shows the shop's again.
    /// </summary>
    [RelayCommand]
    private async Task UseShopLayoutAsync()
    {
        // There is nothing to remove unless the till has its own layout.
        if (!CanCustomize || _withApi == null || !HasTillLayout) return;
        if (IsDirty && !Confirm("Your unsaved changes will be lost. Continue?", "Use the shop layout")) return;

        await SaveAsync(api => api.DeleteTerminalAsync(Screen, _terminalId), "This till now shows the shop layout.",
            savedJson: null, keepCurrent: false);
        // Reload what the till ends up with, so the undo history and the baseline match the
        // screen - what is left behind must not undo into a layout the till stopped using.
        await LoadAsync();
        ClearHistory();
    }

    /// <summary>
    /// <b>Runs a save against the server and says how it went.</b>
    /// </summary>
    private async Task SaveAsync(Func<IScreenLayoutApiClient, Task> action, string done,
        string? savedJson, bool keepCurrent)
    {
        IsBusy = true;
        try
        {
            await _withApi!(action);
            // Failure skips this, so the layout stays marked as unsaved and the error is shown.
            if (savedJson != null && keepCurrent)
            {
                // The baseline moves to what was just saved - edits made while saving stay
                // marked as unsaved.
                _savedJson = savedJson;
                IsDirty = Current.ToJson() != _savedJson;
            }
            Status(done, error: false);
        }
        catch (Exception ex) { Status("The layout could not be saved: " + ex.Message, error: true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Asks whether unsaved changes should be kept, then stops editing.
    /// </summary>
    [RelayCommand]
    private void Done() => Finish();

    /// <summary>
    /// Asks whether unsaved changes should be kept, then stops editing.
    /// </summary>
    public bool Finish()
    {
        if (!IsCustomizing) return true;

        if (IsDirty)
        {
            var choice = AppDialog.Show(
                "You have unsaved layout changes. Save them for the whole shop?\n\nYes - save for the shop\nNo - throw the changes away",
                "Customize screen",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel keeps customise mode open, and false tells the caller that leaving was
            // refused.
            if (choice == MessageBoxResult.Cancel) return false;
            // The shop save is started but not awaited, so editing ends at once. Its result comes
            // later through the status message, and a failure leaves IsDirty set.
            if (choice == MessageBoxResult.Yes) _ = SaveForShopAsync(); else DiscardChanges();
        }

        SelectedPanel = null;
        IsCustomizing = false;
        StatusMessage = null;
        return true;
    }

    private void Status(string message, bool error)
    {
        StatusMessage = message;
        IsError = error;
    }

    #endregion

    /// <summary>The translation for a key, or the English text when there is none.</summary>
    internal static string Text(string key, string english)
    {
        var translated = LocalizationService.Current?[key];
        // The service returns the key itself when a translation is missing, so that counts as
        // missing too.
        return translated == null || translated == key ? english : translated;
    }
}
