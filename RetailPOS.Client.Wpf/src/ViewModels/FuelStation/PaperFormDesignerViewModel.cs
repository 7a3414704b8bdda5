using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.FuelStation;

/// <summary>
/// Screen-level view-model for the "design your own paper form" feature.
/// Templates are loaded and saved through the API, stored as the
/// BubbleSheetStudio.FormDesign JSON the designer control round-trips.
///
/// A template here is the LAYOUT only; the process type is just a tag for what
/// kind of process (TankDip/NozzleReading/...) the capture screen prompts for.
/// </summary>
public partial class PaperFormDesignerViewModel : ObservableObject
{
    private readonly IPaperFormApiClient _api;
    private readonly PermissionContext _permissions;

    /// <summary>Non-null while editing an existing saved template; null while
    /// designing a brand-new one.</summary>
    private int? _currentTemplateId;

    public ObservableCollection<PaperFormTemplateListItemDto> Templates { get; } = [];

    /// <summary>Process types a template can be tagged with — what kind of
    /// capture process the capture screen will prompt for.</summary>
    public string[] ProcessTypeOptions { get; } = ["TankDip", "NozzleReading", "CreditSlip"];

    [ObservableProperty]
    private string statusMessage;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>True while the designer canvas is open (creating or editing a
    /// template).</summary>
    [ObservableProperty]
    private bool isEditorOpen;

    /// <summary>Name + process type for a brand-new template, typed before
    /// opening the designer canvas.</summary>
    [ObservableProperty]
    private string newTemplateName = "";

    [ObservableProperty]
    private string newTemplateProcessType = "TankDip";

    /// <summary>Shown in the editor header — "New: {Name}" or "Editing: {Name}".</summary>
    [ObservableProperty]
    private string editorTitle = "";

    public PaperFormDesignerViewModel(IPaperFormApiClient api, PermissionContext permissions)
    {
        _api         = api;
        _permissions = permissions;
        // Fire-and-forget, since a constructor cannot await; any exception from loading is
        // discarded with the task, and IsBusy is still reset by the finally.
        _ = InitializeAsync();
    }

    /// <summary>The designer control hosted by the view.</summary>
    public BubbleSheetStudio.Controls.FormDesignerControl? DesignerControl { get; set; }

    private async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            // Make sure this branch has its default templates, then load the
            // full list.
            await _api.EnsureDefaultTemplatesAsync();
            await LoadTemplatesAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadTemplatesAsync()
    {
        var list = await _api.GetTemplatesAsync();
        // The list is rebuilt in place rather than replaced, because Templates is a get-only
        // collection the view stays bound to.
        Templates.Clear();
        foreach (var t in list)
            Templates.Add(t);
    }

    /// <summary>Opens the designer canvas blank, ready for a new template
    /// named after the entered template name.</summary>
    [RelayCommand]
    private void CreateNew()
    {
        if (string.IsNullOrWhiteSpace(NewTemplateName))
        {
            StatusMessage = "Give the new form a name first.";
            return;
        }

        _currentTemplateId = null;
        EditorTitle        = $"New: {NewTemplateName}";

        var blank = new BubbleSheetStudio.Models.FormDesign { Title = NewTemplateName };
        // With no designer control attached, the canvas still opens, but nothing is loaded into
        // it.
        DesignerControl?.LoadDesign(blank, true);

        IsEditorOpen = true;
    }

    /// <summary>Opens an existing template for editing — its layout is already
    /// the BubbleSheetStudio.FormDesign JSON the designer control
    /// round-trips.</summary>
    [RelayCommand]
    private async Task OpenExistingAsync(PaperFormTemplateListItemDto template)
    {
        var full = await _api.GetTemplateByIdAsync(template.Id);
        // An id the API no longer knows leaves the editor and the current template id unchanged.
        if (full is null) return;

        _currentTemplateId  = full.Id;
        EditorTitle         = $"Editing: {full.Name}";
        // Reuses the new-template process type field, so a later save retags the opened template
        // with whatever is selected there.
        NewTemplateProcessType = full.ProcessType;

        // A DesignJson of literal "null" gives a null result, so a blank design titled after the
        // template is used instead. Malformed JSON still throws, and nothing here catches it.
        var design = JsonSerializer.Deserialize<BubbleSheetStudio.Models.FormDesign>(full.DesignJson)
                     ?? new BubbleSheetStudio.Models.FormDesign { Title = full.Name };

        DesignerControl?.LoadDesign(design, true);
        IsEditorOpen = true;
    }

    /// <summary>Saves the currently-open design back as a template — updates
    /// in place if one was opened for editing, otherwise saves as a new one
    /// (the design's title and the selected process type are always applied,
    /// so renaming an existing template or retagging its process type works
    /// too).</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (DesignerControl is null) return;

        var design = DesignerControl.GetDesign();
        // The name saved comes from the design's title, not the new-template name field, which is
        // how an existing template gets renamed.
        if (string.IsNullOrWhiteSpace(design.Title))
        {
            StatusMessage = "Give this form a title before saving.";
            return;
        }

        // Which permission is checked depends on whether a saved template is open: an existing one
        // needs edit rights, a brand-new one needs add rights.
        var canSave = _currentTemplateId.HasValue
            ? _permissions.CanEdit(PermissionModule.PaperFormDesigner)
            : _permissions.CanAdd(PermissionModule.PaperFormDesigner);
        if (!canSave)
        {
            StatusMessage = $"You don't have permission to {(_currentTemplateId.HasValue ? "edit" : "create")} paper form templates.";
            return;
        }

        try
        {
            var saveDto = new SavePaperFormTemplateDto(
                Id:           _currentTemplateId,
                Name:         design.Title,
                ProcessType:  NewTemplateProcessType,
                DesignJson:   JsonSerializer.Serialize(design));

            var saved = await _api.SaveTemplateAsync(saveDto);
            // Keeping the id returned by the API means a second save of a new design updates that
            // template in place instead of creating a duplicate.
            _currentTemplateId = saved.Id;
            StatusMessage      = $"Saved '{saved.Name}'.";

            // Runs only after a successful save; a failure reports its message and leaves the list
            // as it was.
            await LoadTemplatesAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save: {ex.Message}";
        }
    }

    /// <summary>Closes the editor canvas without saving.</summary>
    [RelayCommand]
    private void CloseEditor()
    {
        // The current template id is kept, so reopening the canvas and saving updates the same
        // template.
        IsEditorOpen = false;
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(PaperFormTemplateListItemDto template)
    {
        if (!_permissions.CanEdit(PermissionModule.PaperFormDesigner))
        {
            StatusMessage = "You don't have permission to activate/deactivate paper form templates.";
            return;
        }

        // The new state comes from the list item's IsActive, so a stale list can flip a template
        // the wrong way; reloading afterwards brings the list back in line with the server.
        await _api.SetTemplateActiveAsync(template.Id, !template.IsActive);
        await LoadTemplatesAsync();
    }
}
