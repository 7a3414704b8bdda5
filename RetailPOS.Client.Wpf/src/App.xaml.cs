using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.DirectClients;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.MultiPc;
using RetailPOS.Client.Wpf.ViewModels;
using RetailPOS.Client.Wpf.ViewModels.Auth;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Client.Wpf.Views.Shell;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf;

public partial class App : System.Windows.Application
{
    private IHost? _host;
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Ticks of the last unobserved-fault dialog. It starts at 0, so the first fault is always
    /// shown.
    /// </summary>
    private static long _lastUnobservedDialogTicks;

    /// <summary>
    /// Looked up once, including non-public members. When the property is not found this stays null
    /// and watermark setting silently does nothing.
    /// </summary>
    private static readonly PropertyInfo? DateWatermarkProperty =
        typeof(System.Windows.Controls.Primitives.DatePickerTextBox).GetProperty(
            "Watermark", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// This is async void, so an exception after the first await reaches
    /// DispatcherUnhandledException, not the caller. Each failed step must call Shutdown itself and
    /// return.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Give every window the theme's text and background brushes unless it
        // sets its own.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(static (sender, _) =>
            {
                if (sender is not Window w) return;

                if (w.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                    w.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");

                if (w.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                    w.SetResourceReference(Control.BackgroundProperty, "ContentBackgroundBrush");
            }));

        // Replace the DatePicker placeholder with a localized one.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.DatePickerTextBox),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(static (sender, _) => SetDateWatermark((System.Windows.Controls.Primitives.DatePickerTextBox)sender)));

        // Grids that generate their columns head them in plain words.
        Views.Shared.PlainGridHeaders.Register();

        // Dialogs shown before the shell must not end the app when they close;
        // shutdown stays explicit until the main window is up.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Closes the splash at most once, whichever route startup takes.
        SplashHost? splash = null;
        async Task CloseSplashAsync()
        {
            if (splash is null) return;
            // The splash is taken into a local and cleared before the await. A second call during
            // the close sees null and returns, and later splash?.Report calls become no-ops.
            var owned = splash;
            splash = null;
            await owned.CloseAsync();
        }

        // Show the splash immediately so the app feels responsive while startup runs.
        splash = new SplashHost();
        splash.Start();

        // One-time boot check of the barcode encoder.
        try
        {
            Barcoding.Code128Encoder.ValidateTableShape();
            Barcoding.Code128Encoder.RoundTripSelfTest();
        }
        catch (Exception ex)
        {
            RetailPOS.Client.Wpf.Services.AppDialog.Show(
                "Barcode encoder self-check failed — barcode sticker printing may not work correctly:\n\n" +
                ex.Message,
                "QuadeLia - Startup Check Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Declare the QuestPDF Community licence before any PDF is generated.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Handled = true keeps the app running after the error dialog instead of ending it,
        // unless startup stopped with no window open.
        DispatcherUnhandledException += (_, args) =>
        {
            CrashLog.Error("Dispatcher", args.Exception);
            ShowFatalErrorDialog(args.Exception);
            args.Handled = true;
            if (ShutdownMode == ShutdownMode.OnExplicitShutdown && Windows.Count == 0)
                Shutdown();
        };
        // This handler cannot stop termination when IsTerminating is true; it can only log and
        // show the error.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception ?? new Exception("Unknown fatal error: " + args.ExceptionObject);
            CrashLog.Error(args.IsTerminating ? "AppDomain (terminating)" : "AppDomain", ex);
            ShowFatalErrorDialog(ex);
        };
        // Unobserved task faults are always logged; known stale-screen races are
        // not shown to the user.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // Marked observed before anything else, so the fault is not escalated whichever way
            // the checks below go.
            args.SetObserved();
            var stale = IsStaleNavigationScopeRace(args.Exception);
            CrashLog.Error(stale ? "UnobservedTask (stale screen, ignored)" : "UnobservedTask",
                args.Exception);
            if (!stale) ShowUnobservedErrorThrottled(args.Exception);
        };

        // Step 0 — resolve a working database connection string. If the saved one fails
        // (or there is no saved one), the setup window takes over.
        var resolved = await ResolveConnectionStringAsync(CloseSplashAsync);
        if (resolved is null)
        {
            // User cancelled the DB setup (or could not create one). Quit cleanly.
            Shutdown();
            return;
        }
        var (connectionString, databaseProvider) = resolved.Value;

        // Step 1 — host.
        var builder = Host.CreateApplicationBuilder();
        // ValidateScopes makes resolving a scoped service from the root provider throw. That is
        // why the DbContext, API clients and LoginWindow come from CreateScope below, while
        // singletons come from Services.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions
        {
            ValidateScopes = true,
            ValidateOnBuild = false
        }));
        ConfigureAppServices(builder.Services, connectionString, databaseProvider);
        splash?.Report("Loading components...", 0.25);
        _host = builder.Build();
        // Services is set before StartAsync, so code started by the host can already use the
        // static accessor.
        Services = _host.Services;
        await _host.StartAsync();

        // Step 2 — License check and first-run activation.
        splash?.Report("Checking licence...", 0.45);
        var licenseGate = Services.GetRequiredService<LicenseGateService>();
        var existingLicense = licenseGate.CheckCurrentLicense();

        // Set when a licence exists but is expired or bound to other hardware.
        LicenseStatus? expiredStatus = (existingLicense.Status is LicenseStatus.Expired or LicenseStatus.WrongDevice)
                                       && existingLicense.Payload is not null
            ? existingLicense.Status
            : null;

        // Step 2c — Trial / demo, the in-app alternative to a paid licence. Skipped for an
        // expired or wrong-device licence and for an explicit --activate.
        var trialService = Services.GetRequiredService<TrialService>();
        bool inTrial = false;
        bool trialDemoActive = false;
        // A valid licence always wins over the trial. A trial is only evaluated when there is no
        // licence problem and no --activate argument.
        if (existingLicense.IsValid)
        {
            trialService.MarkActivated();
        }
        else if (expiredStatus is null &&
                 !Environment.GetCommandLineArgs()
                     .Contains("--activate", StringComparer.OrdinalIgnoreCase))
        {
            var trial = trialService.EvaluateAndBegin();
            inTrial = trial.IsRunning;
            trialDemoActive = trial.Phase == TrialPhase.Expired;
        }

        // The activation window appears only with no valid licence, no expired or wrong-device payload
        // and no running trial. Cancelling it ends the app.
        if (!existingLicense.IsValid && expiredStatus is null && !inTrial)
        {
            await CloseSplashAsync();
            var activationWindow = Services.GetRequiredService<ActivationWindow>();

            // An expired licence opens the window as a renewal; an ended trial as demo-ended.
            if (existingLicense.Status == LicenseStatus.Expired && existingLicense.Payload is not null)
                activationWindow.ShowAsRenewal(existingLicense.Payload);
            else if (trialDemoActive)
                activationWindow.ShowAsDemoEnded();

            WindowActivation.BringToFrontWhenShown(activationWindow);
            if (activationWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            // Re-read after the dialog, because activation changes what the licence gate reports.
            existingLicense = licenseGate.CheckCurrentLicense();
            if (existingLicense.IsValid)
            {
                trialService.MarkActivated();
            }
        }

        // Step 2b — Enforcement check from the stored state; a running trial is always active.
        var enforcementService = Services.GetRequiredService<LicenseEnforcementService>();
        // A running trial skips the stored-state check and is treated as active.
        var decision = inTrial
            ? new EnforcementDecision(EnforcementState.Active, null, 0)
            : enforcementService.EvaluateFromStoredState(
                existingLicense.Payload?.LicenseId,
                existingLicense.Payload?.IssuedAtUtc,
                expiredStatus);

        if (inTrial) trialService.StartMonitoring();

        // The blocked window returning true lets startup continue; any other result shuts down.
        if (decision.State == EnforcementState.Locked)
        {
            await CloseSplashAsync();
            var blockedWindow = Services.GetRequiredService<LicenseBlockedWindow>();
            blockedWindow.ShowReason(decision.Message);
            WindowActivation.BringToFrontWhenShown(blockedWindow);
            if (blockedWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        // Step 3 — Seed the database, register this terminal, then log in.
        using (var scope = Services.CreateScope())
        {
            try
            {
                splash?.Report("Connecting to the database...", 0.6);
                // Seeding runs in its own scope, so the DbContext is disposed before login.
                await DbSeeder.SeedAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
                splash?.Report("Preparing your data...", 0.85);
            }
            catch (Exception ex)
            {
                await CloseSplashAsync();
                // The migration backup warning is appended only for migration failures, and only
                // when it is not blank.
                AppDialog.Show(ex is DatabaseMigrationException
                        ? ex.Message + (string.IsNullOrWhiteSpace(DbSeeder.LastMigrationBackupWarning)
                            ? ""
                            : "\n\n" + DbSeeder.LastMigrationBackupWarning)
                        : "Lost connection to SQL Server while starting up: " + ex.Message +
                          "\n\nPlease restart the app and check that SQL Server is still running.",
                    "QuadeLia - Database Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // Register (or confirm) this PC as a terminal and remember its id.
            try
            {
                // Resolved from the scope because the client is taken from the scoped provider
                // under scope validation. Any failure here is swallowed, and the session simply
                // has no terminal id.
                var terminalClient = scope.ServiceProvider.GetRequiredService<ITerminalApiClient>();
                var sessionForTerminal = Services.GetRequiredService<Core.Services.UserSessionService>();
                var machineId = LocalTerminalIdentityStore.GetOrCreateMachineGuid();
                var terminalId = await terminalClient.ResolveOrRegisterTerminalAsync(
                    machineId, Environment.MachineName);
                sessionForTerminal.SetTerminalId(terminalId);
            }
            catch (Exception)
            {
                // Login still works without a terminal id.
            }
        }

        splash?.Report("Almost ready...", 0.95);
        bool? loginResult;
        // The login window comes from its own scope, which is disposed as soon as the dialog
        // closes.
        using (var loginScope = Services.CreateScope())
        {
            var loginWindow = loginScope.ServiceProvider.GetRequiredService<LoginWindow>();
            // The splash is closed before ShowDialog so the modal login is not covered.
            await CloseSplashAsync();

            // Startup got this far: confirm a freshly installed update as healthy.
            UpdateService.ConfirmHealthyStart();

            WindowActivation.BringToFrontWhenShown(loginWindow);
            loginResult = loginWindow.ShowDialog();
        }
        // Both false and null (window closed) end the app.
        if (loginResult != true)
        {
            Shutdown();
            return;
        }

        // Step 3b — Theme, ribbon style and animation settings, loaded after login.
        var updateService = null as UpdateService;
        var settingsApi = null as ISystemSettingsApiClient;
        var shellWindow = null as ShellWindow;

        await Services.GetRequiredService<IThemeService>().LoadSavedThemeAsync();
        await Services.GetRequiredService<RibbonStyleService>().LoadAsync();
        await Services.GetRequiredService<IAnimationSettingsService>().LoadAsync();

        // Step 4 — Apply permissions BEFORE building the shell so it can hide
        // unauthorised items at construction time.
        using var sessionScope = Services.CreateScope();
        settingsApi  = sessionScope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();

        var businessMode = Services.GetRequiredService<BusinessModeContext>();
        var session      = Services.GetRequiredService<Core.Services.UserSessionService>();
        var rolePermClient = sessionScope.ServiceProvider.GetRequiredService<IRolePermissionApiClient>();
        var permCtx      = Services.GetRequiredService<PermissionContext>();

        // The licence's modules (or the stored setting) limit the entitlement set;
        // "*" in the licence means all.
        var enabledModules = existingLicense.Payload?.EnabledModules;
        if (enabledModules is not null)
        {
            // A "*" licence becomes null, meaning no module restriction. Any other value is kept
            // as is.
            enabledModules = enabledModules.Trim() == "*" ? null : enabledModules;
        }
        else
        {
            // This stored setting is used only when the payload has no module list, for example
            // during a trial. If it is also null, there is no restriction.
            enabledModules = await settingsApi.GetValueAsync(
                "Licensing.EnabledModules");
        }
        // Unknown names and empty entries are dropped. "Sales,,Bogus" gives {Sales} when Sales is
        // a valid module. An empty string gives an empty set, which differs from null.
        var licensedSet = enabledModules is not null
            ? enabledModules.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Enum.TryParse<Domain.Enums.PermissionModule>(s, out var m) ? m : (Domain.Enums.PermissionModule?)null)
                .Where(m => m.HasValue)
                .Select(m => m!.Value)
                .ToHashSet()
            : null;
        permCtx.LoadEntitlements(licensedSet);

        // No licensed-type list while in trial.
        businessMode.LicensedTypes = inTrial
            ? null
            : LicenseBusinessTypes.Parse(existingLicense.Payload?.BusinessTypes)
                ?.Select(n => Enum.TryParse<BusinessType>(n, out var t) ? t : (BusinessType?)null)
                .Where(t => t.HasValue)
                .Select(t => t!.Value)
                .ToList();
        // A vendor super admin gets the vendor permission set. Otherwise permissions load only
        // when the session has a user id, and with no id nothing is loaded here.
        if (session.IsVendorSuperAdmin)
        {
            permCtx.LoadVendorSuperAdmin();
        }
        else if (session.UserId is { } loadUid)
        {
            var permissions = await rolePermClient.GetMyPermissionsAsync(loadUid);
            permCtx.Load(permissions);
        }

        var storedType = await settingsApi.GetValueAsync("Business.Type");
        // Only asked when the edition is not locked, no type is stored and the user is a vendor
        // super admin. Anyone else with no stored type goes straight to Effective.
        if (Domain.Branding.BusinessEdition.Locked is null && string.IsNullOrWhiteSpace(storedType)
                                                          && permCtx.IsVendorSuperAdmin)
        {
            // Vendor super admin: a brand-new install has no business type. Ask for
            // it modally before anything else is shown — no guessing a default.
            var setupWindow = new BusinessSetupWindow(
                sessionScope.ServiceProvider.GetRequiredService<ViewModels.Settings.BusinessTypeSettingsViewModel>());
            WindowActivation.BringToFrontWhenShown(setupWindow);
            setupWindow.ShowDialog();
            // Read again because the setup window saves the chosen type through settings. It may
            // still be blank if the window was closed without choosing.
            storedType = await settingsApi.GetValueAsync("Business.Type");
        }
        businessMode.CurrentType = BusinessTypeRules.Effective(
            Domain.Branding.BusinessEdition.Locked, storedType, businessMode.LicensedTypes);

        var countryCtx = Services.GetRequiredService<CountryContext>();
        // The brand fixes the country.
        countryCtx.CurrentCountry = CountryContext.BrandCountry;

        var storedSym = await settingsApi.GetValueAsync("General.CurrencySymbol");
        // A blank or missing symbol falls back to "SAR".
        Converters.CurrencyDisplay.Symbol = string.IsNullOrWhiteSpace(storedSym) ? "SAR" : storedSym;
        await Services.GetRequiredService<ProductUnitContext>().LoadAsync(
            async k => await settingsApi.GetValueAsync(k));

        // Production module — off unless enabled in settings.
        var productionCtx = Services.GetRequiredService<ProductionModuleContext>();
        // This is an exact, case-sensitive match on "true". Any other value, including null,
        // leaves the module off.
        productionCtx.IsEnabled = await settingsApi.GetValueAsync("Modules.Production.Enabled")
                                  == "true";

        // Quick tank sale entry — off unless enabled in automation settings.
        var quickTankCtx = Services.GetRequiredService<QuickTankSaleModuleContext>();
        quickTankCtx.IsEnabled =
            await settingsApi.GetValueAsync("Automation.EnableQuickTankSaleEntry") == "true";

        // Optional fuel bubble-sheet automation — defaults ON unless set to False.
        var fuelModeCtx = Services.GetRequiredService<FuelWorkflowModeContext>();
        // Only the text "False", in any case, turns this off. Null, blank or any other value keeps
        // it on.
        fuelModeCtx.BubbleSheetsEnabled =
            !string.Equals(await settingsApi.GetValueAsync("Automation.FuelBubbleSheetsEnabled"),
                "False", StringComparison.OrdinalIgnoreCase);

        // Apply the saved UI language, falling back to the brand's first language.
        var localization = Services.GetRequiredService<LocalizationService>();
        var savedLanguage = await settingsApi.GetValueAsync("General.AppLanguage");
        // A saved language is used only if the brand lists it; otherwise the first brand language
        // is used, so UiLanguages must not be empty. If parsing fails, the current language stays.
        if (Enum.TryParse<AppLanguage>(
            savedLanguage != null && RetailPOS.Domain.Branding.AppBrand.UiLanguages.Contains(savedLanguage)
                ? savedLanguage
                : RetailPOS.Domain.Branding.AppBrand.UiLanguages[0],
            out var language))
        {
            localization.SetLanguage(language);
        }

        // Re-apply DatePicker watermarks when the language changes — watermarks
        // aren't bindable, so they are set again on pickers still in the visual tree.
        localization.LanguageChanged += (_, _) =>
        {
            // Every open window is walked, because pickers that are already loaded will not raise
            // Loaded again.
            foreach (Window w in Windows) SetDateWatermarks(w);
        };

        // The shell is resolved only now, after permissions, entitlements and business type are
        // set, so it is built with them in place.
        shellWindow = Services.GetRequiredService<ShellWindow>();

        // Background mobile sync.
        Services.GetRequiredService<IMobileSyncBackgroundService>().Start();
        // Background automation.
        Services.GetRequiredService<IAutomationBackgroundService>().Start();

        // Multi-PC / LAN: monitor the server connection and, where this PC is the
        // server, announce it to the other PCs.
        try
        {
            // A failure here is logged and does not stop startup; the app runs without LAN
            // monitoring.
            Services.GetRequiredService<ConnectionMonitorService>().Start(connectionString, databaseProvider);
            Services.GetRequiredService<ServerBeaconHost>().StartIfServer();
        }
        catch (Exception ex)
        {
            CrashLog.Error("MultiPc start", ex);
        }

        // ZATCA reporting worker for Saudi Arabia.
        if (countryCtx.CurrentCountry == TaxCountry.SaudiArabia &&
            countryCtx.CurrentCountry == TaxCountry.SaudiArabia)
        {
            Services.GetRequiredService<IZatcaReportingBackgroundService>().Start();
        }

        // Customer delivery sync.
        Services.GetRequiredService<IDeliverySyncBackgroundService>().Start();

        // MainWindow is set before the mode switch. From here, closing the last window, normally
        // the shell, ends the app.
        MainWindow = shellWindow;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        WindowActivation.BringToFrontWhenShown(shellWindow);
        shellWindow.Show();

        // One-time demo welcome dialog, queued after the main window.
        _ = Dispatcher.InvokeAsync(() => DemoWelcome.ShowOnceAsync(Services),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // One-time offer to load or remove sample data.
        _ = Dispatcher.InvokeAsync(() => SampleDataActions.OfferOnceAsync(Services),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        updateService = Services.GetRequiredService<UpdateService>();

        // Stage updates offered by licence check-ins.
        enforcementService.ResponseReceived += (response) =>
        {
            // Fire-and-forget best effort download
            _ = updateService.TryStageUpdateAsync(response);
        };
        // Background licence checks run only outside a trial. Only a Locked result shows a
        // window, owned by the shell and modal.
        if (!inTrial)
        {
            enforcementService.StartBackgroundChecks(decision =>
            {
                if (decision.State != EnforcementState.Locked) return;
                var blocked = Services.GetRequiredService<LicenseBlockedWindow>();
                blocked.Owner = shellWindow;
                blocked.ShowReason(decision.Message);
                blocked.ShowDialog();
            });
        }

        // Telemetry decisions go through the enforcement service on the UI thread;
        // a block shows the blocked window.
        var telemetry = Services.GetRequiredService<TelemetryClient>();
        // Invoke marshals to the UI thread because the window and enforcement state are touched
        // there. When Current is null during shutdown, the decision is dropped.
        telemetry.DecisionReceived += decision => Current?.Dispatcher.Invoke(() =>
        {
            var applied = enforcementService.ApplyExternalDecision(decision);
            if (applied.State != EnforcementState.Locked) return;
            var blocked = Services.GetRequiredService<LicenseBlockedWindow>();
            blocked.Owner = shellWindow;
            blocked.ShowReason(applied.Message);
            blocked.ShowDialog();
        });
        telemetry.StartBackgroundReporting();
    }

    /// <summary>
    /// Sets the localized watermark on a date picker's text box, when the
    /// watermark property and text are available.
    /// </summary>
    private static void SetDateWatermark(System.Windows.Controls.Primitives.DatePickerTextBox box)
    {
        var watermarkText = RetailPOS.Client.Wpf.Services.LocalizationService.Current?["UI.SelectADate"];
        // The watermark is left untouched when the property was not found or the text is missing
        // or empty.
        if (DateWatermarkProperty is null || string.IsNullOrEmpty(watermarkText)) return;
        // Reflection setting may throw on a control that differs in shape, and one picker must not
        // break loading.
        try { DateWatermarkProperty.SetValue(box, watermarkText); }
        catch { /* best-effort */ }
    }

    /// <summary>Walks a visual tree applying the date watermark to every text
    /// box under <paramref name="root"/> — used when a language change won't
    /// re-raise Loaded (watermarks aren't bindable).</summary>
    private static void SetDateWatermarks(System.Windows.DependencyObject root)
    {
        // Depth-first walk of the whole visual tree from root; every DatePickerTextBox found is
        // updated.
        if (root is System.Windows.Controls.Primitives.DatePickerTextBox box)
            SetDateWatermark(box);
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            SetDateWatermarks(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Walks the saved → automatic setup → setup-dialog decision for the database connection.
    /// Returns null when the user cancels setup, in which case <see cref="OnStartup"/> shuts down.
    /// <paramref name="beforeDialog"/> closes the startup splash before the setup dialog is shown.
    /// </summary>
    private static async Task<(string ConnectionString, DatabaseProvider Provider)?> ResolveConnectionStringAsync(
        Func<Task> beforeDialog)
    {
        _ = LocalizationService.Current ?? new LocalizationService(); // make sure dialogs can localise

        // 1. Saved credentials from a previous successful setup.
        var saved = DatabaseConnectionSettingsStore.Load();
        if (saved is not null)
        {
            // No password is decrypted for Windows authentication or when none is stored.
            var plaintextPwd = saved.UseWindowsAuth || string.IsNullOrEmpty(saved.EncryptedSqlPassword)
                ? null
                : DatabaseConnectionSettingsStore.DecryptPassword(saved.EncryptedSqlPassword);

            var candidate = saved.BuildConnectionString(plaintextPwd);
            if (await CanConnectAsync(candidate, saved.Provider))
                return (candidate, saved.Provider);

            // The configured server may now have another address; try to find it again.
            var relocated = await ServerRelocator.TryRelocateAsync(saved);
            if (relocated is not null)
            {
                var moved = relocated.BuildConnectionString(plaintextPwd);
                if (await CanConnectAsync(moved, relocated.Provider))
                    return (moved, relocated.Provider);
            }
        }

        // 2. No working saved connection. Without a licence, try an automatic
        // local SQLite setup before asking the user.
        if (!LicenseGateService.HoldsLicence())
        {
            // Automatic SQLite setup runs only when no licence is held. It succeeds only if it
            // produced a connection string; otherwise the user sees the dialog.
            var automatic = new DatabaseSetupViewModel { SelectedProvider = DatabaseProvider.Sqlite };
            await automatic.ConnectAndSetupCommand.ExecuteAsync(null);
            if (automatic.ResultConnectionString is not null)
                return (automatic.ResultConnectionString, automatic.ResultProvider);
        }

        // 3. Hand over to the user with the DatabaseSetupWindow open.
        await beforeDialog();
        return ShowDatabaseSetupDialog();
    }

    /// <summary>
    /// Whether <paramref name="connectionString"/> opens a real connection to the chosen
    /// database engine. Uses a fresh, always-disposed context so a wrong or expired
    /// saved connection simply falls through to the next step.
    /// </summary>
    private static async Task<bool> CanConnectAsync(string connectionString, DatabaseProvider provider)
    {
        // Any exception, including a malformed connection string, counts as "cannot connect" so
        // the caller can move on to the next option.
        try
        {
            if (provider == DatabaseProvider.Sqlite)
            {
                var sqliteOptions = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
                    .UseSqlite(connectionString)
                    .Options;
                await using var sqliteCtx = new SqliteRetailPosDbContext(sqliteOptions);
                return await sqliteCtx.Database.CanConnectAsync();
            }

            var options = SqlServerCompatibility.UseRetailPosSqlServer(new DbContextOptionsBuilder<SqlServerRetailPosDbContext>(), connectionString).Options;

            await using var ctx = new SqlServerRetailPosDbContext(options);
            return await ctx.Database.CanConnectAsync();
        }
        catch { return false; }
    }

    private static (string ConnectionString, DatabaseProvider Provider)? ShowDatabaseSetupDialog()
    {
        var vm = new DatabaseSetupViewModel();
        var win = new DatabaseSetupWindow(vm);
        // Bring the dialog to the front so it doesn't open behind other windows.
        WindowActivation.BringToFrontWhenShown(win);
        var ok = win.ShowDialog();
        // Both a true dialog result and a non-null connection string are needed; either one alone
        // counts as cancel.
        if (ok == true && vm.ResultConnectionString is not null)
            return (vm.ResultConnectionString, vm.ResultProvider);
        return null;   // user cancelled — OnStartup will Shutdown
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Run the automatic backup on close, waiting at most two minutes.
            try
            {
                var scopes = Services.GetRequiredService<IServiceScopeFactory>();
                // Task.Run keeps the backup's continuations off the UI thread, which Wait blocks
                // here. If the two minutes pass, Wait returns false and exit goes ahead while the
                // backup may still be running.
                Task.Run(() => AutomaticBackupRunner.RunOnCloseAsync(scopes, DateTime.UtcNow, CancellationToken.None))
                    .Wait(TimeSpan.FromMinutes(2));
            }
            catch (Exception ex)
            {
                CrashLog.Error("Backup on close", ex);
            }
        }

        if (_host is not null)
        {
            try
            {
                // A graceful flush is useful, but it must never hold up process exit.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The token cancels StopAsync after 3 s and Wait gives up at 4 s. Cooperative
                // cancellation gets a second's head start before the process stops waiting.
                Task.Run(() => _host.StopAsync(stopCts.Token))
                    .Wait(TimeSpan.FromSeconds(4));
            }
            catch (Exception ex)
            {
                CrashLog.Error("Shutdown", ex);
            }

            try { _host.Dispose(); }
            catch (Exception ex) { CrashLog.Error("Shutdown dispose", ex); }

            // Cleared so the host is stopped and disposed at most once.
            _host = null;
        }
        base.OnExit(e);
    }

    /// <summary>
    /// True when the exception is the known race of a screen's async work hitting a
    /// DbContext that is busy or already disposed after navigation. Not actionable —
    /// must never surface as a modal to a signed-in user.
    /// </summary>
    private static bool IsStaleNavigationScopeRace(Exception ex)
    {
        foreach (var e in Flatten(ex))
        {
            // Matched on message text, so only messages containing these words are recognised as
            // the race.
            if (e is InvalidOperationException io &&
                io.Message.Contains("second operation was started on this context instance",
                    StringComparison.OrdinalIgnoreCase))
                return true;
            if (e is ObjectDisposedException ode &&
                ((ode.ObjectName?.Contains("DbContext", StringComparison.OrdinalIgnoreCase) ?? false)
                 || ode.Message.Contains("DbContext", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;

        // For an AggregateException only InnerExceptions is followed, because its InnerException
        // is the first of them and would be visited twice.
        static IEnumerable<Exception> Flatten(Exception exception)
        {
            yield return exception;
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    foreach (var nested in Flatten(inner))
                        yield return nested;
            }
            else if (exception.InnerException is not null)
            {
                foreach (var nested in Flatten(exception.InnerException))
                    yield return nested;
            }
        }
    }

    public static void ConfigureAppServices(IServiceCollection services, string connectionString, DatabaseProvider databaseProvider)
    {
        services.AddRetailPosInfrastructure(connectionString, databaseProvider);
        services.AddRetailPosDirectClients();
        services.AddSingleton<ScopedSettingsClient>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<RibbonStyleService>();
        services.AddSingleton<QuickAccessService>();
        services.AddSingleton<IAnimationSettingsService, AnimationSettingsService>();
        services.AddTransient<IOnboardingTourService, OnboardingTourService>();
        services.AddSingleton<BusinessModeContext>();
        services.AddSingleton<CountryContext>();
        services.AddSingleton<ProductionModuleContext>();
        services.AddSingleton<ProductUnitContext>();
        // This is the only scoped registration here; it must be resolved inside a scope because of
        // ValidateScopes.
        services.AddScoped<OptionalFieldsContext>();
        services.AddSingleton<QuickTankSaleModuleContext>();
        services.AddSingleton<FuelWorkflowModeContext>();
        services.AddSingleton<LicenseEnforcementContext>();
        services.AddSingleton<PermissionContext>();
        services.AddSingleton<LocalizationService>();
        services.AddHttpClient<ISyncCloudApiClient, SyncCloudApiClient>();
        services.AddSingleton<IMobileSyncBackgroundService, MobileSyncBackgroundService>();
        services.AddSingleton<IDeliverySyncBackgroundService, DeliverySyncBackgroundService>();
        services.AddSingleton<IAutomationBackgroundService, AutomationBackgroundService>();
        services.AddSingleton<IZatcaReportingBackgroundService, ZatcaReportingBackgroundService>();
        services.AddSingleton<IQrCodeGenerator, QrCodeGenerator>();
        services.AddSingleton<ConnectionMonitorService>();
        services.AddSingleton<ServerBeaconHost>();
        RegisterViewsAndViewModels(services);
    }

    /// <summary>
    /// Unexpected unobserved task faults still surface, but never more than once per
    /// minute — a burst of failing continuations could otherwise stack one modal each
    /// and lock the whole app. Every fault is still written to the crash log regardless.
    /// </summary>
    private static void ShowUnobservedErrorThrottled(Exception ex)
    {
        // Throttle window of one minute: a fault at t=0s shows a dialog, one at t=30s is only
        // logged, and one at t=65s shows again.
        var now = DateTime.UtcNow.Ticks;
        var last = Interlocked.Read(ref _lastUnobservedDialogTicks);
        if (now - last < TimeSpan.FromMinutes(1).Ticks) return;
        // If several threads pass the time check together, the compare-exchange lets only the one
        // that still sees the same last value show the dialog.
        if (Interlocked.CompareExchange(ref _lastUnobservedDialogTicks, now, last) != last) return;

        try
        {
            var dispatcher = Current?.Dispatcher;
            // Once dispatcher shutdown has begun, a dialog can no longer be queued, so the fault
            // stays in the log only.
            if (dispatcher is null || dispatcher.HasShutdownStarted) return;
            // Marshalled with BeginInvoke because this event can fire off the UI thread, and the
            // dialog must not block the raising thread.
            dispatcher.BeginInvoke(() => ShowFatalErrorDialog(ex));
        }
        catch { /* dispatcher gone mid-shutdown — the log already has it */ }
    }

    private static void ShowFatalErrorDialog(Exception ex)
    {
        AppDialog.Show(ex.ToString(), "QuadeLia - Unexpected Error",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    // ── Dependency injection ──────────────────────────────────────────────────────────────

    private static void RegisterViewsAndViewModels(IServiceCollection services)
    {
        // Transient, so each login scope gets a new window and view model.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<LoginWindow>();

        // Offline-first license services.
        services.AddSingleton<LicenseGateService>();
        services.AddSingleton<LicenseEnforcementStore>();
        services.AddSingleton<TrialStore>();
        services.AddSingleton<TrialService>();
        services.AddSingleton<IAutomaticBackupCopier, Services.Backup.CloudBackupCopier>();
        services.AddSingleton<ControlPlaneClient>();
        services.AddSingleton<LicenseEnforcementService>();
        services.AddSingleton<TelemetryClient>();
        services.AddSingleton<UpdateService>();

        // Activation flow.
        services.AddTransient<ActivationWindow>();
        services.AddTransient<LicenseBlockedWindow>();
        services.AddTransient<BusinessSetupWindow>();

        // Shell and its navigation service.
        services.AddSingleton<ViewModels.Shell.ShellViewModel>();
        // A singleton, so the window resolved at startup is the same instance that other code
        // gets.
        services.AddSingleton<ShellWindow>();
        // Navigation resolves to the same ShellViewModel singleton, not a second instance.
        services.AddSingleton<RetailPOS.Client.Wpf.ViewModels.Shell.IShellNavigationService>(
            sp => sp.GetRequiredService<ViewModels.Shell.ShellViewModel>());

        // Module registrations.
        CatalogModuleRegistration.Register(services);
        SalesModuleRegistration.Register(services);
        SettingsModuleRegistration.Register(services);
        RestaurantModuleRegistration.Register(services);
        PurchaseModuleRegistration.Register(services);
        CustomerModuleRegistration.Register(services);
        ReportsModuleRegistration.Register(services);
        DashboardModuleRegistration.Register(services);
        FuelStationModuleRegistration.Register(services);
        EmployeeModuleRegistration.Register(services);
        StockModuleRegistration.Register(services);
        ExpenseModuleRegistration.Register(services);
        AccountingModuleRegistration.Register(services);
        AdministrationModuleRegistration.Register(services);
        PharmacyModuleRegistration.Register(services);
        DistributionModuleRegistration.Register(services);
        FuelDistributionModuleRegistration.Register(services);
        ClinicModuleRegistration.Register(services);
        CateringModuleRegistration.Register(services);
        ProductionModuleRegistration.Register(services);
    }
}
