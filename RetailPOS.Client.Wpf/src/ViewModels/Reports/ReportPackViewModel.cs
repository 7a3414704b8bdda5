/*
 * Lets staff build a multi-section report pack, run every section against one shared period, and
 * export, print or save the results. The constructor fills the catalogue lists once and starts the
 * company-name and saved-design loads without awaiting them. The master lists (_allSources,
 * _allTemplates, _allDesigns) are filtered by FilterExplorer into the bound collections, and the
 * search box re-runs that filter. Design loading, saving, deleting and running all pass through
 * RunExclusiveAsync, so they run one at a time. RunAsync stores its output in Runs, and every
 * export and print path reads Runs, so nothing can be exported until a run has produced at least
 * one result.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Reports;

/// <summary>
/// Staff build a print pack here: they collect saved Report Studio reports and
/// catalogue reports into sections, put on the shop's name,
/// and open it as one printable document. Each section runs the same
/// permission and branch-mode checks as running it by itself, so a pack never
/// shows somebody a number they could not otherwise open.
/// </summary>
public partial class ReportPackViewModel : ObservableObject
{
    /// <summary>
    /// Each dependency is set once in the constructor. _api serves the catalogue, saved designs,
    /// section runs and the PDF/XLSX rendering.
    /// </summary>
    private readonly IReportStudioApiClient _api;
    private readonly ISystemSettingsApiClient _settings;
    private readonly PermissionContext _permissions;
    private readonly LocalizationService _loc;
    private readonly BusinessModeContext _mode;
    private readonly CountryContext _country;

    /// <summary>Lets only one load, save or delete of saved reports run at a time.</summary>
    private readonly System.Threading.SemaphoreSlim _dbGate = new(1, 1);

    public ReportPackViewModel(
        IReportStudioApiClient api,
        ISystemSettingsApiClient settings,
        PermissionContext permissions,
        LocalizationService loc,
        BusinessModeContext mode,
        CountryContext country)
    {
        _api = api;
        _settings = settings;
        _permissions = permissions;
        _loc = loc;
        _mode = mode;
        _country = country;

        Sections = new ObservableCollection<PackSectionItem>();
        Designs = new ObservableCollection<StudioDesignSummaryDto>();
        Templates = new ObservableCollection<StudioTemplateItem>();
        Sources = new ObservableCollection<StudioSourceItem>();

        // Each list has one option per enum value, in declaration order. Its label is looked up
        // under a key made of a prefix and the enum member name, for example "RsPaper." plus the
        // member name.
        PresetOptions = Enum.GetValues<StudioPeriodPreset>()
            .Select(v => new StudioOption((int)v, _loc["RsPreset." + v])).ToList();
        PaperOptions = Enum.GetValues<StudioPaperSize>()
            .Select(v => new StudioOption((int)v, _loc["RsPaper." + v])).ToList();
        OrientationOptions = Enum.GetValues<StudioOrientation>()
            .Select(v => new StudioOption((int)v, _loc["RsOrient." + v])).ToList();

        // PageTitle starts equal to the default pack name. PaperCode is not set here, so it stays
        // at the int default of 0, which is whichever paper-size member has value 0.
        PackName = _loc["UI.RsPackNewName"];
        PageTitle = PackName;
        OrientationCode = (int)StudioOrientation.Portrait;

        // LoadCatalogue runs synchronously, so _allSources is ready before any run builds its
        // allowed-source set from it. The two async loads are fire-and-forget. Because
        // RefreshDesignsAsync goes through the gate, a run or save started straight away waits for
        // it to finish.
        LoadCatalogue();
        _ = LoadCompanyAsync();
        _ = RefreshDesignsAsync();
    }

    public IReadOnlyList<StudioOption> PresetOptions { get; }
    public IReadOnlyList<StudioOption> PaperOptions { get; }
    public IReadOnlyList<StudioOption> OrientationOptions { get; }

    public ObservableCollection<PackSectionItem> Sections { get; }
    public ObservableCollection<StudioDesignSummaryDto> Designs { get; }
    public ObservableCollection<StudioTemplateItem> Templates { get; }
    public ObservableCollection<StudioSourceItem> Sources { get; }

    /// <summary>Raised after the sections have run, so the code-behind can paint the preview.</summary>
    public event EventHandler? RunsChanged;

    /// <summary>
    /// Any language other than Urdu or Arabic falls back to "en".
    /// </summary>
    private string Language => _loc.CurrentLanguage switch
    {
        AppLanguage.Urdu => "ur",
        AppLanguage.Arabic => "ar",
        _ => "en",
    };

    /// <summary>
    /// A new context is built on each read, so a language, mode or country change between runs is
    /// picked up. The permission flag passed here is the Reports view permission, not ReportStudio.
    /// </summary>
    private StudioRunContextDto Context =>
        new(Language, _permissions.CanView(PermissionModule.Reports), _mode.CurrentType.ToString(), _country.CurrentCountry.ToString());

    /// <summary>
    /// A source is kept only if it applies to the current business mode and country and the user
    /// can view its own permission module.
    /// </summary>
    private bool SourceAllowed(StudioSourceDto s) =>
        s.AppliesTo(_mode.CurrentType.ToString(), _country.CurrentCountry.ToString())
        && _permissions.CanView(s.Permission);

    // ---- catalogue and saved reports ----------------------------------------

    private readonly List<StudioSourceItem> _allSources = new();
    private readonly List<StudioTemplateItem> _allTemplates = new();
    /// <summary>
    /// Not readonly, because every design-list refresh replaces it with a new list.
    /// </summary>
    private List<StudioDesignSummaryDto> _allDesigns = new();

    private void LoadCatalogue()
    {
        _allSources.Clear();
        // Library sources get a "☰ " marker prepended to their localized group text. Search
        // matches against that marked text.
        foreach (var s in _api.GetSources().Where(SourceAllowed))
        {
            _allSources.Add(new StudioSourceItem(
                s,
                _loc[s.NameKey],
                _loc[s.DescriptionKey],
                (s.LibraryReportId != null ? "☰ " : "") + _loc["RptGrp." + s.Group],
                s.LibraryReportId != null));
        }

        // Templates are kept only if their source survived SourceAllowed. This id set uses the
        // default case-sensitive comparison.
        var ids = _allSources.Select(s => s.Dto.Id).ToHashSet();
        _allTemplates.Clear();
        foreach (var t in _api.GetTemplates().Where(t => ids.Contains(t.Definition.SourceId)))
            _allTemplates.Add(new StudioTemplateItem(t, _loc[$"RsTpl.{t.Id}"], _loc[$"RsTpl.{t.Id}.Q"], _loc["RptGrp." + t.Group]));

        FilterExplorer();
    }

    /// <summary>
    /// Clears and refills all three bound collections from the master lists on every search change.
    /// Sources are ordered non-library first (false sorts before true), then by group and name.
    /// Templates and designs keep their master-list order.
    /// </summary>
    private void FilterExplorer()
    {
        Sources.Clear();
        foreach (var s in _allSources
            .Where(s => Match(s.Name, s.Description, s.Group))
            .OrderBy(s => s.IsLibrary).ThenBy(s => s.Group).ThenBy(s => s.Name))
        {
            Sources.Add(s);
        }

        Templates.Clear();
        foreach (var t in _allTemplates.Where(t => Match(t.Name, t.Description, t.Group)))
            Templates.Add(t);

        Designs.Clear();
        // Designs whose SourceId is "pack" are left out, so a saved pack can never be added as a
        // section of another pack. A null folder becomes empty so Match never calls Contains on
        // null.
        foreach (var d in _allDesigns.Where(d => d.SourceId != "pack" && Match(d.Name, d.Folder ?? string.Empty)))
            Designs.Add(d);
    }

    /// <summary>
    /// A blank or whitespace search matches everything. Otherwise any one text containing the
    /// search, ignoring case in the current culture, is enough, so "sal" matches "Sales Summary".
    /// </summary>
    private bool Match(params string[] texts) =>
        string.IsNullOrWhiteSpace(Search)
        || texts.Any(t => t.Contains(Search, StringComparison.CurrentCultureIgnoreCase));

    [ObservableProperty] private string search = string.Empty;

    partial void OnSearchChanged(string value) => FilterExplorer();

    /// <summary>Runs one operation at a time and shows any failure in the status line.</summary>
    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // A second caller waits for the gate instead of being skipped. Exceptions never reach the
        // caller: they become the status text, and the finally block releases the gate so a failed
        // operation cannot block later ones.
        await _dbGate.WaitAsync();
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            _dbGate.Release();
        }
    }

    private Task RefreshDesignsAsync() => RunExclusiveAsync(async () =>
    {
        // Without ReportStudio view permission, saved designs are never fetched and the Designs
        // list stays empty.
        if (!_permissions.CanView(PermissionModule.ReportStudio))
            return;

        var designs = await _api.ListDesignsAsync();
        _allDesigns = designs.ToList();
        FilterExplorer();
    });

    private async Task LoadCompanyAsync()
    {
        try
        {
            // The second key is read only when the first returns null, empty or whitespace. The
            // result is trimmed, and null becomes empty.
            var name = await _settings.GetValueAsync("General.BusinessName");
            if (string.IsNullOrWhiteSpace(name))
                name = await _settings.GetValueAsync("Business.Name");
            CompanyName = name?.Trim() ?? string.Empty;
        }
        catch { /* Shows on every page - the pack still works without it. */ }
    }

    // ---- building the pack ---------------------------------------------------

    private static StudioReportDefinition Copy(StudioReportDefinition d) =>
        ReportStudioFiles.Deserialize(ReportStudioFiles.Serialize(d));

    /// <summary>
    /// HasSections and HasNoSections are computed from the count, so they must be raised by hand.
    /// The status is cleared so an earlier error does not linger after a successful add.
    /// </summary>
    private void Add(PackSectionItem item)
    {
        Sections.Add(item);
        OnPropertyChanged(nameof(HasSections));
        OnPropertyChanged(nameof(HasNoSections));
        StatusMessage = null;
    }

    /// <summary>
    /// Adds a saved report as it stands now.
    /// </summary>
    [RelayCommand]
    private async Task AddDesignAsync(StudioDesignSummaryDto? summary)
    {
        if (summary == null) return;

        StudioDesignDto? design = null;
        // If the fetch throws, the gate writes the exception text to the status and design stays
        // null. The ??= below then keeps that text rather than replacing it with the "no longer
        // exists" message.
        await RunExclusiveAsync(async () => design = await _api.GetDesignAsync(summary.Id));

        if (design == null)
        {
            StatusMessage ??= "That report no longer exists - it may have been deleted.";
            return;
        }

        // The section keeps DesignId, so each run fetches the latest saved version through
        // ResolveAsync. The copied definition is used only if that design can no longer be found.
        Add(new PackSectionItem
        {
            Title = design.Name,
            DesignId = design.Id,
            Definition = Copy(design.Definition),
            Origin = _loc["UI.RsPackOriginSaved"],
        });
    }

    [RelayCommand]
    private void AddTemplate(StudioTemplateItem? template)
    {
        if (template == null) return;
        // The template definition is copied before it is renamed, so the catalogue template keeps
        // its own Name.
        var def = Copy(template.Dto.Definition);
        def.Name = template.Name;
        Add(new PackSectionItem { Title = template.Name, Definition = def, Origin = _loc["UI.RsPackOriginTemplate"] });
    }

    [RelayCommand]
    private void AddSource(StudioSourceItem? source)
    {
        if (source == null) return;
        // A section added from a source gets all of the source's default columns, no DesignId, and
        // every other setting at its definition default.
        var def = new StudioReportDefinition
        {
            Name = source.Name,
            SourceId = source.Dto.Id,
            SummaryOnly = false,
            Columns = source.Dto.DefaultColumns.Select(c => new StudioColumn { Field = c }).ToList(),
        };
        Add(new PackSectionItem { Title = source.Name, Definition = def, Origin = _loc["UI.RsPackOriginSource"] });
    }

    [RelayCommand]
    private void MoveUp(PackSectionItem? item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(PackSectionItem? item) => Move(item, +1);

    /// <summary>
    /// A delta of -1 moves up and +1 moves down. An item not in the list, or a move past either
    /// end, does nothing: with three sections, moving index 2 down gives to = 3, which is not below
    /// Count.
    /// </summary>
    private void Move(PackSectionItem? item, int delta)
    {
        if (item == null) return;
        var from = Sections.IndexOf(item);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= Sections.Count) return;
        Sections.Move(from, to);
    }

    [RelayCommand]
    private void Remove(PackSectionItem? item)
    {
        if (item == null) return;
        Sections.Remove(item);
        OnPropertyChanged(nameof(HasSections));
        OnPropertyChanged(nameof(HasNoSections));
    }

    /// <summary>
    /// Both flags are raised whenever PresetCode changes, through the NotifyPropertyChangedFor
    /// attribute below.
    /// </summary>
    public bool IsCustomPeriod => PresetCode == (int)StudioPeriodPreset.Custom;
    public bool IsLastNDays => PresetCode == (int)StudioPeriodPreset.LastNDays;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomPeriod), nameof(IsLastNDays))]
    private int presetCode = (int)StudioPeriodPreset.ThisMonth;

    /// <summary>
    /// Defaults run from the first of the current month to today, evaluated when the view model is
    /// constructed.
    /// </summary>
    [ObservableProperty] private DateTime fromDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime toDate = DateTime.Today;
    [ObservableProperty] private int periodDays = 30;

    /// <summary>Every section runs against the same dates, so a pack can never mix one week with another.</summary>
    private StudioPeriod Period() => new()
    {
        Preset = (StudioPeriodPreset)PresetCode,
        From = FromDate,
        To = ToDate,
        Days = PeriodDays,
    };

    // ---- running -------------------------------------------------------------

    public string ValueLabel(string value)
    {
        // A lookup that returns the key itself counts as missing. For a raw value "Cash", if
        // "RptVal.Cash" comes back unchanged, "Cash" is shown as it is.
        var key = "RptVal." + value;
        var text = _loc[key];
        return text == key ? value : text;
    }

    /// <summary>
    /// Explicit CaptionText wins outright and suppresses the show-as and bucket suffixes. Otherwise
    /// the localized caption is used, falling back to the column key. For example, an Average
    /// show-as with a Month bucket yields "Caption (Average) (Month)". A Prefix is translated and
    /// joined in front with " · ".
    /// </summary>
    public string Header(StudioColumnOutDto c)
    {
        string title;
        if (!string.IsNullOrWhiteSpace(c.CaptionText)) title = c.CaptionText!;
        else
        {
            var caption = _loc[c.CaptionKey];
            title = caption == c.CaptionKey ? c.Key : caption;
        }

        if (string.IsNullOrWhiteSpace(c.CaptionText))
        {
            if (c.ShowAs != StudioShowAs.Total) title += " (" + _loc["RsShowAs." + c.ShowAs] + ")";
            if (c.Bucket != StudioDateBucket.None) title += " (" + _loc["RsBucket." + c.Bucket] + ")";
        }

        return c.Prefix != null ? $"{ValueLabel(c.Prefix)} · {title}" : title;
    }

    [ObservableProperty] private string companyName = string.Empty;
    [ObservableProperty] private string periodText = string.Empty;
    [ObservableProperty] private IReadOnlyList<PackSectionRun> runs = Array.Empty<PackSectionRun>();
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    public bool HasSections => Sections.Count > 0;
    public bool HasNoSections => Sections.Count == 0;

    /// <summary>A section keeps its own text inside, so only a section linked to a saved report needs a fresh copy.</summary>
    private async Task<StudioReportDefinition> ResolveAsync(PackSectionItem section)
    {
        // A linked section gets the current saved definition. If that design returns null, the
        // section's own stored definition is used instead. Both paths return a copy, so the run's
        // Period assignment never changes the section itself. Fetch errors propagate to the
        // per-section catch in RunAsync.
        if (section.DesignId is int id)
        {
            var saved = await _api.GetDesignAsync(id);
            if (saved != null) return Copy(saved.Definition);
        }

        return Copy(section.Definition);
    }

    [RelayCommand]
    private Task RunAsync() => RunExclusiveAsync(async () =>
    {
        // Checks run in a fixed order: permission, then date order, then at least one included
        // section. Each failure returns with only a status message, leaving the previous Runs
        // untouched.
        if (!_permissions.CanView(PermissionModule.ReportStudio))
        {
            StatusMessage = "You don't have permission to use Report Studio.";
            return;
        }

        // Dates are compared only for the Custom preset. With any other preset a reversed From/To
        // pair is not checked here.
        if (FromDate.Date > ToDate.Date && IsCustomPeriod)
        {
            StatusMessage = "'From' date is after 'To' date - swap them to see results.";
            return;
        }

        if (!Sections.Any(s => s.Include))
        {
            StatusMessage = _loc["UI.RsPackEmpty"];
            return;
        }

        IsBusy = true;
        try
        {
            var context = Context;
            // The allowed set comes from _allSources, which LoadCatalogue fills only from the
            // constructor, and it is compared case-insensitively. This catches sections loaded
            // from a saved pack whose source this user was never given.
            var allowed = _allSources.Select(s => s.Dto.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var results = new List<PackSectionRun>();
            StudioResultDto? first = null;

            // Included sections run one after another, in their displayed order.
            foreach (var item in Sections.Where(s => s.Include))
            {
                // A blank section title falls back to the definition's own name.
                var title = string.IsNullOrWhiteSpace(item.Title) ? item.Definition.Name : item.Title.Trim();
                try
                {
                    var def = await ResolveAsync(item);

                    // A section whose source this user may not open gets a message
                    // instead of a result, and the rest of the pack still runs.
                    if (!allowed.Contains(def.SourceId))
                    {
                        results.Add(new PackSectionRun { Title = title, Message = _loc["UI.RsPackNoAccess"] });
                        continue;
                    }

                    // Each section's saved period is overwritten with the pack-wide period.
                    def.Period = Period();
                    var result = await _api.RunAsync(def, context);
                    // The first successful result supplies the From/To dates shown in the period
                    // line.
                    first ??= result;

                    results.Add(new PackSectionRun
                    {
                        Title = title,
                        Result = result,
                        Headers = result.Columns.Select(Header).ToList(),
                        ValueLabel = ValueLabel,
                    });
                }
                catch (Exception ex)
                {
                    // A failing section is recorded with its error message, and the loop continues
                    // with the remaining sections.
                    results.Add(new PackSectionRun { Title = title, Message = ex.Message });
                }
            }

            Runs = results;
            // The period line stays empty when no section returned a result.
            PeriodText = first == null ? string.Empty : $"{_loc["Common.From"]} {first.From:dd-MMM-yyyy} {_loc["Common.To"]} {first.To:dd-MMM-yyyy}";
            var failed = results.Count(r => r.HasMessage);
            // Counts the runs that report HasMessage, which covers both no-access sections and
            // sections that threw.
            StatusMessage = failed > 0 ? string.Format(_loc["UI.RsPackSomeFailed"], failed) : null;
            // Raised only after Runs and PeriodText are set, so the preview reads the final
            // values.
            RunsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    });

    // ---- save / load ----------------------------------------------------------

    /// <summary>The pack as it stands.</summary>
    public StudioReportDefinition ToDefinition() => new()
    {
        Name = PackName,
        SourceId = "pack",
        Period = Period(),
        Pack = new StudioPack
        {
            NewPagePerSection = NewPagePerSection,
            Sections = Sections.Select(s => new StudioPackSection
            {
                Title = s.Title,
                Include = s.Include,
                DesignId = s.DesignId,
                Definition = Copy(s.Definition),
            }).ToList(),
        },
        Page = new StudioPage
        {
            Size = (StudioPaperSize)PaperCode,
            Orientation = (StudioOrientation)OrientationCode,
            Title = string.IsNullOrWhiteSpace(PageTitle) ? null : PageTitle.Trim(),
        },
    };

    /// <summary>
    /// Null means the pack has not been saved yet, so Save creates a new design.
    /// </summary>
    [ObservableProperty] private int? currentDesignId;
    [ObservableProperty] private string packName = string.Empty;
    [ObservableProperty] private string folder = string.Empty;
    [ObservableProperty] private string pageTitle = string.Empty;
    [ObservableProperty] private bool newPagePerSection;
    [ObservableProperty] private int paperCode;
    [ObservableProperty] private int orientationCode;

    /// <summary>
    /// Saved values overwrite every editor field. From and To keep their current values when the
    /// saved ones are null. Every section without a DesignId is labelled as a template, including
    /// ones first added from a source. Runs is not cleared here.
    /// </summary>
    public void Load(StudioDesignDto design)
    {
        var d = design.Definition;
        CurrentDesignId = design.Id;
        PackName = design.Name;
        Folder = design.Folder ?? string.Empty;
        PageTitle = d.Page.Title ?? string.Empty;
        PaperCode = (int)d.Page.Size;
        OrientationCode = (int)d.Page.Orientation;
        NewPagePerSection = d.Pack?.NewPagePerSection ?? false;

        PresetCode = (int)d.Period.Preset;
        FromDate = d.Period.From ?? FromDate;
        ToDate = d.Period.To ?? ToDate;
        PeriodDays = d.Period.Days;

        Sections.Clear();
        foreach (var s in d.Pack?.Sections ?? new List<StudioPackSection>())
            Sections.Add(new PackSectionItem
            {
                Title = s.Title,
                Include = s.Include,
                DesignId = s.DesignId,
                Definition = s.Definition,
                Origin = s.DesignId != null ? _loc["UI.RsPackOriginSaved"] : _loc["UI.RsPackOriginTemplate"],
            });

        OnPropertyChanged(nameof(HasSections));
        OnPropertyChanged(nameof(HasNoSections));
    }

    /// <summary>Loads a saved pack and runs it.</summary>
    public async Task OpenAsync(StudioDesignDto design)
    {
        // RunAsync waits on the gate, so the run starts after any pending design operation
        // finishes.
        Load(design);
        await RunAsync();
    }

    private bool CanBuildReports => _permissions.CanView(PermissionModule.ReportStudio);

    /// <summary>
    /// Writes back into the report that is open, so saving again does not make a second copy.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync(CurrentDesignId);

    [RelayCommand]
    private Task SaveAsNewAsync() => SaveCoreAsync(null);

    /// <summary>
    /// A null id creates a new design. The returned id is stored so the next Save overwrites that
    /// design. The empty check counts excluded sections too, unlike RunAsync, which needs at least
    /// one included section. The design list is refreshed afterwards, but saved packs stay hidden
    /// from Designs by FilterExplorer.
    /// </summary>
    private Task SaveCoreAsync(int? id) => RunExclusiveAsync(async () =>
    {
        if (!CanBuildReports)
        {
            StatusMessage = "You don't have permission to save reports.";
            return;
        }

        if (string.IsNullOrWhiteSpace(PackName))
        {
            StatusMessage = "Give the report a name.";
            return;
        }

        if (Sections.Count == 0)
        {
            StatusMessage = _loc["UI.RsPackEmpty"];
            return;
        }

        var newId = await _api.SaveDesignAsync(id, PackName, Folder, ToDefinition());
        CurrentDesignId = newId;
        StatusMessage = "Saved - " + PackName + ".";

        var designs = await _api.ListDesignsAsync();
        _allDesigns = designs.ToList();
        FilterExplorer();
    });

    [RelayCommand]
    private Task DeleteAsync() => RunExclusiveAsync(async () =>
    {
        // With no design open this returns silently. After a delete the sections stay in the
        // editor, and CurrentDesignId becomes null, so the next Save creates a new design.
        if (CurrentDesignId is not int id) return;

        if (!_permissions.CanDelete(PermissionModule.ReportStudio))
        {
            StatusMessage = "You don't have permission to delete reports.";
            return;
        }

        await _api.DeleteDesignAsync(id);
        CurrentDesignId = null;

        var designs = await _api.ListDesignsAsync();
        _allDesigns = designs.ToList();
        FilterExplorer();
        StatusMessage = null;
    });

    // ---- export ---------------------------------------------------------------

    /// <summary>The runs in the shape the API's document renderer expects, with the captions already worked out.</summary>
    private IReadOnlyList<StudioPackSectionResultDto> Printable() =>
        Runs.Where(r => r.Result != null)
            .Select(r => new StudioPackSectionResultDto(r.Title, r.Result!, r.Headers))
            .ToList();

    /// <summary>
    /// Collects every distinct string cell in grouping columns, plus every row label, and maps each
    /// raw value to its ValueLabel text. A value seen again simply overwrites the same key with the
    /// same text. Non-string cells are skipped.
    /// </summary>
    private StudioPrintRequestDto PrintRequest()
    {
        var labels = new Dictionary<string, string>();
        foreach (var run in Runs.Where(r => r.Result != null))
        {
            var result = run.Result!;
            for (var i = 0; i < result.Columns.Count; i++)
            {
                if (result.Columns[i].Kind != StudioFieldKind.Grouping) continue;
                foreach (var raw in result.Rows.Select(r => r.Cells[i] as string).Where(v => v != null).Distinct())
                    labels[raw!] = ValueLabel(raw!);
            }
            foreach (var raw in result.Rows.Select(r => r.Label).Where(l => l != null).Distinct())
                labels[raw!] = ValueLabel(raw!);
        }

        return new StudioPrintRequestDto
        {
            Title = string.IsNullOrWhiteSpace(PageTitle) ? PackName : PageTitle,
            FilterLine = PeriodText,
            ShopName = CompanyName,
            ValueLabels = labels,
            TotalLabel = _loc["UI.ReportTotal"],
            PrintedLabel = _loc["UI.ReportPrinted"],
            PageLabel = _loc["UI.ReportPage"],
            RightToLeft = _loc.IsRightToLeft,
        };
    }

    /// <summary>
    /// Invalid file-name characters become '-', so "Sales/Stock" gives "Sales-Stock". A blank name
    /// becomes "Report", and the result is cut to 80 characters.
    /// </summary>
    private static string SafeFileName(string? name)
    {
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "Report" : name!).Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
        return safe.Length > 80 ? safe[..80] : safe;
    }

    /// <summary>
    /// The run check comes before the permission check, so with no results the user sees "Run the
    /// report first."
    /// </summary>
    private bool CanExportNow()
    {
        if (Printable().Count == 0)
        {
            StatusMessage = "Run the report first.";
            return false;
        }

        if (!_permissions.CanExport(PermissionModule.ReportStudio))
        {
            StatusMessage = "You don't have permission to export reports.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// One CSV with every section under its own heading.
    /// </summary>
    [RelayCommand]
    private void ExportCsv()
    {
        if (!CanExportNow()) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files|*.csv",
            FileName = SafeFileName(PackName) + ".csv",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var sb = new StringBuilder();
            // The file starts with three lines: company name, title (PageTitle, or the pack name
            // when blank) and period. Each section then follows after a blank line, under its own
            // title.
            sb.AppendLine(CompanyName).AppendLine(string.IsNullOrWhiteSpace(PageTitle) ? PackName : PageTitle).AppendLine(PeriodText);
            foreach (var section in Printable())
            {
                sb.AppendLine();
                sb.AppendLine(section.Title);
                sb.Append(ReportStudioFiles.ToCsv(section.Result, section.Headers, ValueLabel));
            }
            // The UTF8Encoding set to emit an identifier writes a byte-order mark at the start of
            // the file.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        if (!CanExportNow()) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook|*.xlsx",
            FileName = SafeFileName(PackName) + ".xlsx",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Rendering is a synchronous call; only the file write is awaited.
            var bytes = _api.RenderPackXlsx(Printable(), PrintRequest());
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            StatusMessage = "Exported to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
    }

    /// <summary>
    /// PDF output is checked against the print permission, not the export permission. The page
    /// settings come from ToDefinition, so they match what would be saved. Returns null after
    /// setting a status message.
    /// </summary>
    private byte[]? Pdf()
    {
        if (Printable().Count == 0)
        {
            StatusMessage = "Run the report first.";
            return null;
        }

        if (!_permissions.CanPrint(PermissionModule.ReportStudio))
        {
            StatusMessage = "You don't have permission to print this report.";
            return null;
        }

        return _api.RenderPackPdf(Printable(), ToDefinition().Page, PrintRequest(), NewPagePerSection);
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            var bytes = Pdf();
            if (bytes == null) return;

            // Files go to a RetailPOS-Reports folder under the temp path, created if missing. A
            // second-resolution timestamp keeps repeated prints from overwriting each other. Shell
            // execute opens the file with the system's default PDF handler.
            var path = Path.Combine(Path.GetTempPath(), "RetailPOS-Reports",
                $"{SafeFileName(PackName)}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, bytes);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Printing failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SavePdfAsync()
    {
        try
        {
            // The PDF is rendered before the dialog opens, so a missing run or missing permission
            // is reported without showing the dialog.
            var bytes = Pdf();
            if (bytes == null) return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF Document (*.pdf)|*.pdf",
                FileName = SafeFileName(PackName) + ".pdf",
            };
            if (dialog.ShowDialog() != true) return;

            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            StatusMessage = "Saved to " + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save the file: " + ex.Message;
        }
    }
}
