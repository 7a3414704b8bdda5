/*
 * Backs the general business settings screen: it loads business details, invoice options, currency
 * and the seller's tax registration from the settings API, and writes them back on save. LoadAsync
 * starts from the constructor and fills the bound properties. SaveAsync checks permission, the
 * required fields and the VAT/CR format, and asks before a VAT change on an onboarded till. It
 * then writes each setting key and the tax registration. VAT, CR and the business names are
 * mirrored both ways with a ZATCA settings view model, which is created when tab index 1 is first
 * selected. _taxRegistrationLoaded holds back both that mirroring and the tax registration save
 * until the tax numbers have been read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;
using System.Collections.ObjectModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Settings
{
    public partial class GeneralSettingsViewModel : ObservableObject
    {
        private readonly ISystemSettingsApiClient _api;
        private readonly ICurrencyApiClient _currencyApi;
        private readonly PermissionContext _permissions;
        private readonly BusinessModeContext _businessMode;
        private readonly CountryContext _country;
        private readonly RetailPOS.Client.Core.ApiClient.IZatcaApiClient _zatcaApi;
        private readonly RetailPOS.Client.Core.ApiClient.IFbrApiClient _fbrApi;
        /// <summary>
        /// May be null, because the constructor defaults it; in that case OnSelectedTabIndexChanged
        /// never creates the ZATCA fields.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// Stays null until the tab at index 1 is first selected; PushToZatcaFields does nothing
        /// while it is null.
        /// </summary>
        [ObservableProperty] private RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaSettingsViewModel? zatcaFields;
        [ObservableProperty] private string vatNumber = string.Empty;
        [ObservableProperty] private string crNumber = string.Empty;
        [ObservableProperty] private string ntnOrCnic = string.Empty;
        [ObservableProperty] private int selectedTabIndex;
        [ObservableProperty] private bool hasSampleData;
        /// <summary>
        /// The VAT number as last read from or written to the ZATCA settings. ConfirmVatChangeAsync
        /// compares the edited value against it, and when it is blank no confirmation is asked.
        /// </summary>
        private string _savedVatNumber = string.Empty;
        /// <summary>
        /// Set only after LoadTaxRegistrationAsync succeeds. Until then pushes and tax saves are
        /// skipped, so a failed load cannot overwrite the stored numbers with the empty defaults.
        /// </summary>
        private bool _taxRegistrationLoaded;

        /// <summary>
        /// The Saudi tax invoice carries the seller's VAT and CR. They are kept in one
        /// place - the ZATCA configuration - and the business is edited here with the
        /// rest of it, so a till is never asked for the same number twice.
        /// </summary>
        private void PushToZatcaFields()
        {
            // Before the tax numbers are read, the ZATCA view model would only receive blank
            // defaults, so nothing is pushed.
            if (!_taxRegistrationLoaded) return;
            ZatcaFields?.AdoptCompanyData(VatNumber ?? string.Empty, CrNumber ?? string.Empty,
                BusinessName ?? string.Empty, BusinessNameArabic ?? string.Empty);
        }

        /// <summary>
        /// Filtered to the build's brand country, so the list holds one entry when BrandCountry is
        /// Pakistan or SaudiArabia. CountryDisplay and LoadAsync read index 0 and rely on that.
        /// </summary>
        public List<CountryOption> CountryOptions { get; } = new List<CountryOption>
        {
            new CountryOption(TaxCountry.Pakistan, "Pakistan (FBR)"),
            new CountryOption(TaxCountry.SaudiArabia, "Saudi Arabia (ZATCA)")
        }.Where(o => o.Value == CountryContext.BrandCountry).ToList();

        /// <summary>
        /// Refilled in place by LoadAsync; it has no setter, so bindings keep the same collection
        /// instance.
        /// </summary>
        public ObservableCollection<CurrencyDto> Currencies { get; } = new();

        [ObservableProperty] private string businessName = string.Empty;
        [ObservableProperty] private string? businessAddress;
        [ObservableProperty] private string? businessPhone;
        [ObservableProperty] private string? businessEmail;
        [ObservableProperty] private string? businessNameUrdu;
        [ObservableProperty] private string? businessAddressUrdu;
        [ObservableProperty] private string receiptFooterText = string.Empty;
        [ObservableProperty] private string? ownerAlertPhone;
        [ObservableProperty] private string? pharmacyDrugLicenseNo;
        [ObservableProperty] private string logoBase64 = string.Empty;
        [ObservableProperty] private bool includeLogoOnInvoice;
        [ObservableProperty] private bool useUrduInvoice;
        /// <summary>
        /// Starts as the build's first printable language until LoadAsync reads the saved one.
        /// </summary>
        [ObservableProperty] private string thermalInvoiceLanguage = AppBrand.ThermalInvoiceLanguages[0];

        /// <summary>Languages offered here - only those this build can print.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> ThermalInvoiceLanguageOptions { get; } =
            new KeyValuePair<string, string>[]
            {
                new("Arabic", "Arabic + English - عربي (Saudi tax invoice)"),
                new("English", "English"),
                new("Urdu", "Urdu - اردو"),
            }.Where(o => AppBrand.ThermalInvoiceLanguages.Contains(o.Key)).ToList();
        [ObservableProperty] private string businessNameArabic = string.Empty;
        [ObservableProperty] private string businessAddressArabic = string.Empty;
        [ObservableProperty] private string statusMessage = string.Empty;
        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool isError;

        [RelayCommand]
        private async Task RemoveSampleDataAsync()
        {
            // If the user declines, nothing is removed and the sample data state is not reloaded.
            if (!SampleDataActions.Confirm()) return;
            try
            {
                StatusMessage = SampleDataActions.Describe(await SampleDataActions.RemoveAsync(App.Services));
                IsError = false;
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not remove the sample data: " + ex.Message;
                IsError = true;
            }
            // Reloaded whether removal succeeded or failed, so HasSampleData reflects what is
            // actually left.
            await LoadSampleDataStateAsync();
        }

        /// <summary>
        /// Whether sample data is still present, so the remove option is only offered when there is something to remove.
        /// </summary>
        private async Task LoadSampleDataStateAsync()
        {
            // Any failure counts as no sample data, which hides the remove option instead of
            // showing an error.
            try { HasSampleData = await SampleDataActions.ExistsAsync(App.Services); }
            catch { HasSampleData = false; }
        }

        /// <summary>
        /// Needs both the Saudi country and view permission on the ZATCA module; it also gates
        /// creation of ZatcaFields on tab change.
        /// </summary>
        public bool ShowZatcaTab => _country.CurrentCountry == TaxCountry.SaudiArabia
                                    && _permissions.CanView(PermissionModule.SaudiZatca);

        public string LicenceStatusText
        {
            get
            {
                try
                {
                    var services = App.Services;
                    // A running demo takes precedence over the licence check; for example, with 5
                    // days left the text reads "Demo: 5 day(s) left.".
                    if (services.GetService(typeof(TrialService)) is TrialService trial && trial.IsDemo)
                        return $"Demo: {trial.Current.DaysLeft} day(s) left.";
                    var result = services.GetRequiredService<LicenseGateService>().CheckCurrentLicense();
                    // Only a valid result with a payload names the client and shows the expiry,
                    // converted to local time as yyyy-MM-dd; any other result reads as not
                    // activated, and an exception gives an empty string.
                    return result.IsValid && result.Payload is not null
                        ? $"Licensed to {result.Payload.ClientName} until {result.Payload.ExpiresAtUtc.ToLocalTime():yyyy-MM-dd}."
                        : "Not activated yet.";
                }
                catch { return string.Empty; }
            }
        }

        public string TelemetryDisclosureText => TelemetryClient.DisclosureText;

        [RelayCommand]
        private void OpenActivation()
        {
            try
            {
                var services = App.Services;
                var activation = services.GetRequiredService<Views.Auth.ActivationWindow>();
                var trial = services.GetService(typeof(TrialService)) as TrialService;
                // During a demo the window is told how many trial days remain before it is shown.
                if (trial?.IsDemo == true) activation.ShowAsDemoRunning(trial.Current.DaysLeft);
                activation.Owner = System.Windows.Application.Current?.MainWindow;
                if (activation.ShowDialog() == true)
                {
                    AppDialog.Show("Activated - thank you! The software will now close. Open it again to carry on with your licence; everything you entered is kept.", "Activated", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // After a successful activation the whole application shuts down, so the
                    // licence is picked up on the next start.
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not open the activation screen: " + ex.Message;
                IsError = true;
            }
        }

        /// <summary>Dispensing-only fields - shown only for pharmacies.</summary>
        public bool IsPharmacyBusiness => _businessMode.CurrentType == BusinessType.Pharmacy;

        /// <summary>
        /// Null until LoadAsync selects the brand country.
        /// </summary>
        [ObservableProperty] private CountryOption selectedCountry = null!;
        public string CountryDisplay => CountryOptions[0].DisplayName;

        /// <summary>
        /// Raised only around the country selection in LoadAsync, so that assignment does not pick
        /// a currency; LoadAsync chooses the currency itself from the saved code.
        /// </summary>
        private bool _suppressCurrencySuggestion;

        [ObservableProperty] private CurrencyDto selectedCurrency = null!;

        /// <summary>
        /// Default currency code per country, used both when the user picks a country and as the
        /// load fallback when no saved currency matches.
        /// </summary>
        private static readonly Dictionary<TaxCountry, string> DefaultCurrencyCodeByCountry = new()
        {
            [TaxCountry.Pakistan] = "PKR",
            [TaxCountry.SaudiArabia] = "SAR",
        };

        /// <summary>True when this build prints Urdu invoices.</summary>
        public bool ShowUrduFields => AppBrand.ThermalInvoiceLanguages.Contains("Urdu");

        /// <summary>True when this build prints Arabic/bilingual invoices.</summary>
        public bool ShowArabicFields => AppBrand.ThermalInvoiceLanguages.Contains("Arabic");

        /// <summary>
        /// The tax number a Saudi tax invoice must show - the company's, not the user's.
        /// </summary>
        private async Task LoadTaxRegistrationAsync()
        {
            try
            {
                // The Arabic-invoice build reads VAT and CR from the ZATCA settings; any other
                // build reads the seller NTN/CNIC from the FBR settings.
                if (ShowArabicFields)
                {
                    var zatca = await _zatcaApi.GetSettingsAsync();
                    // The editable value and the saved baseline both take the stored VAT; a
                    // missing settings row gives empty strings.
                    VatNumber = _savedVatNumber = zatca?.Vat ?? string.Empty;
                    CrNumber = zatca?.Crn ?? string.Empty;
                }
                else
                {
                    // Pakistan has no VAT registration number - its seller ID is the NTN.
                    var fbr = await _fbrApi.GetSettingsAsync();
                    NtnOrCnic = fbr?.SellerNtnOrCnic ?? string.Empty;
                }
                // Reached only when the read succeeded; the immediate push covers the case where
                // ZatcaFields was already created.
                _taxRegistrationLoaded = true;
                PushToZatcaFields();
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not load the tax registration number: " + ex.Message;
                IsError = true;
            }
        }

        /// <summary>ZATCA VAT numbers are always 15 digits, starting and ending with 3.</summary>
        private string? ValidateTaxRegistration()
        {
            // Only the Arabic build validates, and empty values pass, so both numbers are
            // optional. Example: 300000000000003 passes (15 digits, first and last '3'), while a
            // 14-digit value fails.
            if (!ShowArabicFields) return null;
            var vat = VatNumber.Trim();
            if (vat.Length > 0 && (vat.Length != 15 || !vat.All(char.IsAsciiDigit) || vat[0] != '3' || vat[^1] != '3'))
                return "VAT Registration Number must be 15 digits, starting and ending with 3 (e.g. 300000000000003).";
            var crn = CrNumber.Trim();
            // A 10-digit value such as 1010123456 passes; 8 digits or any non-digit character
            // fails.
            if (crn.Length > 0 && (crn.Length != 10 || !crn.All(char.IsAsciiDigit)))
                return "CR Number must be 10 digits.";
            return null;
        }

        /// <summary>
        /// A changed VAT number after onboarding means re-onboarding: the stored CSIDs belong
        /// to the old number, so the change is confirmed first.
        /// </summary>
        private async Task<bool> ConfirmVatChangeAsync()
        {
            // No prompt is shown when the build is not Arabic, no VAT was saved before, or the
            // trimmed VAT equals the saved one.
            if (!ShowArabicFields || string.IsNullOrWhiteSpace(_savedVatNumber)
                || VatNumber.Trim() == _savedVatNumber) return true;
            bool onboarded;
            try
            {
                var status = await _zatcaApi.GetOnboardingStatusAsync();
                // Either a compliance or a production CSID counts as onboarded. If the status call
                // fails, the till is treated as not onboarded and the change goes ahead without a
                // prompt.
                onboarded = status.HasComplianceCsid || status.HasProductionCsid;
            }
            catch { onboarded = false; }
            if (!onboarded) return true;

            // Only a Yes answer lets the save continue.
            return AppDialog.Show(
                $"This till is already onboarded with ZATCA under VAT number {_savedVatNumber}.\n\n" +
                "Changing it means onboarding again (Administration > ZATCA Onboarding) before any further " +
                "invoice can be reported.\n\nChange the VAT number anyway?",
                "Change VAT Number", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                == System.Windows.MessageBoxResult.Yes;
        }

        private async Task SaveTaxRegistrationAsync()
        {
            // Skipped when the tax numbers were never loaded, so blanks are not written over
            // stored values.
            if (!_taxRegistrationLoaded) return;
            if (ShowArabicFields)
            {
                var vat = VatNumber.Trim();
                var crn = CrNumber.Trim();
                // The current row is fetched again so that only VAT and CR change, and every other
                // ZATCA setting is kept through the with-copy.
                var zatca = await _zatcaApi.GetSettingsAsync();
                if (zatca is null)
                {
                    // No ZATCA settings yet - create a row with defaults for the ZATCA tab to complete.
                    if (vat.Length == 0 && crn.Length == 0) return;
                    zatca = new ZatcaSettingsDto(false, "sandbox", string.Empty, string.Empty, BusinessName.Trim(),
                        BusinessName.Trim(), (BusinessNameArabic ?? string.Empty).Trim(), string.Empty,
                        BusinessName.Trim(), "Main Branch", string.Empty, string.Empty, string.Empty, string.Empty,
                        string.Empty, string.Empty, string.Empty, string.Empty, "1100", false, "Automatic");
                }
                // Writes only when a number differs from what is stored.
                if (zatca.Vat != vat || zatca.Crn != crn)
                    await _zatcaApi.SaveSettingsAsync(zatca with { Vat = vat, Crn = crn });
                // Moves the baseline, so a later save in the same session compares against the new
                // number.
                _savedVatNumber = vat;
            }
            else
            {
                var ntn = NtnOrCnic.Trim();
                var fbr = await _fbrApi.GetSettingsAsync();
                if (fbr is null)
                {
                    // No FBR row is created for an empty NTN.
                    if (ntn.Length == 0) return;
                    fbr = new FbrSettingsDto(false, true, string.Empty, string.Empty, string.Empty,
                        BusinessName.Trim(), (BusinessAddress ?? string.Empty).Trim());
                }
                // As with ZATCA, only a changed NTN is written, and the rest of the FBR row is
                // carried over.
                if (fbr.SellerNtnOrCnic != ntn)
                    await _fbrApi.SaveSettingsAsync(fbr with { SellerNtnOrCnic = ntn });
            }
        }

        /// <summary>Shown under the combo - Urdu RTL vs Arabic bilingual tax invoice.</summary>
        public string ThermalInvoiceLanguageHint => AppBrand.IsArabian
            ? "Arabic: a bilingual Arabic/English simplified tax invoice with the seller VAT and CR numbers, "
              + "VAT breakdown and the ZATCA QR code. Names and the footer message print exactly as typed above."
            : "Urdu: right-to-left Urdu labels. Names and the footer message print exactly as typed above.";

        partial void OnSelectedCountryChanged(CountryOption? value)
        {
            // Ignored while LoadAsync sets the country, or when the selection is cleared.
            if (_suppressCurrencySuggestion || value is null) return;
            if (DefaultCurrencyCodeByCountry.TryGetValue(value.Value, out var code))
            {
                // Picks the country's default currency only if it is among the loaded currencies;
                // for example, SaudiArabia selects the SAR entry, and nothing changes if SAR is
                // absent.
                var match = Currencies.FirstOrDefault(c => c.Code == code);
                if (match is not null) SelectedCurrency = match;
            }
        }

        /// <summary>
        /// Keeps the UseUrduInvoice mirror in step with the chosen invoice language.
        /// </summary>
        partial void OnThermalInvoiceLanguageChanged(string value)
        {
            // True only for exactly "Urdu"; Arabic and English both clear it.
            UseUrduInvoice = value == "Urdu";
        }

        [RelayCommand]
        private void UploadLogo()
        {
            var base64 = ProductImageHelper.PickAndEncodeImage();
            // A null result means no image was picked, and the current logo is kept.
            if (base64 is null) return;
            LogoBase64 = base64;
        }

        [RelayCommand]
        private void RemoveLogo()
        {
            // SaveAsync stores a null logo as an empty string.
            LogoBase64 = null!;
        }

        public GeneralSettingsViewModel(
            ISystemSettingsApiClient api,
            ICurrencyApiClient currencyApi,
            PermissionContext permissions,
            BusinessModeContext businessMode,
            CountryContext country,
            RetailPOS.Client.Core.ApiClient.IZatcaApiClient zatcaApi,
            RetailPOS.Client.Core.ApiClient.IFbrApiClient fbrApi,
            IServiceProvider services = null!)
        {
            _services = services;
            _api = api;
            _currencyApi = currencyApi;
            _permissions = permissions;
            _businessMode = businessMode;
            _country = country;
            _zatcaApi = zatcaApi;
            _fbrApi = fbrApi;
            // VAT, CR and the business names are edited here as well as on the ZATCA tab,
            // so each edit is pushed across.
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(VatNumber) or nameof(CrNumber)
                    or nameof(BusinessName) or nameof(BusinessNameArabic))
                    PushToZatcaFields();
            };
            // Not awaited; LoadAsync catches its own errors and reports them through
            // StatusMessage.
            LoadAsync();
        }

        partial void OnSelectedTabIndexChanged(int value)
        {
            // Acts only the first time tab index 1 is selected, and only while the ZATCA tab is
            // shown and a service provider was given.
            if (value != 1 || ZatcaFields is not null || !ShowZatcaTab || _services is null) return;
            try
            {
                var zatca = _services.GetRequiredService<RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaSettingsViewModel>();
                // Edits on the ZATCA tab flow back into VatNumber and CrNumber. The inequality
                // checks skip assignments that would not change anything, so an unchanged value is
                // not sent back through the push.
                zatca.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaSettingsViewModel.Vat)
                        && VatNumber != zatca.Vat) VatNumber = zatca.Vat;
                    else if (e.PropertyName == nameof(RetailPOS.Client.Wpf.ViewModels.Administration.ZatcaSettingsViewModel.Crn)
                        && CrNumber != zatca.Crn) CrNumber = zatca.Crn;
                };
                ZatcaFields = zatca;
                // Seeds the new view model with the current VAT, CR and names right away.
                PushToZatcaFields();
            }
            catch (Exception ex) { StatusMessage = "Could not open the ZATCA fields: " + ex.Message; }
        }

        private async Task LoadAsync()
        {
            try
            {
                BusinessName = await _api.GetValueAsync("General.BusinessName") ?? "";
                BusinessAddress = await _api.GetValueAsync("General.BusinessAddress");
                BusinessPhone = await _api.GetValueAsync("General.BusinessPhone");
                BusinessEmail = await _api.GetValueAsync("General.BusinessEmail");
                BusinessNameUrdu = await _api.GetValueAsync("General.BusinessNameUrdu");
                BusinessAddressUrdu = await _api.GetValueAsync("General.BusinessAddressUrdu");
                OwnerAlertPhone = await _api.GetValueAsync("General.OwnerAlertPhone");
                PharmacyDrugLicenseNo = await _api.GetValueAsync("General.PharmacyDrugLicenseNo");
                // A default footer is used when none has been saved.
                ReceiptFooterText = await _api.GetValueAsync("General.ReceiptFooterText") ?? "Thank you for shopping with us!";
                // Runs after BusinessName is set, so the first push carries the loaded name;
                // BusinessNameArabic, set later, is pushed by the PropertyChanged handler.
                await LoadTaxRegistrationAsync();
                await LoadSampleDataStateAsync();
                LogoBase64 = await _api.GetValueAsync("General.LogoBase64");
                // Only the exact string "true" sets these flags; a missing key leaves them false.
                IncludeLogoOnInvoice = (await _api.GetValueAsync("General.IncludeLogoOnInvoice")) == "true";
                UseUrduInvoice = (await _api.GetValueAsync("General.UseUrduInvoice")) == "true";
                // If the loaded language differs from the current one,
                // OnThermalInvoiceLanguageChanged recomputes UseUrduInvoice from it, replacing the
                // value read just above.
                ThermalInvoiceLanguage = await WindowsReceiptPrinter.GetThermalInvoiceLanguageAsync(_api);
                BusinessNameArabic = await _api.GetValueAsync("General.BusinessNameArabic");
                BusinessAddressArabic = await _api.GetValueAsync("General.BusinessAddressArabic");

                // Currencies are filled before the country and currency are chosen, so both
                // lookups can find a match.
                var allCurrencies = await _currencyApi.GetAllAsync();
                Currencies.Clear();
                foreach (var c in allCurrencies) Currencies.Add(c);

                // The country is fixed by the build and shown as a fixed pill (CountryDisplay).
                TaxCountry parsedCountry = CountryContext.BrandCountry;
                _suppressCurrencySuggestion = true;
                SelectedCountry = CountryOptions[0];
                _suppressCurrencySuggestion = false;

                var savedCurrencyCode = await _api.GetValueAsync("General.CurrencyCode");
                var savedCurrency = Currencies.FirstOrDefault(c => c.Code == savedCurrencyCode);
                // Fallback chain: the saved code, then the brand country's default, then the first
                // currency, then null if the list is empty. For example, a saved "USD" that is not
                // in the list on a Pakistan build selects the PKR entry, if it is present.
                SelectedCurrency = savedCurrency
                                   ?? (DefaultCurrencyCodeByCountry.TryGetValue(parsedCountry, out var defaultCode)
                                       ? Currencies.FirstOrDefault(c => c.Code == defaultCode)
                                       : null)
                                   ?? Currencies.FirstOrDefault()!;
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not load business settings: " + ex.Message;
                IsError = true;
            }
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Checked before any validation, so a user without edit rights sees only the
            // permission message.
            if (!_permissions.CanEdit(PermissionModule.GeneralSettings))
            {
                StatusMessage = "You don't have permission to change business settings.";
                IsError = true;
                return;
            }
            // BusinessName blank or whitespace, or no currency selected, stops the save before
            // anything is written.
            if (string.IsNullOrWhiteSpace(BusinessName) || SelectedCurrency is null)
            {
                StatusMessage = "Business Name and Currency cannot be blank.";
                IsError = true;
                return;
            }

            var taxProblem = ValidateTaxRegistration();
            if (taxProblem is not null)
            {
                StatusMessage = taxProblem;
                IsError = true;
                return;
            }
            // Declining the VAT change stops the save silently; nothing has been written yet.
            if (!await ConfirmVatChangeAsync()) return;

            IsBusy = true;
            try
            {
                // Keys are written one at a time, so a failure part way leaves the earlier keys
                // saved and reports the rest as failed.
                await _api.SetValueAsync("General.BusinessName", BusinessName);
                await _api.SetValueAsync("General.BusinessAddress", BusinessAddress ?? string.Empty);
                await _api.SetValueAsync("General.BusinessPhone", BusinessPhone ?? string.Empty);
                await _api.SetValueAsync("General.BusinessEmail", BusinessEmail?.Trim() ?? string.Empty);
                await _api.SetValueAsync("General.BusinessNameUrdu", BusinessNameUrdu ?? string.Empty);
                await _api.SetValueAsync("General.BusinessAddressUrdu", BusinessAddressUrdu ?? string.Empty);
                await _api.SetValueAsync("General.OwnerAlertPhone", OwnerAlertPhone ?? string.Empty);
                await _api.SetValueAsync("General.PharmacyDrugLicenseNo", PharmacyDrugLicenseNo ?? string.Empty);
                await _api.SetValueAsync("General.CurrencyCode", SelectedCurrency.Code);
                await _api.SetValueAsync("General.CurrencySymbol", SelectedCurrency.Symbol);
                // Switches the displayed currency symbol at once, without waiting for a reload.
                RetailPOS.Client.Wpf.Converters.CurrencyDisplay.Symbol = SelectedCurrency.Symbol;
                await _api.SetValueAsync("General.ReceiptFooterText", ReceiptFooterText ?? string.Empty);
                await _api.SetValueAsync("General.LogoBase64", LogoBase64 ?? string.Empty);
                await _api.SetValueAsync("General.IncludeLogoOnInvoice", IncludeLogoOnInvoice ? "true" : "false");
                // Derived from the chosen language rather than the UseUrduInvoice property.
                await _api.SetValueAsync("General.UseUrduInvoice", ThermalInvoiceLanguage == "Urdu" ? "true" : "false");
                await _api.SetValueAsync("General.ThermalInvoiceLanguage", ThermalInvoiceLanguage);
                await _api.SetValueAsync("General.BusinessNameArabic", BusinessNameArabic ?? string.Empty);
                await _api.SetValueAsync("General.BusinessAddressArabic", BusinessAddressArabic ?? string.Empty);
                // Runs after the general keys; an exception from the ZATCA or FBR calls lands in
                // the catch below.
                await SaveTaxRegistrationAsync();

                if (SelectedCountry is not null)
                {
                    // Stored as the enum name, for example "SaudiArabia".
                    await _api.SetValueAsync("General.Country", SelectedCountry.Value.ToString());
                    // Drives the country-specific parts of the UI, such as the ZATCA tab.
                    _country.CurrentCountry = SelectedCountry.Value;
                }

                StatusMessage = "Saved successfully.";
                IsError = false;
            }
            catch (Exception ex)
            {
                StatusMessage = "Save failed: " + ex.Message;
                IsError = true;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
