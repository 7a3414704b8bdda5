using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Converters;
using RetailPOS.Client.Wpf.Services;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// Drives the desktop "Mobile Field Entry" settings card. It covers the cloud-gateway
/// connection (cloud URL + admin secret) and the API-key roster that field-entry phones
/// authenticate with: generate, list, revoke, renew and unbind. It also publishes this
/// station's reference data (tanks/nozzles/customers and more) up to the cloud, so those
/// apps aren't left pulling from an empty pool.
///
/// <para>When the card opens and the cloud URL and admin secret are already saved, it
/// quietly tests the connection. If that test passes, the card shows the simple
/// "Connected" state. The technical details sit behind a collapsible "Advanced" section.</para>
/// </summary>
public partial class SyncApiKeysViewModel : ObservableObject
{
    private readonly ISyncCloudApiClient _cloudApi;
    private readonly IQrCodeGenerator _qrCodeGenerator;
    private readonly IEmployeeApiClient _employeeApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    private readonly IFuelStationApiClient _fuelApi;
    private readonly IAccountingApiClient _accountingApi;
    private readonly ICustomerApiClient _customerApi;
    private readonly ISupplierApiClient _supplierApi;
    private readonly IStatementApiClient _statementApi;
    private readonly IDistributionApiClient _distributionApi;
    private readonly IProductApiClient _productApi;
    private readonly IDeliveryApiClient _deliveryApi;
    private readonly IExpenseApiClient _expenseApi;

    [ObservableProperty]
    private bool autoSyncHourly;

    [ObservableProperty]
    private string selectedRole;

