using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// Back-office editor for the ZATCA e-invoicing settings: seller details, environment,
/// submission mode and the folder where ZATCA data is kept.
/// </summary>
public partial class ZatcaSettingsViewModel : ObservableObject
{
    private readonly IZatcaApiClient _zatcaApi;
    private readonly PermissionContext _permissions;
    private readonly ISystemSettingsApiClient _settingsApi;

    public string[] EnvironmentOptions { get; } = ["sandbox", "simulation", "production"];

    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private string environment = "sandbox";
    [ObservableProperty] private string vat = string.Empty;
    [ObservableProperty] private string crn = string.Empty;
    [ObservableProperty] private string companyName = string.Empty;
    [ObservableProperty] private string sellerNameEn = string.Empty;
    [ObservableProperty] private string sellerNameAr = string.Empty;
    [ObservableProperty] private string commonName = string.Empty;
    [ObservableProperty] private string organizationName = string.Empty;
    [ObservableProperty] private string branchName = "Main Branch";
    [ObservableProperty] private string branchIndustry = string.Empty;
    [ObservableProperty] private string street = string.Empty;
    [ObservableProperty] private string buildingNumber = string.Empty;
    [ObservableProperty] private string citySubdivisionName = string.Empty;
    [ObservableProperty] private string cityName = string.Empty;
    [ObservableProperty] private string postalZone = string.Empty;
    [ObservableProperty] private string plotIdentification = string.Empty;
    [ObservableProperty] private string deviceSerialNumber = string.Empty;
    [ObservableProperty] private string invoiceTypeMask = "1100";
    [ObservableProperty] private string storageDirectory = string.Empty;
    /// <summary>Folder currently on file, so Save can tell whether the box was actually changed.</summary>
    private string _savedStorageDirectory = string.Empty;
    [ObservableProperty] private bool pricesIncludeVat;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutomaticSubmission))]
    private bool isManualSubmission;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// Inverse view of <see cref="IsManualSubmission"/> for the automatic-submission option.
    /// </summary>
    public bool IsAutomaticSubmission
    {
        get => !IsManualSubmission;
        // Setting this to false does nothing; only choosing the automatic option clears manual
        // mode, which suits a pair of radio buttons.
        set { if (value) IsManualSubmission = false; }
    }

    // The company's VAT number, CRN and business names, as last handed over from the Company tab.
    private (string Vat, string Crn, string BusinessName, string BusinessNameArabic)? _company;
    private bool _loaded;

    // The company value last written into each following field, so a hand-typed value can be
    // told apart from one that was filled in from the company record.
    private readonly Dictionary<string, string> _followed = new();

    public ZatcaSettingsViewModel(IZatcaApiClient zatcaApi, PermissionContext permissions,
        ISystemSettingsApiClient settingsApi)
    {
        _zatcaApi = zatcaApi;
        _permissions = permissions;
        _settingsApi = settingsApi;
        // Not awaited; the constructor returns before loading finishes, and load errors surface
        // only through StatusMessage.
        _ = LoadAsync();
    }

    /// <summary>
    /// Called when the company record changes — on load, and again whenever the operator saves the
    /// Company tab, since a change there never reaches this view model any other way.
    /// </summary>
    public void AdoptCompanyData(string vat, string crn, string businessName, string businessNameArabic)
    {
        _company = (vat.Trim(), crn.Trim(), businessName.Trim(), businessNameArabic.Trim());
        // Before loading finishes, the data is only held; applying it now would be overwritten by
        // the saved settings once they arrive.
        if (_loaded) ApplyCompanyData();
    }

    private void ApplyCompanyData()
    {
        if (_company is not { } c) return;

        // The VAT number and CRN always come from the company record.
        if (Vat != c.Vat) Vat = c.Vat;
        if (Crn != c.Crn) Crn = c.Crn;

        Follow("company", c.BusinessName, () => CompanyName, value => CompanyName = value);
        Follow("sellerEn", c.BusinessName, () => SellerNameEn, value => SellerNameEn = value);
        Follow("sellerAr", c.BusinessNameArabic, () => SellerNameAr, value => SellerNameAr = value);
        Follow("common", c.BusinessName, () => CommonName, value => CommonName = value);
        Follow("org", c.BusinessName, () => OrganizationName, value => OrganizationName = value);
    }

    /// <summary>
    /// Write <paramref name="value"/> into the field unless the back office has hand-typed its
    /// own in there.
    /// </summary>
    private void Follow(string key, string value, Func<string> get, Action<string> set)
    {
        var current = get();
        _followed.TryGetValue(key, out var last);
        // A blank field, or one still holding the company value last written here, takes the new
        // value; anything else counts as hand-typed and is kept. Example: last written "Acme",
        // field "Acme", company now "Acme Ltd": the field becomes "Acme Ltd". Had the operator
        // typed "Acme Retail", it stays.
        if (string.IsNullOrWhiteSpace(current) || current == last) set(value);
        // The new value is recorded even when the field is kept, so a later company change that
        // matches nothing typed still leaves a hand-typed field alone.
        _followed[key] = value;
    }

    private async Task LoadAsync()
    {
        try
        {
            await LoadCoreAsync();
        }
        finally
        {
            // The company may have loaded while this was still fetching.
            _loaded = true;
            // Runs even when loading failed or returned nothing, so the company VAT number, CRN
            // and names still reach the fields.
            ApplyCompanyData();
        }
    }

    private async Task LoadCoreAsync()
    {
        try
        {
            var s = await _zatcaApi.GetSettingsAsync();
            // With no saved settings, every field keeps its default, including the sandbox
            // environment and the "1100" mask.
            if (s is null) return;
            IsEnabled = s.IsEnabled;
            Environment = s.Environment;
            Vat = s.Vat;
            Crn = s.Crn;
            CompanyName = s.CompanyName;
            SellerNameEn = s.SellerNameEn;
            SellerNameAr = s.SellerNameAr;
            CommonName = s.CommonName;
            OrganizationName = s.OrganizationName;
            BranchName = s.BranchName;
            BranchIndustry = s.BranchIndustry;
            Street = s.Street;
            BuildingNumber = s.BuildingNumber;
            CitySubdivisionName = s.CitySubdivisionName;
            CityName = s.CityName;
            PostalZone = s.PostalZone;
            PlotIdentification = s.PlotIdentification;
            DeviceSerialNumber = s.DeviceSerialNumber;
            InvoiceTypeMask = s.InvoiceTypeMask;
            PricesIncludeVat = s.PricesIncludeVat;
            // Any mode other than exactly "Manual" is treated as automatic.
            IsManualSubmission = s.SubmissionMode == "Manual";

            // The folder is read from the system-settings table.
            var storage = await _settingsApi.GetValueAsync("Zatca.StorageDirectory");
            // Kept apart from StorageDirectory so Save can compare against it; a missing value
            // counts as an empty folder.
            _savedStorageDirectory = storage ?? string.Empty;
            StorageDirectory = storage ?? string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load the saved ZATCA settings: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BrowseStorageDirectory()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "ZATCA data folder",
            // Start in the current folder when it exists.
            InitialDirectory = Directory.Exists(StorageDirectory) ? StorageDirectory : null,
        };
        if (dialog.ShowDialog() == true)
            StorageDirectory = dialog.FolderName;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checked before anything is sent, so an operator without edit rights changes nothing.
        if (!_permissions.CanEdit(PermissionModule.Settings))
        {
            StatusMessage = "You don't have permission to change ZATCA settings.";
            return;
        }
        // A VAT number is required only when ZATCA is enabled; disabled settings may be saved
        // without one.
        if (IsEnabled && string.IsNullOrWhiteSpace(Vat))
        {
            StatusMessage = "Enter the company's VAT registration number before enabling ZATCA.";
            return;
        }

        // Cleared in finally, so a failed save never leaves the screen stuck busy.
        IsBusy = true;
        try
        {
            await _zatcaApi.SaveSettingsAsync(new ZatcaSettingsDto(
                IsEnabled, Environment,
                Vat.Trim(), Crn.Trim(), CompanyName.Trim(),
                SellerNameEn.Trim(), SellerNameAr.Trim(), CommonName.Trim(), OrganizationName.Trim(),
                BranchName.Trim(), BranchIndustry.Trim(),
                Street.Trim(), BuildingNumber.Trim(), CitySubdivisionName.Trim(), CityName.Trim(),
                PostalZone.Trim(), PlotIdentification.Trim(), DeviceSerialNumber.Trim(),
                InvoiceTypeMask.Trim(), PricesIncludeVat,
                IsManualSubmission ? "Manual" : "Automatic"));

            var statusMessage = "Saved.";

            // A changed folder is handed to the server, which reports how it was taken over.
            if (!string.Equals(StorageDirectory.Trim(), _savedStorageDirectory.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                // Called only after the main settings were saved; if this throws, those settings
                // stay saved while the folder stays as it was, and the error replaces the status.
                var change = await _zatcaApi.SetStorageDirectoryAsync(StorageDirectory.Trim());
                // The new folder becomes the saved one only after the server accepted it.
                StorageDirectory = _savedStorageDirectory = StorageDirectory.Trim();
                statusMessage = change.UsedExisting
                    ? $"Saved. ZATCA now uses the folder already in {change.Folder}."
                    : $"Saved. ZATCA now uses {change.Folder} ({change.FilesCopied} files copied there; "
                      + "the old folder was left as it is).";
            }

            StatusMessage = statusMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not save ZATCA settings: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
