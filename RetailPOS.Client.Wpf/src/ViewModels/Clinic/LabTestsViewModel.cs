/*
 * Backs the lab-test catalog editor. It loads consumable products, tax rates and tests from the
 * API, fills the editable fields from whichever test is selected, and sends them back as one
 * upsert. EditingId connects the parts: New sets it to 0, selecting a test or saving sets it to
 * that test's id, and it drives both CanSave and which test is reselected after a reload. Reloads
 * happen on construction, after each save and whenever ShowInactive changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Core.Services;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// Lab-test catalog: the test name, its normal ranges, the default price (+ tax rate),
/// and the consumable product it uses.
/// </summary>
public partial class LabTestsViewModel : ObservableObject
{
    private readonly ILabApiClient _api;
    private readonly IClinicApiClient _clinicApi;
    private readonly PermissionContext _permissions;
    private readonly UserSessionService _session;

    public LabTestsViewModel(ILabApiClient api, IClinicApiClient clinicApi, PermissionContext permissions, UserSessionService session)
    {
        _api = api;
        _clinicApi = clinicApi;
        _permissions = permissions;
        _session = session;
        // Fire-and-forget: the constructor returns before the lists are filled, and a load failure
        // shows up only in StatusMessage.
        _ = LoadAsync();
    }

    public static IReadOnlyList<string> Departments { get; } =
        ["Hematology", "Biochemistry", "Serology", "Microbiology", "Urine", "Stool", "Hormones", "Other"];
    public static IReadOnlyList<string> SampleTypes { get; } =
        ["Blood", "Serum", "Plasma", "Urine", "Stool", "Swab", "Sputum", "Other"];
    public IReadOnlyList<string> ResultTypes { get; } = ["Numeric", "Text"];
    public IReadOnlyList<string> Genders { get; } = ["Unspecified", "Male", "Female"];

    public ObservableCollection<LabTestDto> Tests { get; } = [];
    public ObservableCollection<LabRangeRowViewModel> Ranges { get; } = [];
    public ObservableCollection<LabOptionDto> Products { get; } = [];
    public ObservableCollection<ClinicOptionDto> TaxRates { get; } = [];

    [ObservableProperty] private LabTestDto? selectedTest;
    [ObservableProperty] private int editingId;          // 0 = adding
    [ObservableProperty] private string? code;           // code is auto-generated; shown but not typed
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string? nameArabic;
    [ObservableProperty] private string? nameUrdu;
    [ObservableProperty] private string department = "Hematology";
    [ObservableProperty] private string sampleType = "Blood";
    [ObservableProperty] private string? unit;
    [ObservableProperty] private string resultType = "Numeric";
    [ObservableProperty] private int decimalPlaces = 1;
    [ObservableProperty] private int turnaroundHours = 24;
    [ObservableProperty] private decimal price;
    [ObservableProperty] private ClinicOptionDto? taxRate;        // null = non-taxable
    [ObservableProperty] private LabOptionDto? consumable;
    [ObservableProperty] private decimal consumableQty = 1;       // units consumed from that product
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>Field visibility keyed off the build: Arabic name for the Arabian brand, Urdu otherwise.</summary>
    public bool ShowArabicName => AppBrand.IsArabian;
    public bool ShowUrduName => !AppBrand.IsArabian;

    /// <summary>
    /// Edit permission allows saving both new and existing tests, while add-only permission allows
    /// saving only while EditingId is 0. For example, a user with add but not edit rights who
    /// selects test 7 gets false.
    /// </summary>
    public bool CanSave => _permissions.CanEdit(PermissionModule.LabTests)
                        || (EditingId == 0 && _permissions.CanAdd(PermissionModule.LabTests));

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            // Captured before the first await so the reselect below targets the test being edited
            // when the reload began.
            var keep = EditingId;
            // Products load before tests because selecting a test looks up its consumable in
            // Products; if that lookup ran against an empty list, Consumable would come back null.
            var products = await _api.GetConsumableProductsAsync();
            Products.Clear();
            foreach (var p in products) Products.Add(p);

            var taxes = await _clinicApi.GetTaxRatesAsync();
            TaxRates.Clear();
            foreach (var t in taxes) TaxRates.Add(t);

            // If the kept test is not in this list, for instance an inactive one with ShowInactive
            // off, SelectedTest becomes null and the change handler leaves the form as it was.
            var tests = await _api.GetTestsAsync(ShowInactive);
            Tests.Clear();
            foreach (var t in tests) Tests.Add(t);

            // keep the selection across the reload after a save
            if (keep != 0) SelectedTest = Tests.FirstOrDefault(t => t.Id == keep);
        }
        catch (Exception ex)
        {
            // This replaces any earlier message, including the "Test saved." set just before a
            // reload.
            StatusMessage = "Could not load: " + ex.Message;
        }
    }

    [RelayCommand]
    private void New()
    {
        // Setting this to null does not clear the form, because the selection handler returns
        // early on null; the resets below do that.
        SelectedTest = null;
        EditingId = 0;
        Code = null;                       // auto-generated on save
        Name = string.Empty; NameArabic = null; NameUrdu = null; Unit = null;
        Department = "Hematology";
        SampleType = "Blood";
        ResultType = "Numeric";
        DecimalPlaces = 1;
        TurnaroundHours = 24;
        Price = 0;
        TaxRate = null;
        Consumable = null;
        ConsumableQty = 1;
        IsActive = true;
        Ranges.Clear();
        // A new test starts with one empty range row.
        Ranges.Add(new LabRangeRowViewModel());   // blank row to fill in
        StatusMessage = null;
    }

    [RelayCommand]
    private void AddRange() => Ranges.Add(new LabRangeRowViewModel());

    [RelayCommand]
    private void RemoveRange(LabRangeRowViewModel? row)
    {
        // A null row is ignored.
        if (row is not null) Ranges.Remove(row);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Rechecked here because the command itself is not disabled by CanSave.
        if (!CanSave) { StatusMessage = "You don't have permission to save lab tests."; return; }
        IsBusy = true;
        // A Code is only sent for a new test, and New leaves it null. A missing user id is sent as
        // 0.
        try
        {
            // code is auto-generated for new tests; an existing one keeps its code
            var id = await _api.SaveTestAsync(new UpsertLabTestDto(
                EditingId, EditingId == 0 ? Code : null,
                Name, NameArabic, NameUrdu,
                Department, SampleType, Unit,
                ResultType, DecimalPlaces, TurnaroundHours,
                Price, Consumable?.Id, ConsumableQty, IsActive,
                Ranges.Select(r => r.ToDto()).ToList(), TaxRate?.Id), _session.UserId ?? 0);
            StatusMessage = "Test saved.";
            // The returned id becomes EditingId so the reload below reselects the saved test,
            // including a new one.
            EditingId = id;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedTestChanged(LabTestDto? value)
    {
        // A null selection leaves the fields unchanged, so clearing the form is left to New.
        if (value is null) return;
        EditingId = value.Id;
        Code = value.Code;
        Name = value.Name;
        NameArabic = value.NameArabic;
        NameUrdu = value.NameUrdu;
        Department = value.Department;
        SampleType = value.SampleType;
        Unit = value.Unit;
        ResultType = value.ResultType;
        DecimalPlaces = value.DecimalPlaces;
        TurnaroundHours = value.TurnaroundHours;
        Price = value.Price;
        // The test list carries no tax rate, so none is shown; a save without one keeps the stored rate.
        TaxRate = null;
        // Resolves to null when the product is not among the loaded consumables.
        Consumable = Products.FirstOrDefault(p => p.Id == value.ConsumableProductId);
        ConsumableQty = value.ConsumableQty;
        IsActive = value.IsActive;
        // Ranges are rebuilt as editable row models; SaveAsync converts them back with ToDto.
        Ranges.Clear();
        foreach (var r in value.Ranges) Ranges.Add(LabRangeRowViewModel.From(r));
    }

    /// <summary>
    /// CanSave is computed from EditingId, so bindings have to be told it changed.
    /// </summary>
    partial void OnEditingIdChanged(int value) => OnPropertyChanged(nameof(CanSave));

    /// <summary>
    /// Reloads the list so it includes or drops inactive tests.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadAsync();
}