    [ObservableProperty]
    private EmployeeDto? selectedEmployee;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStep2Form))]
    private string? lastGeneratedKey;

    [ObservableProperty]
    private BitmapImage? setupQrCode;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? phoneSummary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStep2Form))]
    private bool isConnected;

    [ObservableProperty]
    private bool isAdvancedExpanded;

    /// <summary>All API keys the cloud returns for this station.</summary>
    public ObservableCollection<ApiKeyInfo> Keys { get; } = [];

    /// <summary>Roles offered by the key generator's dropdown.</summary>
    public List<string> RoleOptions { get; } = ["Manager", "Filler", "OrderBooker", "Owner", "DeliveryDriver"];

    public ObservableCollection<EmployeeDto> EmployeeOptions { get; } = [];

    [ObservableProperty]
    private string cloudUrl = string.Empty;

    [ObservableProperty]
    private string adminSecret = string.Empty;

    [ObservableProperty]
    private string newKeyLabel = string.Empty;

    [ObservableProperty]
    private int? validityDays = 365;

    /// <summary>
    /// True while connected and no freshly generated key is being shown.
    /// </summary>
    public bool ShowStep2Form => IsConnected && LastGeneratedKey == null;

    public SyncApiKeysViewModel(
        ISyncCloudApiClient cloudApi,
        IQrCodeGenerator qrCodeGenerator,
        IEmployeeApiClient employeeApi,
        ISystemSettingsApiClient settingsApi,
        IFuelStationApiClient fuelApi,
        IAccountingApiClient accountingApi,
        ICustomerApiClient customerApi,
        ISupplierApiClient supplierApi,
        IStatementApiClient statementApi,
        IDistributionApiClient distributionApi,
        IProductApiClient productApi,
        IDeliveryApiClient deliveryApi,
        IExpenseApiClient expenseApi)
    {
        _cloudApi = cloudApi;
        _qrCodeGenerator = qrCodeGenerator;
        _employeeApi = employeeApi;
        _settingsApi = settingsApi;
        _fuelApi = fuelApi;
        _accountingApi = accountingApi;
        _customerApi = customerApi;
        _supplierApi = supplierApi;
        _statementApi = statementApi;
        _distributionApi = distributionApi;
        _productApi = productApi;
        _deliveryApi = deliveryApi;
        _expenseApi = expenseApi;
        SelectedRole = RoleOptions[0]; // "Manager" - the safe default (nothing extra required)

        // This call is not awaited, so the constructor returns at once and loading continues in
        // the background. Errors are caught inside LoadAsync and shown in StatusMessage.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Populate the connect form from the saved settings.
            CloudUrl = await _settingsApi.GetValueAsync("MobileSync.CloudUrl") ?? string.Empty;
            AdminSecret = await _settingsApi.GetValueAsync("MobileSync.AdminSecret") ?? string.Empty;
            // Only the exact stored text "true" turns auto-sync on. A missing value, or any other
            // text, means off.
            AutoSyncHourly = await _settingsApi.GetValueAsync("MobileSync.AutoSyncHourly") == "true";

            // Employees are loaded before the connection test, so the employee picker is filled
            // even when the cloud cannot be reached.
            await LoadEmployeesAsync();

            // If the cloud URL + admin secret are already saved, quietly test the
            // connection on open. Switch to the simple "Connected" state only when that
            // test succeeds. A new station, or one with wrong details, still shows the
            // full setup form.
            if (!string.IsNullOrWhiteSpace(CloudUrl) && !string.IsNullOrWhiteSpace(AdminSecret))
            {
                // A test failure here simply leaves the full setup form showing. Exceptions fall
                // through to the catch block below, which reports them.
                bool connected = await _cloudApi.TestConnectionAsync(CloudUrl.Trim());
                IsConnected = connected;
                if (connected)
                {
                    await LoadKeysAsync();
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load mobile sync settings: " + ex.Message;
        }
    }

    private async Task LoadEmployeesAsync()
    {
        var employees = await _employeeApi.GetEmployeesAsync();
        EmployeeOptions.Clear();
        // Only active employees can be chosen for an employee-bound key.
        foreach (var employee in employees.Where(e => e.IsActive))
        {
            EmployeeOptions.Add(employee);
        }
    }

    /// <summary>
    /// Step 2: "Connect" tests the cloud address. Only after the test passes does it save
    /// the connection settings, switch to the connected state and load the key roster.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(CloudUrl) || string.IsNullOrWhiteSpace(AdminSecret))
        {
            StatusMessage = "Enter both the Cloud Address and the Setup Key.";
            return;
        }

        IsBusy = true;
        try
        {
            // The test receives only the URL, so a wrong admin secret can still pass here. That
            // error appears later, when the key list fails to load.
            bool ok = await _cloudApi.TestConnectionAsync(CloudUrl.Trim());
            if (!ok)
            {
                StatusMessage = "❌ Couldn't connect - check the Cloud Address and Setup Key are copied exactly, with no extra spaces.";
                IsConnected = false;
                return;
            }

            // Settings are saved only after a successful test, so a failed attempt never
            // overwrites the previously saved connection.
            await _settingsApi.SetValueAsync("MobileSync.CloudUrl", CloudUrl.Trim());
            await _settingsApi.SetValueAsync("MobileSync.AdminSecret", AdminSecret.Trim());
            await _settingsApi.SetValueAsync("MobileSync.AutoSyncHourly", AutoSyncHourly ? "true" : "false");
            IsConnected = true;
            StatusMessage = "✅ Connected. Now add a phone below.";
            await LoadKeysAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not connect: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reopens the connect form so an admin can correct a wrong or changed cloud
    /// address or setup key.
    /// </summary>
    [RelayCommand]
    private void ChangeConnection()
    {
        // Only the connected flag is cleared. The saved URL, the saved secret and the loaded keys
        // stay as they are until Connect succeeds again.
        IsConnected = false;
    }

    /// <summary>Opens the setup guide that ships next to the application.</summary>
    [RelayCommand]
    private void OpenSetupGuide()
    {
        try
        {
            var guidePath = Path.Combine(AppContext.BaseDirectory, "MOBILE-SYNC-SETUP.md");
            // UseShellExecute makes the operating system open the file with its default app for
            // the file type. If the file is missing, the exception is shown in the status message.
            Process.Start(new ProcessStartInfo(guidePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the guide: " + ex.Message;
        }
    }

    /// <summary>
    /// Clears the just-generated key and its QR code so the form is ready for the next
    /// phone, without re-testing the connection.
    /// </summary>
    [RelayCommand]
    private void AddAnotherPhone()
    {
        // Clearing the key makes ShowStep2Form true again while the card is still connected.
        LastGeneratedKey = null;
        SetupQrCode = null;
        StatusMessage = null;
    }

    /// <summary>Toggles the collapsible "Advanced" section's body.</summary>
    [RelayCommand]
    private void ToggleAdvanced() => IsAdvancedExpanded = !IsAdvancedExpanded;

    [RelayCommand]
    private async Task LoadKeysAsync()
    {
        if (string.IsNullOrWhiteSpace(CloudUrl) || string.IsNullOrWhiteSpace(AdminSecret))
        {
            StatusMessage = "Connect Step 1 first (Cloud Address and Setup Key).";
            return;
        }

        IsBusy = true;
        try
        {
            var keys = await _cloudApi.GetApiKeysAsync(CloudUrl.Trim(), AdminSecret.Trim());
            Keys.Clear();
            foreach (var key in keys)
            {
                Keys.Add(key);
            }

            // A phone counts as connected only when its key is both active and bound to a device.
            // The total includes revoked and unbound keys.
            var activeBoundCount = keys.Count(k => k.IsActive && k.BoundDeviceId != null);
            PhoneSummary = keys.Count == 0
                ? "No phones onboarded yet."
                : $"{activeBoundCount} phone{(activeBoundCount == 1 ? "" : "s")} connected now, {keys.Count} total ever onboarded (see Advanced for full history).";
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load keys: " + ex.Message + " (check the Setup Key is correct)";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task GenerateKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(CloudUrl) || string.IsNullOrWhiteSpace(AdminSecret))
        {
            StatusMessage = "Connect Step 1 first (Cloud Address and Setup Key).";
            return;
        }
        if (string.IsNullOrWhiteSpace(NewKeyLabel))
        {
            StatusMessage = "Give this key a label, e.g. the station's name, so you can tell keys apart later.";
            return;
        }
        // OrderBooker and DeliveryDriver keys must be tied to one employee. The other roles can be
        // generated with no employee selected.
        if (SelectedRole is ("OrderBooker" or "DeliveryDriver") && SelectedEmployee == null)
        {
            StatusMessage = $"Select which employee this {SelectedRole} key is for.";
            return;
        }

        IsBusy = true;
        try
        {
            // ValidityDays may be null when the field is empty, and it is passed to the cloud as
            // null in that case. Renew instead falls back to 365 days.
            var newKey = await _cloudApi.GenerateApiKeyAsync(
                CloudUrl.Trim(),
                AdminSecret.Trim(),
                NewKeyLabel.Trim(),
                ValidityDays,
                SelectedRole,
                SelectedEmployee?.Id,
                SelectedEmployee?.FullName ?? string.Empty);

            LastGeneratedKey = newKey;
            // The QR code holds the trimmed cloud URL together with the new key, so a phone can
            // configure itself from a single scan.
            SetupQrCode = _qrCodeGenerator.GenerateSetupQrCode(CloudUrl.Trim(), newKey);
            // The newest generated key is also saved locally, overwriting any key saved earlier.
            await _settingsApi.SetValueAsync("MobileSync.ApiKey", newKey);
            StatusMessage = $"New {SelectedRole} key generated below - have their phone scan the QR code (Settings > Scan QR to Setup in the field-entry app), or copy the key in manually. The app will configure itself as {SelectedRole} automatically - no setup steps needed on their end.";
            NewKeyLabel = string.Empty;
            SelectedEmployee = null;
            // The roster is reloaded after the new key is shown. If that reload fails, only the
            // status text changes; the key and QR code stay on screen.
            await LoadKeysAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Generate failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevokeKeyAsync(ApiKeyInfo key)
    {
        IsBusy = true;
        try
        {
            // The key ID is passed to the cloud service, which carries out the revocation. The
            // roster is then reloaded to show the new state.
            await _cloudApi.RevokeApiKeyAsync(CloudUrl.Trim(), AdminSecret.Trim(), key.Id);
            StatusMessage = $"Revoked \"{key.Label}\" - that station's desktop and phone app can no longer sync until given a new key.";
            await LoadKeysAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Revoke failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RenewKeyAsync(ApiKeyInfo key)
    {
        IsBusy = true;
        try
        {
            // An empty ValidityDays field renews the key for 365 days. The cloud may return no
            // expiry date, and the message then leaves the date out.
            var newExpiry = await _cloudApi.RenewApiKeyAsync(CloudUrl.Trim(), AdminSecret.Trim(), key.Id, ValidityDays ?? 365);
            StatusMessage = $"Renewed \"{key.Label}\"{(newExpiry is null ? "." : $" - now valid until {newExpiry.Value.ToLocalTime():d}.")}";
            await LoadKeysAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Renew failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears a key's device claim, so the next phone that scans that key's QR code
    /// becomes its new bound device. A replacement phone can then be onboarded without
    /// creating a new key.
    /// </summary>
    [RelayCommand]
    private async Task UnbindDeviceAsync(ApiKeyInfo key)
    {
        IsBusy = true;
        try
        {
            // Only the device binding is cleared; the key itself stays active.
            await _cloudApi.UnbindDeviceAsync(CloudUrl.Trim(), AdminSecret.Trim(), key.Id);
            StatusMessage = $"Unbound \"{key.Label}\" from its phone - the next phone that scans this key's QR code will become the new bound device.";
            await LoadKeysAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Unbind failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Seeds the cloud with this station's own tanks, nozzles, customers and other
    /// reference data, so the phone app isn't left pulling from an empty pool.
    /// </summary>
    [RelayCommand]
    private async Task PublishReferenceDataAsync()
    {
        if (string.IsNullOrWhiteSpace(CloudUrl) || string.IsNullOrWhiteSpace(AdminSecret))
        {
            StatusMessage = "Connect Step 1 first (Cloud Address and Setup Key).";
            return;
        }

        IsBusy = true;
        try
        {
            var tanks = await _fuelApi.GetTanksAsync();
            var nozzles = await _fuelApi.GetNozzlesAsync();
            var customers = await _customerApi.SearchAsync();
            var suppliers = await _supplierApi.SearchAsync();
            var creditVehicles = await _fuelApi.GetCreditVehiclesAsync();
            var expenseCategories = await _expenseApi.GetCategoriesAsync();

            // Look up the current price of each distinct fuel product stocked in an
            // active tank, once per product.
            var fuelPrices = new List<FuelPriceRef>();
            // Prices come only from products held in active tanks. Distinct() ensures each product
            // is fetched once, even when several tanks share it. Products in inactive tanks get no
            // price entry.
            foreach (var productId in tanks.Where(t => t.IsActive).Select(t => t.ProductId).Distinct())
            {
                var rate = await _fuelApi.GetCurrentFuelPriceAsync(productId);
                fuelPrices.Add(new FuelPriceRef(productId, rate));
            }

            // Order booking data.
            var routes = await _distributionApi.GetRoutesAsync();
            var outlets = await _distributionApi.GetOutletsAsync();
            var orderBookers = await _distributionApi.GetOrderBookersAsync();
            var products = await _productApi.SearchAsync();
            // Booked orders from the last 30 days, so the phones can show each order's
            // current status.
            var recentBookedOrders = await _distributionApi.SearchBookedOrdersAsync(DateTime.Today.AddDays(-30), DateTime.Today);
            // Active delivery assignments for the delivery phones.
            var deliveries = await _deliveryApi.GetActiveDeliveriesAsync();

            // Tanks, customers, suppliers, credit vehicles and products are filtered to active
            // entries only. Nozzles, routes, outlets, order bookers, categories, orders and
            // deliveries are sent unfiltered.
            var dto = new PublishReferenceDataRequest(
                Tanks: tanks.Where(t => t.IsActive)
                    .Select(t => new TankRef(t.Id, t.Code, t.Name, t.ProductName, t.ProductId))
                    .ToList(),
                Nozzles: nozzles
                    .Select(n => new NozzleRef(n.Id, n.NozzleNumber, n.PumpName, n.TankId, n.TankName))
                    .ToList(),
                Customers: customers.Where(c => c.IsActive)
                    .Select(c => new CustomerRef(c.Id, c.Name))
                    .ToList(),
                Suppliers: suppliers.Where(s => s.IsActive)
                    .Select(s => new SupplierRef(s.Id, s.Name))
                    .ToList(),
                CreditVehicles: creditVehicles.Where(v => v.IsActive)
                    .Select(v => new CreditVehicleRef(v.Id, v.VehicleCode, v.PlateNumber, v.CustomerName))
                    .ToList(),
                FuelPrices: fuelPrices,
                ExpenseCategories: expenseCategories.Select(c => new ExpenseCategoryRef(c.Id, c.Name)).ToList(),
                Routes: routes.Select(r => new RouteRef(r.Id, r.Name)).ToList(),
                Outlets: outlets.Select(o => new OutletRef(o.Id, o.Name, o.Address, o.CreditLimit, o.CurrentBalance, o.RouteId)).ToList(),
                OrderBookers: orderBookers.Select(b => new OrderBookerRef(b.Id, b.FullName, b.AssignedRouteId)).ToList(),
                Products: products.Where(p => p.IsActive)
                    .Select(p => new ProductRef(p.Id, p.Name, p.SalesUnitId, p.UnitAbbreviation, p.SalePrice))
                    .ToList(),
                RecentBookedOrders: recentBookedOrders.Select(o => new BookedOrderStatusRef(o.Id, o.OrderBookerId, o.CustomerName, o.BookedAt, o.Total, o.Status, o.RejectionReason, o.InvoiceNo)).ToList(),
                DeliveryAssignments: deliveries.Select(d => new DeliveryAssignmentRef(d.Id, d.SalesInvoiceId, d.DeliveryDriverId, d.InvoiceNo, d.CustomerName, d.CustomerPhone, d.CustomerAddress, d.AmountDue, d.Status)).ToList()
            );
            await _cloudApi.PublishReferenceDataAsync(CloudUrl.Trim(), AdminSecret.Trim(), dto);
            // The nullable counts use "?? 0" so that a missing list reads as zero instead of
            // throwing. Tanks, Nozzles, Customers and Suppliers are read directly.
            StatusMessage = $"Published {dto.Tanks.Count} tank(s), {dto.Nozzles.Count} nozzle(s), {dto.Customers.Count} customer(s), {dto.Suppliers.Count} supplier(s), {dto.CreditVehicles?.Count ?? 0} credit vehicle(s), {dto.ExpenseCategories?.Count ?? 0} expense categor{(dto.ExpenseCategories?.Count == 1 ? "y" : "ies")}, {dto.Routes?.Count ?? 0} route(s), {dto.Outlets?.Count ?? 0} outlet(s), {dto.Products?.Count ?? 0} product(s), and {dto.DeliveryAssignments?.Count ?? 0} active deliverie(s) for every phone at this station to use.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Publish failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Publishes a pre-rendered owner report to the cloud, for the Owner-role app to
    /// view. It covers today's fuel sales per pump/nozzle, today's cash position,
    /// month-to-date outstanding customer balances and this month's failed nozzle tests.
    /// </summary>
    [RelayCommand]
    private async Task PublishReportAsync()
    {
        if (string.IsNullOrWhiteSpace(CloudUrl) || string.IsNullOrWhiteSpace(AdminSecret))
        {
            StatusMessage = "Connect Step 1 first (Cloud Address and Setup Key).";
            return;
        }

        IsBusy = true;
        try
        {
            // Today is read once, so every section shares the same date even if the publish runs
            // past midnight.
            var today = DateTime.Today;

            var fuelSales = await _fuelApi.GetFuelSalesReportAsync(today, today);
            // Each fuel line covers one pump/nozzle/product row from today's sales report. When
            // there are no rows, the list holds a single placeholder line instead, so the section
            // is never empty.
            var fuelLines = fuelSales.Count == 0
                ? new List<string> { "No fuel sales recorded today yet." }
                : fuelSales.Select(f => $"{f.PumpName} / Nozzle {f.NozzleNumber} ({f.ProductName}): {f.TotalLitersSold:N2} L, {CurrencyDisplay.Symbol} {f.TotalSaleAmount:N2}").ToList();
            // The total line is always appended, even after the "no sales" placeholder. The sum of
            // an empty list is 0, so a quiet day shows a total of 0.00 rather than dropping the
            // line.
            fuelLines.Add($"Total: {CurrencyDisplay.Symbol} {fuelSales.Sum(f => f.TotalSaleAmount):N2}");

            var ledger = await _accountingApi.GetLedgerAsync(null, today, today);
            var cashLines = new List<string>
            {
                $"Opening Balance: {CurrencyDisplay.Symbol} {ledger.Summary.OpeningBalance:N2}",
                $"Total In: {CurrencyDisplay.Symbol} {ledger.Summary.TotalDebit:N2}",
                $"Total Out: {CurrencyDisplay.Symbol} {ledger.Summary.TotalCredit:N2}",
                $"Closing Balance: {CurrencyDisplay.Symbol} {ledger.Summary.NetBalance:N2}",
            };

            // Outstanding balances and nozzle tests cover the month to date.
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var statementRows = await _statementApi.GetStatementSummaryAsync(monthStart, today);
            var outstandingLines = statementRows.Count == 0
                ? new List<string> { "No credit customer activity so far this month." }
                : statementRows.OrderByDescending(s => s.ClosingBalance).Take(10).Select(s => $"{s.CustomerName}: {CurrencyDisplay.Symbol} {s.ClosingBalance:N2} owed").ToList();
            // This total covers all statement rows, including any beyond the top ten and any with
            // zero or negative balances. It is appended even when the "no activity" placeholder is
            // shown.
            outstandingLines.Add($"Total Outstanding (all credit customers): {CurrencyDisplay.Symbol} {statementRows.Sum(s => s.ClosingBalance):N2}");

            var allTests = await _fuelApi.GetNozzleTestHistoryAsync(null, monthStart, today);
            var failedTests = allTests.Where(t => !t.Passed).ToList();
            var testLines = failedTests.Count == 0
                ? new List<string> { "No failed nozzle tests this month." }
                : failedTests.Select(t => $"{t.NozzleLabel} on {t.TestDate:d}: {t.VariancePct:+0.00;-0.00}% variance - FAILED, likely needs servicing.").ToList();

            // The report is serialized to a JSON string here, and the cloud stores that string as
            // it is. Sections keep their array order, so the Owner app shows them in the order
            // listed.
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                GeneratedAt = DateTime.UtcNow,
                Sections = new object[]
                {
                    new { Title = "Today's Fuel Sales", Lines = fuelLines },
                    new { Title = "Today's Cash Position", Lines = cashLines },
                    new { Title = "Outstanding Customer Balances (Month to Date)", Lines = outstandingLines },
                    new { Title = "Nozzle Test Alerts (Month to Date)", Lines = testLines },
                },
            });

            await _cloudApi.PublishReportAsync(CloudUrl.Trim(), AdminSecret.Trim(), payload);
            StatusMessage = "Report published for the Owner to view.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Publish failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
