/*
 * Backs a WPF report designer screen: a left-hand explorer lists the data sources, shipped
 * templates and saved designs the user may see, and the editor panels hold one report definition
 * as bindable properties and collections. Every way into a report (new from a source, template,
 * saved design, imported file or a host call) builds a definition, pushes it into the panels
 * through Load and then runs it. ToDefinition turns the panels back into a definition for running,
 * saving, exporting, picking values and rendering. API calls are funnelled through one gate so
 * they never overlap, and failures inside it surface only as StatusMessage text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// The Report Studio screen: pick a data source, a ready template or a saved report from the tree on the
/// left, shape the report on top, Run, then Save / Export / Print.
/// </summary>
public partial class ReportStudioViewModel : ObservableObject
{
    /// <summary>
    /// The API client supplies the catalogue synchronously and does designs, runs, history,
    /// favourites and PDF/XLSX rendering; the settings client is read only for the shop name on
    /// printed output.
    /// </summary>
    private readonly IReportStudioApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly BusinessModeContext _mode;
    private readonly CountryContext _country;
    /// <summary>
    /// Optional; when null the report pack screen cannot be opened, so CanCombine is false and pack
    /// designs cannot be opened from here.
    /// </summary>
    private readonly IShellNavigationService? _nav;

    /// <summary>
    /// The API-backed methods of this screen run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    /// <summary>
    /// Unfiltered catalogue and design lists; FilterExplorer copies the matching subset into the
    /// bound Sources, Templates and Designs collections after every search change or reload.
    /// </summary>
    private readonly List<StudioSourceItem> _allSources = new();
    private readonly List<StudioTemplateItem> _allTemplates = new();
    /// <summary>
    /// Not readonly because each reload replaces the whole list with a fresh one from
    /// ListDesignsAsync rather than editing it in place.
    /// </summary>
    private List<StudioDesignSummaryDto> _allDesigns = new();

    public ReportStudioViewModel(IReportStudioApiClient api, ISystemSettingsApiClient settings,
        PermissionContext permissions, LocalizationService loc, BusinessModeContext mode, CountryContext country,
        IShellNavigationService? nav = null)
    {
        _nav = nav;
        _api = api;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        _mode = mode;
        _country = country;

        // Each option list pairs an enum's integer value with a localized label, so combo boxes
        // bind to the int *Code properties and ToDefinition casts them back.
        AggregateOptions = Options<StudioAggregate>("RsAgg", withAuto: true);
        ShowAsOptions = Options<StudioShowAs>("RsShowAs");
        OperatorOptions = Options<StudioOperator>("RsOp");
        BucketOptions = Options<StudioDateBucket>("RsBucket");
        PresetOptions = Options<StudioPeriodPreset>("RsPreset");
        PaperOptions = Options<StudioPaperSize>("RsPaper");
        OrientationOptions = Options<StudioOrientation>("RsOrient");
        StyleOptions = Options<StudioHighlightStyle>("RsStyle");
        LogicOptions = Options<StudioLogic>("RsLogic");
        KindOptions = Options<StudioFieldKind>("RsKind");
        StageOptions = Options<StudioCalcStage>("RsStage");

        // The filter reads FieldSearch at the moment it is evaluated, so OnFieldSearchChanged only
        // has to call Refresh. It matches the localized label by current culture and the raw key
        // ordinally, both ignoring case; a blank search lets every field through.
        FieldsView = CollectionViewSource.GetDefaultView(AvailableFields);
        FieldsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(StudioFieldOption.Category)));
        FieldsView.Filter = o => o is StudioFieldOption f
            && (string.IsNullOrWhiteSpace(FieldSearch)
                || f.Label.Contains(FieldSearch, StringComparison.CurrentCultureIgnoreCase)
                || f.Key.Contains(FieldSearch, StringComparison.OrdinalIgnoreCase));

        // The catalogue loads synchronously here. The design list is started without being
        // awaited, and any failure it hits ends up in StatusMessage through RunExclusiveAsync
        // rather than escaping the constructor.
        LoadCatalogue();
        _ = RefreshDesignsAsync();
    }

    // ------------------------------ Vocabulary ------------------------------

    public IReadOnlyList<StudioOption> AggregateOptions { get; }
    public IReadOnlyList<StudioOption> ShowAsOptions { get; }
    public IReadOnlyList<StudioOption> OperatorOptions { get; }
    public IReadOnlyList<StudioOption> BucketOptions { get; }
    public IReadOnlyList<StudioOption> PresetOptions { get; }
    public IReadOnlyList<StudioOption> PaperOptions { get; }
    public IReadOnlyList<StudioOption> OrientationOptions { get; }
    public IReadOnlyList<StudioOption> StyleOptions { get; }
    public IReadOnlyList<StudioOption> LogicOptions { get; }
    public IReadOnlyList<StudioOption> KindOptions { get; }
    public IReadOnlyList<StudioOption> StageOptions { get; }

    /// <summary>
    /// Builds labels from "{prefix}.{member}", so StudioPaperSize.A4 with prefix "RsPaper" looks up
    /// "RsPaper.A4". Distinct drops repeated values from enums whose members share a number, so
    /// each value appears once. The optional Auto entry comes first and uses -1.
    /// </summary>
    private IReadOnlyList<StudioOption> Options<T>(string prefix, bool withAuto = false) where T : struct, Enum
    {
        var list = new List<StudioOption>();
        if (withAuto) list.Add(new StudioOption(-1, _loc[$"{prefix}.Auto"]));
        list.AddRange(Enum.GetValues<T>().Distinct().Select(v => new StudioOption(Convert.ToInt32(v), _loc[$"{prefix}.{v}"])));
        return list;
    }

    /// <summary>
    /// The language code sent with runs: Urdu and Arabic map to "ur" and "ar", and every other
    /// language falls back to "en".
    /// </summary>
    private string Language => _loc.CurrentLanguage switch
    {
        AppLanguage.Urdu => "ur",
        AppLanguage.Arabic => "ar",
        _ => "en",
    };

    /// <summary>
    /// The second argument is the same Settings view permission that RefreshFieldLists uses to
    /// reveal sensitive fields, so the server is told what the editor offered.
    /// </summary>
    private StudioRunContextDto Context =>
        new(Language, _permissions.CanView(PermissionModule.Settings), _mode.CurrentType.ToString(),
            _country.CurrentCountry.ToString());

    /// <summary>
    /// A source is offered only when it applies to the current business mode and country and the
    /// user may view its permission module; Load and the host entry points also refuse any source
    /// that fails this test.
    /// </summary>
    private bool SourceAllowed(StudioSourceDto s) => s.AppliesTo(_mode.CurrentType.ToString(), _country.CurrentCountry.ToString())
        && _permissions.CanView(s.Permission);

    // ------------------------------ Explorer ------------------------------

    /// <summary>
    /// What the left tree shows: data sources, ready templates and saved reports.
    /// Saved reports are reloaded after every save and every delete; the other two sections are loaded once.
    /// </summary>
    public ObservableCollection<StudioSourceItem> Sources { get; } = new();
    public ObservableCollection<StudioTemplateItem> Templates { get; } = new();
    public ObservableCollection<StudioDesignSummaryDto> Designs { get; } = new();
    public ObservableCollection<StudioDesignVersionDto> History { get; } = new();

    [ObservableProperty] private string sourceSearch = string.Empty;
    [ObservableProperty] private string designSearch = string.Empty;
    [ObservableProperty] private bool showLibrarySources = true;

    [ObservableProperty] private int? currentDesignId;

    /// <summary>
    /// Templates are kept only when their definition's source survived SourceAllowed, so a template
    /// never points at a source the user cannot open. Library-backed sources get "☰ " in front of
    /// their localized group name.
    /// </summary>
    private void LoadCatalogue()
    {
        _allSources.Clear();
        foreach (var s in _api.GetSources().Where(SourceAllowed))
            _allSources.Add(new StudioSourceItem(s, _loc[s.NameKey], _loc[s.DescriptionKey],
                (s.LibraryReportId == null ? "" : "☰ ") + _loc["RptGrp." + s.Group], s.LibraryReportId is not null));
        var sourceIds = _allSources.Select(s => s.Dto.Id).ToHashSet();

        _allTemplates.Clear();
        foreach (var t in _api.GetTemplates().Where(t => sourceIds.Contains(t.Definition.SourceId)))
            _allTemplates.Add(new StudioTemplateItem(t, _loc["RsTpl." + t.Id], _loc["RsTpl." + t.Id + ".Q"],
                _loc["RptGrp." + t.Group]));

        FilterExplorer();
    }

    /// <summary>
    /// Filters the sources and templates against the source search box and the saved reports against the
    /// design search box.
    /// </summary>
    private void FilterExplorer()
    {
        // Sorting on IsLibrary puts ordinary sources (false) ahead of library ones, then orders by
        // group and name. Unticking ShowLibrarySources hides library sources entirely.
        Sources.Clear();
        foreach (var s in _allSources.Where(s => (ShowLibrarySources || !s.IsLibrary)
                                                 && MatchesSearch(s.Name, s.Description, s.Group)).OrderBy(s => s.IsLibrary).ThenBy(s => s.Group).ThenBy(s => s.Name))
            Sources.Add(s);

        Templates.Clear();
        foreach (var t in _allTemplates.Where(t => MatchesSearch(t.Name, t.Description, t.Group)))
            Templates.Add(t);

        Designs.Clear();
        // A design matches when its name or its folder contains the search text; a null folder is
        // treated as empty.
        foreach (var d in _allDesigns.Where(d => string.IsNullOrWhiteSpace(DesignSearch)
                                                 || d.Name.Contains(DesignSearch, StringComparison.CurrentCultureIgnoreCase)
                                                 || (d.Folder ?? "").Contains(DesignSearch, StringComparison.CurrentCultureIgnoreCase)))
            Designs.Add(d);
    }

    /// <summary>All data access goes through this so two calls never overlap.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // SemaphoreSlim is not reentrant, so an operation passed in here must never call
        // RunExclusiveAsync itself or it waits forever. Callers run several gated steps one after
        // another instead of nesting them.
        await _dbGate.WaitAsync();
        try { await operation(); }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { _dbGate.Release(); }
    }

    private async Task RefreshDesignsAsync()
    {
        await RunExclusiveAsync(async () =>
        {
            // Without Report Studio view permission the saved-design list stays empty and no
            // request is made.
            if (!_permissions.CanView(PermissionModule.ReportStudio)) return;
            _allDesigns = (await _api.ListDesignsAsync()).ToList();
            FilterExplorer();
        });
    }

    /// <summary>
    /// The catalogue item the current report was built from.
    /// </summary>
    public bool HasSource => CurrentSource is not null;
    public string SourceName => CurrentSource?.Name ?? string.Empty;
    /// <summary>
    /// Defaults to true when no source is chosen, so the period controls stay visible on an empty
    /// editor.
    /// </summary>
    public bool UsesPeriod => CurrentSource?.Dto.UsesPeriod ?? true;
    public bool IsLibrarySource => CurrentSource?.IsLibrary ?? false;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSource), nameof(SourceName), nameof(UsesPeriod), nameof(IsLibrarySource))]
    private StudioSourceItem? currentSource;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCustomPeriod), nameof(IsLastNDays))]
    private int presetCode = (int)StudioPeriodPreset.ThisMonth;
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private int periodDays = 30;

    public bool IsCustomPeriod => PresetCode == (int)StudioPeriodPreset.Custom;
    public bool IsLastNDays => PresetCode == (int)StudioPeriodPreset.LastNDays;

    // ------------------------------ Report name / folder ------------------------------

    [ObservableProperty] private string reportName = string.Empty;
    [ObservableProperty] private string folder = string.Empty;
    [ObservableProperty] private string description = string.Empty;

    /// <summary>
    /// Kept as text so the boxes can be blank; ToDefinition sends null for blank, zero, negative or
    /// non-numeric entries.
    /// </summary>
    [ObservableProperty] private string libraryDays = string.Empty;
    [ObservableProperty] private string libraryTopN = string.Empty;

    // ------------------------------ Columns ------------------------------

    public ObservableCollection<StudioFieldOption> AvailableFields { get; } = new();
    public ICollectionView FieldsView { get; }
    [ObservableProperty] private string fieldSearch = string.Empty;

    public ObservableCollection<StudioFieldOption> FieldChoices { get; } = new();
    public ObservableCollection<StudioColumnItem> Columns { get; } = new();
    public ObservableCollection<StudioCalcItem> Calculations { get; } = new();
    public StudioConditionGroupItem Filter { get; } = new();
    public StudioConditionGroupItem Having { get; } = new();
    public ObservableCollection<StudioGroupItem> Groups { get; } = new();
    public ObservableCollection<StudioSortItem> Sorts { get; } = new();
    public ObservableCollection<StudioHighlightItem> Highlights { get; } = new();

    [ObservableProperty] private bool summaryOnly = true;
    [ObservableProperty] private string topNText = string.Empty;
    [ObservableProperty] private bool topNPerGroup;
    [ObservableProperty] private bool pivotEnabled;
    [ObservableProperty] private string pivotField = string.Empty;
    [ObservableProperty] private int pivotBucketCode;
    [ObservableProperty] private bool pivotRowTotal = true;
    [ObservableProperty] private int pivotMaxColumns = 36;
    [ObservableProperty] private bool hideZeroRows;
    [ObservableProperty] private bool showGrandTotal = true;
    [ObservableProperty] private bool showRowNumbers;
    [ObservableProperty] private bool distinctRows;
    [ObservableProperty] private bool compactGroups;

    /// <summary>The distinct values of the field a condition's value list is being picked for.</summary>
    public ObservableCollection<string> DistinctValues { get; } = new();

    // ------------------------------ Print page ------------------------------

    [ObservableProperty] private int paperCode = (int)StudioPaperSize.A4;
    [ObservableProperty] private int orientationCode = (int)StudioOrientation.Portrait;
    [ObservableProperty] private double marginMm = 10;
    [ObservableProperty] private double fontSize = 8.5;
    [ObservableProperty] private string pageTitle = string.Empty;
    [ObservableProperty] private string pageSubtitle = string.Empty;
    [ObservableProperty] private string headerText = string.Empty;
    [ObservableProperty] private string footerText = string.Empty;
    [ObservableProperty] private bool showShopName = true;
    [ObservableProperty] private bool showFilters = true;
    [ObservableProperty] private bool showPrintedAt = true;
    [ObservableProperty] private bool showPageNumbers = true;
    [ObservableProperty] private bool gridlines = true;
    [ObservableProperty] private bool zebra = true;
    [ObservableProperty] private string accentColor = "#1F4E79";

    // ------------------------------ Result ------------------------------

    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private StudioResultDto? result;
    [ObservableProperty] private string resultSummary = string.Empty;
    public ObservableCollection<StudioRowOutDto> Rows { get; } = new();

    public string FieldLabel(string key)
    {
        // Calculations take precedence over source fields with the same key, compared ignoring
        // case. A calculation with a blank caption shows its key.
        var calc = Calculations.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
        if (calc != null)
            return string.IsNullOrWhiteSpace(calc.Caption) ? calc.Key : calc.Caption;
        // The code treats a lookup that returns its own key as missing, so an untranslated key
        // "Qty" shows as "Qty" rather than "RptCol.Qty".
        var name = "RptCol." + key;
        var localized = _loc[name];
        return localized == name ? key : localized;
    }

    public string ValueLabel(string value)
    {
        // Dimension values such as status codes get a label when an "RptVal." entry exists;
        // otherwise the raw value is shown.
        var name = "RptVal." + value;
        var localized = _loc[name];
        return localized == name ? value : localized;
    }

    public string Header(StudioColumnOutDto c)
    {
        string title;
        // A user caption is used exactly as typed. Only a generated title gets suffixes: a column
        // with ShowAs other than Value and a date bucket set ends up as "Title (show-as label)
        // (bucket label)".
        if (!string.IsNullOrWhiteSpace(c.CaptionText)) title = c.CaptionText;
        else
        {
            var localized = _loc[c.CaptionKey];
            title = localized == c.CaptionKey ? c.Key : localized;
        }
        if (string.IsNullOrWhiteSpace(c.CaptionText))
        {
            if (c.ShowAs != StudioShowAs.Value) title += " (" + _loc["RsShowAs." + c.ShowAs] + ")";
            if (c.Bucket != StudioDateBucket.None) title += " (" + _loc["RsBucket." + c.Bucket] + ")";
        }
        // Pivot columns carry the pivot value as a prefix, giving headers like "January · Total"
        // with the prefix passed through ValueLabel.
        if (c.Prefix is not null) return ValueLabel(c.Prefix) + " · " + title;
        return title;
    }

    /// <summary>
    /// The field lists depend on the source, so they are rebuilt every time the source changes.
    /// </summary>
    private void SetSource(StudioSourceItem? source)
    {
        CurrentSource = source;
        RefreshFieldLists();
    }

    /// <summary>The source's fields first, then the user's calculations.</summary>
    private void RefreshFieldLists()
    {
        AvailableFields.Clear();
        FieldChoices.Clear();
        if (CurrentSource is null) return;

        // Sensitive fields are shown only to users who may view Settings; everyone else never sees
        // them in the picker or the condition lists.
        var allowSensitive = _permissions.CanView(PermissionModule.Settings);
        var all = new List<StudioFieldOption>();
        foreach (var f in CurrentSource.Dto.Fields.Where(f => allowSensitive || !f.Sensitive))
        {
            var cat = _loc["RsCat." + f.Category];
            // A category without a translation keeps its raw name as the group heading.
            all.Add(new StudioFieldOption(f.Key, FieldLabel(f.Key), cat == "RsCat." + f.Category ? f.Category : cat, f.Kind, false, f.Sensitive));
        }
        // Calculations with a blank key are left out here, as they are in ToDefinition, so an
        // unnamed calculation can be neither picked nor sent.
        foreach (var c in Calculations.Where(c => !string.IsNullOrWhiteSpace(c.Key)))
            all.Add(new StudioFieldOption(c.Key.Trim(), FieldLabel(c.Key), _loc["RsCat.Calculations"], (StudioFieldKind)c.KindCode, true, false));

        // AvailableFields keeps source order and feeds the grouped, searchable FieldsView;
        // FieldChoices holds the same options sorted by label for the drop-down lists and for the
        // first-field defaults used by the Add commands.
        foreach (var f in all) AvailableFields.Add(f);
        foreach (var f in all.OrderBy(f => f.Label, StringComparer.CurrentCultureIgnoreCase)) FieldChoices.Add(f);
        FieldsView.Refresh();
    }

    // ------------------------------ Definition in / out ------------------------------

    public StudioReportDefinition ToDefinition() => new()
    {
        Name = ReportName,
        Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
        SourceId = CurrentSource?.Dto.Id ?? string.Empty,
        Period = new StudioPeriod
        {
            Preset = (StudioPeriodPreset)PresetCode,
            From = FromDate,
            To = ToDate,
            Days = PeriodDays,
        },
        Columns = Columns.Select(c => c.ToModel()).ToList(),
        Calculations = Calculations.Where(c => !string.IsNullOrWhiteSpace(c.Key)).Select(c => c.ToModel()).ToList(),
        Filter = Filter.ToModel(),
        Having = Having.ToModel(),
        Groups = Groups.Where(g => !string.IsNullOrWhiteSpace(g.Field)).Select(g => g.ToModel()).ToList(),
        SummaryOnly = SummaryOnly,
        Sort = Sorts.Where(s => !string.IsNullOrWhiteSpace(s.Field))
            .Select(s => new StudioSortKey { Field = s.Field, Descending = s.Descending }).ToList(),
        TopN = int.TryParse(TopNText, out var top) && top > 0 ? top : null,
        TopNPerGroup = TopNPerGroup,
        Pivot = PivotEnabled && !string.IsNullOrWhiteSpace(PivotField)
            ? new StudioPivot { Field = PivotField, Bucket = (StudioDateBucket)PivotBucketCode, RowTotal = PivotRowTotal, MaxColumns = PivotMaxColumns }
            : null,
        Highlights = Highlights.Where(h => !string.IsNullOrWhiteSpace(h.Column)).Select(h => h.ToModel()).ToList(),
        Options = new StudioOptions
        {
            HideZeroRows = HideZeroRows,
            ShowGrandTotal = ShowGrandTotal,
            ShowRowNumbers = ShowRowNumbers,
            Distinct = DistinctRows,
            CompactGroups = CompactGroups,
        },
        Page = new StudioPage
        {
            Size = (StudioPaperSize)PaperCode,
            Orientation = (StudioOrientation)OrientationCode,
            MarginMm = MarginMm,
            FontSize = FontSize,
            Title = NullIfBlank(PageTitle),
            Subtitle = NullIfBlank(PageSubtitle),
            HeaderText = NullIfBlank(HeaderText),
            FooterText = NullIfBlank(FooterText),
            ShowShopName = ShowShopName,
            ShowFilters = ShowFilters,
            ShowPrintedAt = ShowPrintedAt,
            ShowPageNumbers = ShowPageNumbers,
            Gridlines = Gridlines,
            Zebra = Zebra,
            AccentColor = string.IsNullOrWhiteSpace(AccentColor) ? "#1F4E79" : AccentColor.Trim(),
        },
        LibraryDays = int.TryParse(LibraryDays, out var days) && days > 0 ? days : null,
        LibraryTopN = int.TryParse(LibraryTopN, out var topN) && topN > 0 ? topN : null,
    };

    /// <summary>
    /// Page texts that are empty or whitespace become null so the definition does not carry blank
    /// headings.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The inverse of <see cref="ToDefinition"/>: fills every panel from a definition. A definition whose
    /// source is not offered here (unknown, or hidden by mode, country or permission) is refused, and the
    /// editor keeps what it held.
    /// </summary>
    private bool Load(StudioReportDefinition d, int? designId = null, string? folder = null)
    {
        // Source ids are compared ignoring case, the same way StartFromSourceAsync looks them up.
        var source = _allSources.FirstOrDefault(s => string.Equals(s.Dto.Id, d.SourceId, StringComparison.OrdinalIgnoreCase));
        if (source is null) { StatusMessage = "This report's data source is not available to you here."; return false; }

        // Passing no design id (templates, imports, new reports) detaches the editor from any
        // saved design, so a later Save creates a new one.
        CurrentDesignId = designId;
        ReportName = d.Name;
        Folder = folder ?? string.Empty;
        Description = d.Description ?? string.Empty;
        PresetCode = (int)d.Period.Preset;
        // Missing dates fall back to the same first-of-month and today defaults as a fresh editor.
        FromDate = d.Period.From ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToDate = d.Period.To ?? DateTime.Today;
        PeriodDays = d.Period.Days;

        // Calculations come first: the field lists and labels below include them.
        Calculations.Clear();
        foreach (var c in d.Calculations) Calculations.Add(StudioCalcItem.From(c));
        SetSource(source);

        // Columns are rebuilt only after SetSource so FieldLabel can resolve both source fields
        // and calculations for their labels.
        Columns.Clear();
        foreach (var c in d.Columns) Columns.Add(StudioColumnItem.From(c, FieldLabel(c.Field)));
        Filter.Load(d.Filter);
        Having.Load(d.Having);
        Groups.Clear();
        foreach (var g in d.Groups) Groups.Add(StudioGroupItem.From(g));
        Sorts.Clear();
        foreach (var s in d.Sort) Sorts.Add(new StudioSortItem { Field = s.Field, Descending = s.Descending });
        Highlights.Clear();
        foreach (var h in d.Highlights) Highlights.Add(StudioHighlightItem.From(h));

        SummaryOnly = d.SummaryOnly;
        TopNText = d.TopN?.ToString() ?? string.Empty;
        TopNPerGroup = d.TopNPerGroup;
        PivotEnabled = d.Pivot is not null;
        PivotField = d.Pivot?.Field ?? string.Empty;
        PivotBucketCode = (int)(d.Pivot?.Bucket ?? StudioDateBucket.None);
        PivotRowTotal = d.Pivot?.RowTotal ?? true;
        // No pivot in the definition restores the editor defaults: no field, no bucket, row total
        // on and 36 columns.
        PivotMaxColumns = d.Pivot?.MaxColumns ?? 36;
        HideZeroRows = d.Options.HideZeroRows;
        ShowGrandTotal = d.Options.ShowGrandTotal;
        ShowRowNumbers = d.Options.ShowRowNumbers;
        DistinctRows = d.Options.Distinct;
        CompactGroups = d.Options.CompactGroups;

        PaperCode = (int)d.Page.Size;
        OrientationCode = (int)d.Page.Orientation;
        MarginMm = d.Page.MarginMm;
        FontSize = d.Page.FontSize;
        PageTitle = d.Page.Title ?? string.Empty;
        PageSubtitle = d.Page.Subtitle ?? string.Empty;
        HeaderText = d.Page.HeaderText ?? string.Empty;
        FooterText = d.Page.FooterText ?? string.Empty;
        ShowShopName = d.Page.ShowShopName;
        ShowFilters = d.Page.ShowFilters;
        ShowPrintedAt = d.Page.ShowPrintedAt;
        ShowPageNumbers = d.Page.ShowPageNumbers;
        Gridlines = d.Page.Gridlines;
        Zebra = d.Page.Zebra;
        AccentColor = d.Page.AccentColor;
        LibraryDays = d.LibraryDays?.ToString() ?? string.Empty;
        LibraryTopN = d.LibraryTopN?.ToString() ?? string.Empty;

        // History belongs to a saved design; OpenDesignAsync reloads it after Load succeeds.
        History.Clear();
        StatusMessage = null;
        return true;
    }

    // ------------------------------ Loading ------------------------------

    [RelayCommand]
    private async Task NewFromSourceAsync(StudioSourceItem? source)
    {
        if (source is null) return;
        // A new report starts with the source's default columns in detail mode and the editor's
        // default period, since the definition sets no period.
        var definition = new StudioReportDefinition
        {
            Name = source.Name,
            SourceId = source.Dto.Id,
            SummaryOnly = false,
            Columns = source.Dto.DefaultColumns.Select(c => new StudioColumn { Field = c }).ToList(),
        };
        if (Load(definition)) await RunAsync();
    }

    /// <summary>
    /// For the host: opens a source, optionally with an explicit custom period, and runs it.
    /// </summary>
    public async Task StartFromSourceAsync(string sourceId, DateTime? from = null, DateTime? to = null)
    {
        var source = _allSources.FirstOrDefault(s => string.Equals(s.Dto.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source is null) { StatusMessage = "This report's data source is not available to you here."; return; }
        var definition = new StudioReportDefinition
        {
            Name = source.Name,
            SourceId = source.Dto.Id,
            SummaryOnly = false,
            Columns = source.Dto.DefaultColumns.Select(c => new StudioColumn { Field = c }).ToList(),
        };
        // A custom period is applied only when both dates are given; with only one of them the
        // definition keeps its own period.
        if (from is not null && to is not null)
            definition.Period = new StudioPeriod { Preset = StudioPeriodPreset.Custom, From = from.Value, To = to.Value };
        if (Load(definition)) await RunAsync();
    }

    /// <summary>As <see cref="StartFromSourceAsync"/>, but from one of the shipped templates.</summary>
    public async Task StartFromTemplateAsync(string templateId, DateTime? from = null, DateTime? to = null)
    {
        // Template ids are compared exactly, unlike the case-insensitive source lookup. A template
        // missing here is one whose source was filtered out, which is why the message talks about
        // the data source.
        var t = _allTemplates.FirstOrDefault(t => t.Dto.Id == templateId);
        if (t is null) { StatusMessage = "This report's data source is not available to you here."; return; }
        // The serialize/deserialize round trip yields a separate definition, so setting its name
        // and description leaves the catalogue template unchanged.
        var definition = ReportStudioFiles.Deserialize(ReportStudioFiles.Serialize(t.Dto.Definition));
        definition.Name = t.Name;
        definition.Description = t.Description;
        if (from is not null && to is not null)
            definition.Period = new StudioPeriod { Preset = StudioPeriodPreset.Custom, From = from.Value, To = to.Value };
        if (Load(definition)) await RunAsync();
    }

    public bool CanCombine => _nav is not null;

    /// <summary>
    /// Opens the "Report pack" screen in a new scope.
    /// </summary>
    private ReportPackViewModel? OpenPack()
    {
        if (_nav is null) return null;
        // The pack screen gets its own scope from the navigation service and is shown under a
        // localized title; callers receive null when there is no navigation service.
        var pack = _nav.CreateInNewScope<ReportPackViewModel>();
        _nav.ShowViewModel(pack, _loc["UI.RsPackTitle"]);
        return pack;
    }

    [RelayCommand]
    private void CombineReports() => OpenPack();

    [RelayCommand]
    private async Task OpenTemplateAsync(StudioTemplateItem? template)
    {
        if (template is null) return;
        var definition = ReportStudioFiles.Deserialize(ReportStudioFiles.Serialize(template.Dto.Definition));
        definition.Name = template.Name;
        definition.Description = template.Description;
        if (Load(definition)) await RunAsync();
    }

    [RelayCommand]
    private async Task OpenDesignAsync(StudioDesignSummaryDto? summary)
    {
        if (summary is null) return;
        StudioDesignDto? design = null;
        // A failed fetch leaves design null with the exception message already in StatusMessage;
        // the not-found text is set only when no message is present.
        await RunExclusiveAsync(async () => design = await _api.GetDesignAsync(summary.Id));
        if (design is null) { if (StatusMessage is null) StatusMessage = "That report no longer exists - it may have been deleted."; return; }
        // Designs saved with the "pack" source id are combined report packs; they open in the pack
        // screen and never load into this editor.
        if (design.Definition.SourceId == "pack")
        {
            var pack = OpenPack();
            if (pack is not null) await pack.OpenAsync(design);
            return;
        }
        // Load, history and run are three separate gated steps in sequence, since nesting them
        // inside one gated block would block on the gate.
        if (!Load(design.Definition, design.Id, design.Folder)) return;
        await LoadHistoryAsync();
        await RunAsync();
    }

    /// <summary>
    /// Without a current design id the history just stays empty.
    /// </summary>
    private Task LoadHistoryAsync() => RunExclusiveAsync(async () =>
    {
        History.Clear();
        if (CurrentDesignId is { } id)
            foreach (var v in await _api.GetHistoryAsync(id)) History.Add(v);
    });

    // ------------------------------ Run / save / export ------------------------------

    [RelayCommand]
    private async Task RunAsync()
    {
        await RunExclusiveAsync(async () =>
        {
            // Checks go in order: permission, then a chosen source, then at least one column; the
            // first failure sets its message and nothing is sent.
            if (!_permissions.CanView(PermissionModule.ReportStudio))
            {
                StatusMessage = "You don't have permission to use Report Studio.";
                return;
            }
            if (CurrentSource is null)
            {
                StatusMessage = "Choose a data source, a template or a saved report on the left.";
                return;
            }
            if (Columns.Count == 0) { StatusMessage = "Choose at least one column."; return; }

            IsBusy = true;
            try
            {
                // The definition is rebuilt from the panels on every run, so unsaved edits are
                // what runs.
                Result = await _api.RunAsync(ToDefinition(), Context);
                Rows.Clear();
                foreach (var r in Result.Rows) Rows.Add(r);
                // The summary format receives the detail row count, source row count, and the
                // result's from and to dates in that order, the dates as dd-MMM-yyyy.
                ResultSummary = string.Format(_loc["UI.RsResultSummary"], Result.DetailRowCount,
                    Result.SourceRowCount, Result.From.ToString("dd-MMM-yyyy"), Result.To.ToString("dd-MMM-yyyy"));
                // Server warnings win over the empty-result message; a result with rows and no
                // warnings clears the status line.
                StatusMessage = Result.Warnings.Count > 0 ? string.Join(" ", Result.Warnings)
                    : Result.DetailRowCount == 0 ? "Nothing to show for these filters." : null;
                // Raised only after Rows has been refilled, so listeners such as a view rebuilding
                // its grid columns see the new data.
                ResultChanged?.Invoke(this, EventArgs.Empty);
            }
            finally { IsBusy = false; }
        });
    }

    public event EventHandler? ResultChanged;

    /// <summary>
    /// Save overwrites the open design when there is one and otherwise creates a new one; Save As
    /// New always passes null.
    /// </summary>
    [RelayCommand] private Task SaveAsync() => SaveCoreAsync(CurrentDesignId);
    [RelayCommand] private Task SaveAsNewAsync() => SaveCoreAsync(null);

    private bool CanBuildReports => _permissions.CanView(PermissionModule.ReportStudio);

    private Task SaveCoreAsync(int? id)
    {
        return RunExclusiveAsync(async () =>
        {
            if (CurrentSource is null) { StatusMessage = "Choose a data source first."; return; }
            if (!CanBuildReports) { StatusMessage = "You don't have permission to save reports."; return; }
            if (string.IsNullOrWhiteSpace(ReportName)) { StatusMessage = "Give the report a name."; return; }
            // The id returned becomes the current design, so saving a new report once turns the
            // next Save into an update of it.
            var newId = await _api.SaveDesignAsync(id, ReportName, Folder, ToDefinition());
            CurrentDesignId = newId;
            // The explorer list and version history are reloaded after each save so the new entry
            // and version show up.
            _allDesigns = (await _api.ListDesignsAsync()).ToList();
            FilterExplorer();
            History.Clear();
            foreach (var v in await _api.GetHistoryAsync(newId)) History.Add(v);
            StatusMessage = "Saved - " + ReportName + ".";
        });
    }

    [RelayCommand]
    private Task DeleteAsync() => RunExclusiveAsync(async () =>
    {
        // Nothing happens when no saved design is open. After deletion the editor keeps its
        // contents but is detached, so a later Save creates a new design.
        if (CurrentDesignId is not { } id) return;
        if (!_permissions.CanDelete(PermissionModule.ReportStudio)) { StatusMessage = "You don't have permission to delete reports."; return; }
        await _api.DeleteDesignAsync(id);
        CurrentDesignId = null;
        History.Clear();
        _allDesigns = (await _api.ListDesignsAsync()).ToList();
        FilterExplorer();
        StatusMessage = "Deleted - " + ReportName + ".";
    });

    [RelayCommand]
    private Task ToggleFavoriteAsync(StudioDesignSummaryDto? summary) => RunExclusiveAsync(async () =>
    {
        if (summary is null || !CanBuildReports) return;
        // Sends the opposite of the summary's current flag, then reloads the list so the star
        // reflects the server state.
        await _api.SetFavoriteAsync(summary.Id, !summary.IsFavorite);
        _allDesigns = (await _api.ListDesignsAsync()).ToList();
        FilterExplorer();
    });

    /// <summary>Puts an old version of the saved report back as the current one, then reopens it.</summary>
    [RelayCommand]
    private async Task RestoreVersionAsync(StudioDesignVersionDto? version)
    {
        // Restoring needs an open saved design; the version comes from the History list filled for
        // that design.
        if (version is null || CurrentDesignId is not { } id) return;
        if (!CanBuildReports) { StatusMessage = "You don't have permission to save reports."; return; }
        await RunExclusiveAsync(() => _api.RestoreVersionAsync(id, version.Version));
        // OpenDesignAsync reads only the summary's Id, so the other fields built from the editor
        // only fill out the constructor. Reopening reloads the restored definition, its history
        // and a fresh run.
        await OpenDesignAsync(new StudioDesignSummaryDto(id, ReportName, Folder, null, CurrentSource?.Dto.Id ?? "", false, 0, null));
    }

    /// <summary>
    /// Writes the report definition to a shareable .bqreport file.
    /// </summary>
    [RelayCommand]
    private void ExportReportFile()
    {
        // Exporting the definition needs a source but no run result, unlike the data exports
        // below.
        if (CurrentSource is null) return;
        if (!_permissions.CanExport(PermissionModule.ReportStudio)) { StatusMessage = "You don't have permission to export reports."; return; }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Report Studio file|*.bqreport",
            FileName = SafeFileName(ReportName) + ".bqreport",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The file is written as UTF-8 without a byte-order mark, whereas the CSV export
            // writes one.
            File.WriteAllText(dialog.FileName, ReportStudioFiles.ToFile(ToDefinition()), new System.Text.UTF8Encoding(false));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex) { StatusMessage = "Export failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task ImportReportFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Report Studio file|*.bqreport|All files|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Reading, parsing and loading errors all land in StatusMessage. A file whose source
            // is not offered here is refused by Load and the editor keeps its current report.
            var def = ReportStudioFiles.FromFile(await File.ReadAllTextAsync(dialog.FileName));
            if (Load(def)) await RunAsync();
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
    }

    private static string SafeFileName(string? name)
    {
        // Each character invalid in file names becomes '-', so "Sales/Q1" becomes "Sales-Q1"; a
        // blank name becomes "Report", and anything longer than 80 characters is cut to 80.
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "Report" : name)
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
        return safe.Length > 80 ? safe[..80] : safe;
    }

    /// <summary>
    /// The print model shared by the Excel and PDF exports: the shop name, every header and every
    /// value-label map come from here.
    /// </summary>
    private async Task<StudioPrintRequestDto> PrintRequestAsync(StudioResultDto r)
    {
        string? shop = null;
        // A failure reading the business name leaves ShopName null instead of stopping the export.
        try { shop = await _settings.GetValueAsync("General.BusinessName"); } catch { /* printing is best effort */ }

        var labels = new Dictionary<string, string>();
        // Value labels are collected only from string cells of dimension columns and from row
        // labels, each distinct value once, so the renderer can translate them without calling
        // back into this view model.
        for (var i = 0; i < r.Columns.Count; i++)
            if (r.Columns[i].Kind == StudioFieldKind.Dimension)
                foreach (var v in r.Rows.Select(x => x.Cells[i] as string).Where(v => v is not null).Select(v => v!).Distinct())
                    labels[v] = ValueLabel(v);
        foreach (var l in r.Rows.Select(x => x.Label).Where(l => l is not null).Select(l => l!).Distinct())
            labels[l] = ValueLabel(l);

        return new StudioPrintRequestDto
        {
            Title = string.IsNullOrWhiteSpace(PageTitle) ? (string.IsNullOrWhiteSpace(ReportName) ? SourceName : ReportName) : PageTitle,
            FilterLine = FilterLine(r),
            ShopName = shop,
            Headers = r.Columns.Select(Header).ToList(),
            ValueLabels = labels,
            TotalLabel = _loc["UI.ReportTotal"],
            PrintedLabel = _loc["UI.ReportPrinted"],
            PageLabel = _loc["UI.ReportPage"],
            RightToLeft = _loc.IsRightToLeft,
        };
    }

    private string FilterLine(StudioResultDto r)
    {
        var parts = new List<string>();
        // The period appears only for sources that use one, taken from the result's resolved dates
        // rather than the editor's.
        if (UsesPeriod) parts.Add($"{_loc["Common.From"]} {r.From:dd-MMM-yyyy} {_loc["Common.To"]} {r.To:dd-MMM-yyyy}");
        void Describe(StudioConditionGroupItem g)
        {
            foreach (var c in g.Conditions.Where(c => !string.IsNullOrWhiteSpace(c.Field)))
            {
                var op = OperatorOptions.FirstOrDefault(o => o.Value == c.OperatorCode)?.Label ?? "";
                // The shown value depends on the operator: the list text for list operators, "a -
                // b" for two-value operators, one value, or nothing for operators that take none.
                var value = c.NeedsList ? c.ValuesText : c.NeedsValue2 ? c.Value + " - " + c.Value2 : c.NeedsValue ? c.Value : "";
                parts.Add($"{FieldLabel(c.Field)} {op} {value}".Trim());
            }
            // Nested groups are described depth first after their parent's conditions; Having
            // conditions are never included.
            foreach (var child in g.Groups) Describe(child);
        }
        Describe(Filter);
        // Only the first eight parts are kept so the filter line stays short on the printed page.
        return string.Join("  |  ", parts.Take(8));
    }

    /// <summary>
    /// Shared by the CSV and Excel exports: both need a run result and export permission, and each
    /// failure leaves its own message.
    /// </summary>
    private bool CanExportNow()
    {
        if (Result is null) { StatusMessage = "Run the report first."; return false; }
        if (!_permissions.CanExport(PermissionModule.ReportStudio))
        { StatusMessage = "You don't have permission to export reports."; return false; }
        return true;
    }

    [RelayCommand]
    private void ExportCsv()
    {
        if (!CanExportNow()) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files|*.csv",
            FileName = SafeFileName(ReportName) + ".csv",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Headers go through Header so captions match the screen. The CSV is written as UTF-8
            // with a byte-order mark.
            File.WriteAllText(dialog.FileName, ReportStudioFiles.ToCsv(Result!, Result!.Columns.Select(Header).ToList(), ValueLabel),
                new System.Text.UTF8Encoding(true));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex) { StatusMessage = "Export failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        if (!CanExportNow()) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook|*.xlsx",
            FileName = SafeFileName(ReportName) + ".xlsx",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var path = dialog.FileName;
            // The workbook is rendered by the API from the current result plus the print model,
            // then written in one go.
            await File.WriteAllBytesAsync(path, _api.RenderXlsx(Result!, await PrintRequestAsync(Result!)));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex) { StatusMessage = "Export failed: " + ex.Message; }
    }

    /// <summary>
    /// Renders the current result as a PDF, or returns null when there is no result or no permission to print.
    /// </summary>
    private async Task<byte[]?> PdfAsync()
    {
        if (Result is null) { StatusMessage = "Run the report first."; return null; }
        if (!_permissions.CanPrint(PermissionModule.ReportStudio))
        { StatusMessage = "You don't have permission to print this report."; return null; }
        // Page settings come from the editor at this moment, so page edits made after the run
        // still apply to the PDF.
        return _api.RenderPdf(Result, ToDefinition().Page, await PrintRequestAsync(Result));
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            var pdf = await PdfAsync();
            if (pdf is null) return;
            // Each print gets a timestamped file in a RetailPOS-Reports folder under the temp
            // path, so earlier files are never overwritten.
            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports", $"{SafeFileName(ReportName)}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, pdf);
            // The PDF is opened with the shell's default handler for .pdf files; the print itself
            // happens in that program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusMessage = "Printing failed: " + ex.Message; }
    }

    [RelayCommand]
    private async Task SavePdfAsync()
    {
        try
        {
            var pdf = await PdfAsync();
            if (pdf is null) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF Document (*.pdf)|*.pdf",
                FileName = SafeFileName(ReportName) + ".pdf",
            };
            if (dialog.ShowDialog() != true) return;
            await File.WriteAllBytesAsync(dialog.FileName, pdf);
            StatusMessage = "Saved to " + dialog.FileName;
        }
        catch (Exception ex) { StatusMessage = "Could not save the file: " + ex.Message; }
    }

    // ------------------------------ Column editor ------------------------------

    [RelayCommand]
    private void AddColumn(StudioFieldOption? field)
    {
        if (field is null) return;
        // The same field can be added several times; each addition is a separate column item.
        Columns.Add(new StudioColumnItem { Field = field.Key, FieldLabel = field.Label });
    }

    [RelayCommand] private void RemoveColumn(StudioColumnItem? column) { if (column != null) Columns.Remove(column); }
    [RelayCommand] private void MoveColumnUp(StudioColumnItem? column) => Move(Columns, column, -1);
    [RelayCommand] private void MoveColumnDown(StudioColumnItem? column) => Move(Columns, column, 1);
    [RelayCommand] private void ClearColumns() => Columns.Clear();

    [RelayCommand]
    private void AddDefaultColumns()
    {
        if (CurrentSource is null) return;
        // Default columns already on the report are skipped, and so are keys missing from
        // AvailableFields, such as sensitive fields the user cannot see.
        foreach (var key in CurrentSource.Dto.DefaultColumns.Where(k => Columns.All(c => c.Field != k)))
        {
            var f = AvailableFields.FirstOrDefault(f => f.Key == key);
            if (f != null) AddColumn(f);
        }
    }

    /// <summary>
    /// Moves outside the list do nothing: the first item moving up gives to = -1 and the last
    /// moving down gives to = Count.
    /// </summary>
    private static void Move<T>(ObservableCollection<T> list, T? item, int delta)
    {
        if (item is null) return;
        var from = list.IndexOf(item);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= list.Count) return;
        list.Move(from, to);
    }

    // ------------------------------ Conditions (Filter / Having) ------------------------------

    [RelayCommand]
    private void AddCondition(StudioConditionGroupItem? group)
        => (group ?? Filter).Conditions.Add(new StudioConditionItem { Field = FieldChoices.FirstOrDefault()?.Key ?? string.Empty });

    [RelayCommand]
    private void RemoveCondition(StudioConditionItem? condition)
    {
        if (condition is null) return;
        // Searches the two top-level groups and their direct child groups, stopping at the first
        // group that held the condition.
        foreach (var g in new[] { Filter, Having }.Concat(Filter.Groups).Concat(Having.Groups))
            if (g.Conditions.Remove(condition)) return;
    }

    [RelayCommand]
    private void AddFilterGroup()
    {
        // New groups start with And logic and one condition so they are never empty when first
        // shown.
        var g = new StudioConditionGroupItem { LogicCode = (int)StudioLogic.And };
        g.Conditions.Add(new StudioConditionItem { Field = FieldChoices.FirstOrDefault()?.Key ?? string.Empty });
        Filter.Groups.Add(g);
    }

    [RelayCommand] private void RemoveFilterGroup(StudioConditionGroupItem? g) { if (g != null) Filter.Groups.Remove(g); }

    [RelayCommand]
    private void AddHavingCondition()
        => Having.Conditions.Add(new StudioConditionItem
        {
            Field = Columns.FirstOrDefault()?.Field ?? string.Empty,
            OperatorCode = (int)StudioOperator.GreaterThan,
        });

    [RelayCommand]
    private Task PickValuesAsync(StudioConditionItem? condition) => RunExclusiveAsync(async () =>
    {
        // The chosen condition is remembered as the target so ApplyPickedValues knows where the
        // selection belongs.
        if (condition is null || CurrentSource is null) return;
        ValuePickerTarget = condition;
        DistinctValues.Clear();
        // The current definition goes with the request so the values come from the same source and
        // period the report would use.
        foreach (var v in await _api.GetDistinctValuesAsync(ToDefinition(), condition.Field, Context))
            DistinctValues.Add(v);
        if (DistinctValues.Count == 0) StatusMessage = "No values found for this field in the period.";
    });

    /// <summary>The value picker's code-behind hands the selection back through here.</summary>
    public void ApplyPickedValues(IEnumerable<string> values)
    {
        if (ValuePickerTarget is null) return;
        // Values are joined with "; ", so picking A and B gives "A; B". A condition whose operator
        // does not take a list is switched to In List.
        ValuePickerTarget.ValuesText = string.Join("; ", values);
        if (!ValuePickerTarget.NeedsList) ValuePickerTarget.OperatorCode = (int)StudioOperator.InList;
    }

    [ObservableProperty] private StudioConditionItem? valuePickerTarget;

    // ------------------------------ Grouping / sorting ------------------------------

    [RelayCommand]
    private void AddGroupLevel()
        => Groups.Add(new StudioGroupItem { Field = FieldChoices.FirstOrDefault(f => f.Kind is StudioFieldKind.Dimension or StudioFieldKind.Date)?.Key ?? string.Empty });

    [RelayCommand] private void RemoveGroupLevel(StudioGroupItem? g) { if (g != null) Groups.Remove(g); }
    [RelayCommand] private void MoveGroupUp(StudioGroupItem? g) => Move(Groups, g, -1);
    [RelayCommand] private void MoveGroupDown(StudioGroupItem? g) => Move(Groups, g, 1);

    [RelayCommand]
    private void AddSort() => Sorts.Add(new StudioSortItem { Field = Columns.FirstOrDefault()?.Field ?? string.Empty });
    [RelayCommand] private void RemoveSort(StudioSortItem? s) { if (s != null) Sorts.Remove(s); }

    // ------------------------------ Calculations ------------------------------

    [RelayCommand]
    private void AddCalculation()
    {
        // Picks the lowest free number: with Calc1 and Calc2 taken the new key is Calc3 and the
        // caption ends in " 3".
        var n = 1;
        while (Calculations.Any(c => c.Key == "Calc" + n)) n++;
        Calculations.Add(new StudioCalcItem { Key = "Calc" + n, Caption = _loc["UI.RsNewCalculation"] + " " + n });
    }

    [RelayCommand]
    private void RemoveCalculation(StudioCalcItem? c)
    {
        if (c is null) return;
        Calculations.Remove(c);
        // The field lists are rebuilt so the removed calculation disappears from the pickers.
        RefreshFieldLists();
    }

    [RelayCommand]
    private void CheckCalculations()
    {
        if (CurrentSource is null) return;
        // Every named calculation is passed with each check so expressions can refer to one
        // another.
        var all = Calculations.Where(c => !string.IsNullOrWhiteSpace(c.Key)).Select(c => c.ToModel()).ToList();
        foreach (var c in Calculations)
        {
            // An unnamed calculation is flagged without calling the API; the others get "✓" or the
            // translated error message.
            var error = string.IsNullOrWhiteSpace(c.Key) ? "Give it a short name."
                : _api.CheckExpression(CurrentSource.Dto.Id, c.Expression, all);
            c.CheckMessage = error is null ? "✓" : MessageTranslator.Translate(error);
        }
        // Rebuilding the lists afterwards picks up keys, captions or kinds edited since the last
        // refresh.
        RefreshFieldLists();
    }

    // ------------------------------ Highlights ------------------------------

    [RelayCommand]
    private void AddHighlight()
        => Highlights.Add(new StudioHighlightItem { Column = Columns.FirstOrDefault(c => !c.Hidden)?.Field ?? string.Empty });

    [RelayCommand] private void RemoveHighlight(StudioHighlightItem? h) { if (h != null) Highlights.Remove(h); }

    // ------------------------------ Change handlers ------------------------------

    partial void OnSourceSearchChanged(string value) => FilterExplorer();
    partial void OnDesignSearchChanged(string value) => FilterExplorer();
    partial void OnShowLibrarySourcesChanged(bool value) => FilterExplorer();
    partial void OnFieldSearchChanged(string value) => FieldsView.Refresh();

    /// <summary>The source search box filters both the sources and the templates.</summary>
    private bool MatchesSearch(params string[] texts) => string.IsNullOrWhiteSpace(SourceSearch)
        || texts.Any(t => t.Contains(SourceSearch, StringComparison.CurrentCultureIgnoreCase));
}
