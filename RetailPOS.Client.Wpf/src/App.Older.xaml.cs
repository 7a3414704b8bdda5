/*
 * Starts the WPF point-of-sale client. OnStartup runs one fixed sequence: theming hooks, a splash,
 * an encoder self-test and crash handlers, then it resolves a database connection and builds the
 * DI host. After that come the licence and trial gate, the enforcement check, database seeding and
 * terminal registration, login, and finally the per-session settings and the shell window with its
 * background services. ShutdownMode stays OnExplicitShutdown until the shell is shown, so every
 * cancelled dialog along the way must call Shutdown itself. The static Services property is the
 * container that later code shares. OnExit runs a time-limited backup, then stops and disposes the
 * host.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuestPDF.Infrastructure;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.DirectClients;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.ViewModels.Auth;
using RetailPOS.Client.Wpf.ViewModels.Settings;
using RetailPOS.Client.Wpf.ViewModels.Shell;
using RetailPOS.Client.Wpf.Views.Auth;
using RetailPOS.Client.Wpf.Views.Shell;
using RetailPOS.Infrastructure;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned only after the host is built in OnStartup and stays null until then, despite the
    /// initializer. OnExit therefore checks _host before it touches this property.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Non-null only between the build in OnStartup and the end of OnExit; both blocks in OnExit
    /// test it before using the host.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// Looked up once, with both public and non-public instance flags. If the property is not found
    /// this stays null, and SetDateWatermark then returns without doing anything.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? DateWatermarkProperty =
        typeof(DatePickerTextBox).GetProperty("Watermark",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// This is async void, so an exception thrown after an await is raised on the WPF dispatcher.
    /// The DispatcherUnhandledException handler, registered before the first await, catches it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Give every window the themed text and background brushes as soon as it
        // loads, unless the window sets its own.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window w) return;
                // ReadLocalValue is UnsetValue only when no local value exists, so a window that
                // sets Foreground or Background itself keeps it. SetResourceReference keeps the
                // brush dynamic, so replacing the resource later updates the window too.
                if (w.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                    w.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimaryBrush");
                if (w.ReadLocalValue(System.Windows.Controls.Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                    w.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ContentBackgroundBrush");
            }));

        // The cast depends on this handler being registered for DatePickerTextBox;
        // SetDateWatermark then stamps the localized text on each box as it loads.
        EventManager.RegisterClassHandler(typeof(DatePickerTextBox), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => SetDateWatermark((DatePickerTextBox)sender)));

        // Explicit shutdown during startup, so closing the splash or a modal
        // startup dialog does not end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Startup splash — shown while resolving the DB connection and building
        // the app.
        SplashHost? splash = null;
        splash = new SplashHost();
        splash.Start();

        // Clears the variable before awaiting. A second call then returns at once, and every later
        // splash?.Report call becomes a no-op after the splash closes.
        async Task CloseSplashAsync()
        {
            if (splash == null) return;
            var closing = splash;
            splash = null;
            await closing.CloseAsync();
        }

        // Self-test the Code 128 barcode encoder before the app is used, so a
        // broken encoder is reported instead of silently producing bad stickers.
        try
        {
            Barcoding.Code128Encoder.ValidateTableShape();
            Barcoding.Code128Encoder.RoundTripSelfTest();
        }
        catch (Exception barcodeEx)
        {
            // A failed self-check only warns; startup carries on.
            AppDialog.Show(
                "Barcode encoder self-check failed — barcode sticker printing may not "
                + "work correctly:\n\n" + barcodeEx.Message,
                "QuadeLia - Startup Check Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // QuestPDF needs a licence type set before it generates any document, so this is set
        // early, before any screen can print.
        QuestPDF.Settings.License = LicenseType.Community;

        DispatcherUnhandledException += (_, args) =>
        {
            // Handled=true keeps the app running after a UI-thread exception, unless startup
            // stopped with no window open. Only the dialog reports it.
            CrashLog.Error("Dispatcher", args.Exception);
            ShowFatalErrorDialog(args.Exception);
            args.Handled = true;
            // After startup returns with no window open, nothing else would close the process
            // under explicit shutdown mode, so the handler shuts the app down itself.
            if (ShutdownMode == ShutdownMode.OnExplicitShutdown && Windows.Count == 0)
                Shutdown();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed as object and may not be an Exception, so it is wrapped to
            // give the log and the dialog a single type.
            var ex = args.ExceptionObject as Exception
                     ?? new Exception("Unknown fatal error: " + args.ExceptionObject);
            // When IsTerminating is true the process ends after this handler, so the log entry and
            // the dialog are the last output.
            CrashLog.Error(args.IsTerminating ? "AppDomain (terminating)" : "AppDomain", ex);
            ShowFatalErrorDialog(ex);
        };
        // Mark unobserved task exceptions as observed so they can't crash the
        // process, but log them and show them (throttled) so failures stay visible.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            // Stale-screen races are still logged in full but never reach the user.
            var stale = IsStaleNavigationScopeRace(args.Exception);

            // Log the full stack trace and mark stale navigation-scope noise.
            CrashLog.Error(stale
                ? "UnobservedTask (stale screen, ignored)"
                : "UnobservedTask", args.Exception);

            if (stale)
                return;

            ShowUnobservedErrorThrottled(args.Exception);
        };

        // Null means the user cancelled database setup and no connection could be made.
        var connection = await ResolveConnectionStringAsync();
        if (connection == null)
        {
            // Cancelled on the very first run — close cleanly.
            Shutdown();
            return;
        }

        var (connectionString, databaseProvider) = connection.Value;
        var builder = Host.CreateApplicationBuilder();
        // ValidateScopes makes a scoped service resolved from the root provider throw, which is
        // why the DbContext and API clients below are resolved from explicit scopes. With
        // ValidateOnBuild off, a missing dependency only shows up when that service is first
        // resolved.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(
            new ServiceProviderOptions
            {
                ValidateScopes = true,
                ValidateOnBuild = false,
            }));
        ConfigureAppServices(builder.Services, connectionString, databaseProvider);

        // Splash progress rises through 0.25, 0.45, 0.6, 0.85 and 0.95 as the stages finish.
        splash?.Report("Loading components...", 0.25);
        _host = builder.Build();
        Services = _host.Services;

        await _host.StartAsync();

        splash?.Report("Checking licence...", 0.45);

        // ── License gate (before login) ──
        var licenseGate = Services.GetRequiredService<LicenseGateService>();
        var checkResult = licenseGate.CheckCurrentLicense();

        // blockedStatus is set only when the status is Expired or Tampered and a payload is
        // present. For example, Expired with a payload is blocked, while Expired without a payload
        // is treated like having no licence and can start the trial.
        LicenseStatus? blockedStatus = null;
        if ((checkResult.Status is LicenseStatus.Expired or LicenseStatus.Tampered)
            && checkResult.Payload != null)
        {
            blockedStatus = checkResult.Status;
        }

        var trialService = Services.GetRequiredService<TrialService>();
        var demoEnabled = false;
        var demoEnded = false;

        if (checkResult.IsValid)
        {
            // A real licence is active — clear any running/ended trial state.
            trialService.MarkActivated();
        }
        else if (blockedStatus == null && !Environment.GetCommandLineArgs()
                     .Contains("--activate", StringComparer.OrdinalIgnoreCase))
        {
            // No licence and nothing blocked → run the timed trial.
            var trial = trialService.EvaluateAndBegin();
            demoEnabled = trial.IsRunning;
            demoEnded = trial.Phase == TrialPhase.Ended;
        }

        // Activation is required when the licence is not valid, nothing is blocked and no trial is
        // running. This includes a trial that has just ended or was skipped with --activate.
        if (!checkResult.IsValid && blockedStatus == null && !demoEnabled)
        {
            await CloseSplashAsync();
            var activationWindow = Services.GetRequiredService<ActivationWindow>();

            if (checkResult.Status == LicenseStatus.Expired && checkResult.Payload != null)
            {
                // An expired subscription gets the renewal screen.
                activationWindow.ShowAsRenewal(checkResult.Payload);
            }
            else if (demoEnded)
            {
                // The trial just ended — explain it on the activation screen.
                activationWindow.ShowAsDemoEnded();
            }

            WindowActivation.BringToFrontWhenShown(activationWindow);

            // Only a DialogResult of true continues; false, or closing the window, which gives
            // null, ends the app.
            var activated = activationWindow.ShowDialog();
            if (activated != true)
            {
                Shutdown();
                return;
            }

            // Re-check to pick up the newly installed licence
            checkResult = licenseGate.CheckCurrentLicense();
            if (checkResult.IsValid)
                trialService.MarkActivated();
        }

        var enforcementService = Services.GetRequiredService<LicenseEnforcementService>();

        EnforcementDecision enforcement;
        if (demoEnabled)
        {
            // Trial install — don't evaluate the stored enforcement state.
            enforcement = new EnforcementDecision(EnforcementState.Active, null);
        }
        else
        {
            // Without a payload, the licence id and issue time are both passed as null, and only
            // blockedStatus informs the stored-state evaluation.
            enforcement = enforcementService.EvaluateFromStoredState(
                checkResult.Payload?.LicenseId,
                checkResult.Payload?.IssuedAtUtc,
                blockedStatus);
        }

        if (demoEnabled)
            trialService.StartMonitoring(); // trial-window rollover watcher

        // A blocked decision has to be cleared in the blocked window, which must return true; any
        // other result ends the app.
        if (enforcement.State == EnforcementState.Blocked)
        {
            await CloseSplashAsync();
            var blockedWindow = Services.GetRequiredService<LicenseBlockedWindow>();
            // The null-forgiving operator assumes every Blocked decision carries a message.
            blockedWindow.ShowReason(enforcement.Message!);

            WindowActivation.BringToFrontWhenShown(blockedWindow);

            var activated = blockedWindow.ShowDialog();
            if (activated != true)
            {
                Shutdown();
                return;
            }
        }

        // The DbContext and the terminal client are scoped, so they come from this scope and are
        // disposed when the block ends.
        using (var startupScope = Services.CreateScope())
        {
            // Migrate / seed first: everything below touches the database, so
            // this must complete before any repository is used.
            splash?.Report("Connecting to the database...", 0.6);
            try
            {
                await DbSeeder.SeedAsync(
                    startupScope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
                splash?.Report("Preparing your data...", 0.85);
            }
            catch (Exception migrationEx)
            {
                // Close the splash first so the error dialog is not hidden behind it.
                await CloseSplashAsync();
                // A DatabaseMigrationException shows its own message, plus the backup warning when
                // that warning is not blank. Any other exception gets the lost-connection text.
                AppDialog.Show(
                    migrationEx is DatabaseMigrationException
                        ? migrationEx.Message
                          + (string.IsNullOrWhiteSpace(DbSeeder.LastMigrationBackupWarning)
                              ? ""
                              : "\n\n" + DbSeeder.LastMigrationBackupWarning)
                        : "Lost connection to SQL Server while starting up: "
                          + migrationEx.Message
                          + "\n\nPlease restart the app and check that SQL Server is still running.",
                    "QuadeLia - Database Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // Resolve (or auto-register) this terminal as early as possible, so
            // later log lines carry the right terminal id.
            try
            {
                // The terminal client comes from the scope, and the session service comes from the
                // root provider so it outlives the scope.
                var terminalDirect = startupScope.ServiceProvider
                    .GetRequiredService<RetailPOS.Client.Core.ApiClient.ITerminalApiClient>();
                var userSession = Services.GetRequiredService<RetailPOS.Client.Core.Services.UserSessionService>();
                // The machine GUID is created on first use and then reused, so the same PC
                // resolves to the same terminal on each run.
                var machineGuid = RetailPOS.Client.Wpf.Services.LocalTerminalIdentityStore.GetOrCreateMachineGuid();
                var resolved = await terminalDirect.ResolveOrRegisterTerminalAsync(machineGuid, Environment.MachineName);
                userSession.SetTerminalId(resolved);
            }
            catch
            {
                // Non-fatal — Login still works without an explicit
                // TerminalId; just less traceable in logs.
            }
        }

        splash?.Report("Almost ready...", 0.95);

        // Login (fresh scope)
        bool? loginResult;
        using (var loginScope = Services.CreateScope())
        {
            var loginView = loginScope.ServiceProvider.GetRequiredService<LoginWindow>();
            // The splash closes only after the login window has been built, so it stays visible
            // while that window is constructed.
            await CloseSplashAsync();

            // Startup reached the login screen, so this release is considered
            // healthy — stop the self-update rollback watchdog.
            UpdateService.ConfirmHealthyStart();

            WindowActivation.BringToFrontWhenShown(loginView);
            loginResult = loginView.ShowDialog();
        }

        // Cancelling login ends the app, because shutdown is still explicit at this point.
        if (loginResult != true)
        {
            Shutdown();
            return;
        }

        // Theme, ribbon style and animation settings load one after another, after login and
        // before the shell window exists.
        var themeService = Services.GetRequiredService<IThemeService>();
        await themeService.LoadSavedThemeAsync();

        var ribbonStyleService = Services.GetRequiredService<RibbonStyleService>();
        await ribbonStyleService.LoadAsync();

        var animationSettings = Services.GetRequiredService<IAnimationSettingsService>();
        await animationSettings.LoadAsync();

        // Scoped clients resolved here are disposed when this block ends, so the event handlers
        // below capture only root-provider services.
        using (var sessionScope = Services.CreateScope())
        {
            var systemSettings = sessionScope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            var businessModeContext = Services.GetRequiredService<BusinessModeContext>();
            var session = Services.GetRequiredService<RetailPOS.Client.Core.Services.UserSessionService>();
            var rolePermDirect = sessionScope.ServiceProvider.GetRequiredService<IRolePermissionApiClient>();
            var permissionContext = Services.GetRequiredService<PermissionContext>();

            // Purchased feature modules: the licence payload first ("*" means all
            // modules), otherwise the stored "Licensing.EnabledModules" setting.
            var payloadModules = checkResult.Payload?.EnabledModules;
            // Worked cases: a payload of "*" gives null, meaning no module list; a payload of
            // "A,B" gives "A,B"; no payload falls back to the stored setting, which can itself be
            // null.
            var entitlement = payloadModules != null
                ? (payloadModules.Trim() == "*" ? null : payloadModules)
                : await systemSettings.GetValueAsync("Licensing.EnabledModules");

            // Names that do not parse as a PermissionModule are dropped without error, and empty
            // entries are removed. Two valid names and one unknown name give a set of two. An
            // empty string gives an empty set, not null.
            var moduleSet = entitlement == null
                ? null
                : entitlement.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => Enum.TryParse<RetailPOS.Domain.Enums.PermissionModule>(s, out var m)
                        ? (RetailPOS.Domain.Enums.PermissionModule?)m
                        : null)
                    .Where(m => m.HasValue)
                    .Select(m => m!.Value)
                    .ToHashSet();
            permissionContext.LoadEntitlements(moduleSet);

            // The vendor super admin skips the per-role lookup. A user who is neither that admin
            // nor has a UserId gets no role permissions loaded here.
            if (session.IsVendorSuperAdmin)
            {
                permissionContext.LoadVendorSuperAdmin();
            }
            else if (session.UserId != null)
            {
                var perms = await rolePermDirect.GetMyPermissionsAsync(session.UserId.Value);
                permissionContext.Load(perms);
            }

            // ── Business mode ─────────────────
            // Loaded before the shell window is created. An unlocked build with
            // no stored mode asks the vendor super admin to choose one.
            var businessType = await systemSettings.GetValueAsync("Business.Type");
            // The setup window appears only when the edition is unlocked, no business type is
            // stored and the user is the vendor super admin. In every case Effective then combines
            // the lock with the stored value.
            if (RetailPOS.Domain.Branding.BusinessEdition.Locked == null
                && string.IsNullOrWhiteSpace(businessType)
                && permissionContext.IsVendorSuperAdmin)
            {
                var setupWindow = new BusinessSetupWindow(
                    sessionScope.ServiceProvider.GetRequiredService<BusinessTypeSettingsViewModel>());
                WindowActivation.BringToFrontWhenShown(setupWindow);
                // The dialog result is ignored. If the user cancels, the re-read value stays blank
                // and Effective decides the mode.
                setupWindow.ShowDialog();

                // Re-read the value the setup window saved.
                businessType = await systemSettings.GetValueAsync("Business.Type");
            }
            businessModeContext.CurrentType = RetailPOS.Client.Wpf.Services.BusinessTypeRules
                .Effective(RetailPOS.Domain.Branding.BusinessEdition.Locked, businessType);

            var countryContext = Services.GetRequiredService<CountryContext>();
            // The country always comes from the brand, not from a stored setting.
            countryContext.CurrentCountry = CountryContext.BrandCountry;

            // ── Currency
            var currencySymbol = await systemSettings.GetValueAsync("General.CurrencySymbol");
            // A blank or missing symbol falls back to "SAR".
            RetailPOS.Client.Wpf.Converters.CurrencyDisplay.Symbol =
                string.IsNullOrWhiteSpace(currencySymbol) ? "SAR" : currencySymbol;

            // ── Filling & Production module switch
            var productionContext = Services.GetRequiredService<ProductionModuleContext>();
            // Only the exact, case-sensitive string "true" enables the module; "True" or a missing
            // value leaves it off. The quick tank-sale switch below follows the same rule.
            productionContext.IsEnabled =
                await systemSettings.GetValueAsync("Modules.Production.Enabled") == "true";

            // ── Quick tank-sale entry module switch
            var quickTankSaleContext = Services.GetRequiredService<QuickTankSaleModuleContext>();
            var quickTankSaleSetting = await systemSettings.GetValueAsync("Automation.EnableQuickTankSaleEntry");
            quickTankSaleContext.IsEnabled = quickTankSaleSetting == "true";

            // The fuel bubble-sheet workflow; on unless explicitly set to "False".
            var fuelWorkflowMode = Services.GetRequiredService<FuelWorkflowModeContext>();
            var fuelBubbleSetting = await systemSettings.GetValueAsync("Automation.FuelBubbleSheetsEnabled");
            // The opposite rule applies here: a missing value or any text other than "False",
            // compared without case, leaves bubble sheets on.
            fuelWorkflowMode.BubbleSheetsEnabled =
                !string.Equals(fuelBubbleSetting, "False", StringComparison.OrdinalIgnoreCase);

            // ── Language (organisation-wide); falls back to the brand's first
            // UI language when unset or unsupported.
            var localization = Services.GetRequiredService<LocalizationService>();
            var orgLanguage = await systemSettings.GetValueAsync("General.AppLanguage");
            // A stored language not in UiLanguages is replaced by the first UI language before
            // parsing. If parsing into AppLanguage fails, SetLanguage is not called and the
            // current language stays.
            if (Enum.TryParse<AppLanguage>(
                    orgLanguage != null && RetailPOS.Domain.Branding.AppBrand.UiLanguages.Contains(orgLanguage)
                        ? orgLanguage : RetailPOS.Domain.Branding.AppBrand.UiLanguages[0],
                    out var language))
                localization.SetLanguage(language);

            // Re-stamp the date-box watermarks of every open window when the
            // language changes.
            localization.LanguageChanged +=
                (_, _) => { foreach (Window w in Windows) SetDateWatermarks(w); };

            // ShellWindow is a singleton, so this is the same instance the rest of the app
            // resolves.
            var shellWindow = Services.GetRequiredService<ShellWindow>();
            Services.GetRequiredService<IMobileSyncBackgroundService>().Start();
            Services.GetRequiredService<IAutomationBackgroundService>().Start();

            // ZATCA e-invoice background queue — Saudi Arabia only.
            if (countryContext.CurrentCountry == TaxCountry.SaudiArabia
                && countryContext.CurrentCountry == TaxCountry.SaudiArabia)
            {
                Services.GetRequiredService<IZatcaReportingBackgroundService>().Start();
            }

            // Online-delivery pull. Runs for the whole app session.
            Services.GetRequiredService<IDeliverySyncBackgroundService>().Start();

            // From this point, closing the last window ends the app, and the shell is the main
            // window.
            MainWindow = shellWindow;
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            WindowActivation.BringToFrontWhenShown(shellWindow);
            shellWindow.Show();

            // One-time welcome walkthrough.
            _ = Dispatcher.InvokeAsync(() => DemoWelcome.ShowOnceAsync(Services),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // One-time sample data offer.
            _ = Dispatcher.InvokeAsync(() => SampleDataActions.OfferOnceAsync(Services),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // Self-update: stage a newer release in the background
            var updateService = Services.GetRequiredService<UpdateService>();
            // Each licence response triggers a staging attempt whose task is discarded.
            enforcementService.ResponseReceived += response =>
            {
                _ = updateService.TryStageUpdateAsync(response);
            };

            // Decisions other than Blocked are ignored. The shell is made the owner so the modal
            // window sits over it.
            void ShowBlockedWindow(EnforcementDecision decision)
            {
                if (decision.State != EnforcementState.Blocked) return;
                var blockedWindow = Services.GetRequiredService<LicenseBlockedWindow>();
                blockedWindow.Owner = shellWindow;
                blockedWindow.ShowReason(decision.Message!);
                blockedWindow.ShowDialog();
            }

            // Background licence checks for the whole app session (skipped while
            // a trial is running).
            if (!demoEnabled)
            {
                // The blocked-window callback is passed in; background checks never start during a
                // trial.
                enforcementService.StartBackgroundChecks(ShowBlockedWindow);
            }

            // Telemetry reporting; decisions it receives are applied on the UI thread.
            var telemetryClient = Services.GetRequiredService<TelemetryClient>();
            // Invoke runs the decision on the UI thread and waits for it to finish. Current? skips
            // the work when no Application instance exists.
            telemetryClient.DecisionReceived += decision => Current?.Dispatcher.Invoke(() =>
            {
                var enforced = enforcementService.ApplyExternalDecision(decision);
                ShowBlockedWindow(enforced);
            });
            telemetryClient.StartBackgroundReporting();
        }
    }

    /// <summary>
    /// Holds the ticks when the last dialog was shown. It starts at zero, so the first unobserved
    /// exception always shows a dialog.
    /// </summary>
    private static long _lastUnobservedDialogTicks;

    private static void ShowUnobservedErrorThrottled(Exception ex)
    {
        // Throttle: at most one dialog per minute, however many unobserved
        // exceptions arrive.
        var now = DateTime.UtcNow.Ticks;
        // Interlocked.Read keeps the 64-bit read atomic even in a 32-bit process. For example,
        // with a dialog at time T, an exception at T+30s is dropped and one at T+61s shows a
        // dialog.
        var last = System.Threading.Interlocked.Read(ref _lastUnobservedDialogTicks);
        if (now - last < TimeSpan.FromMinutes(1).Ticks) return;
        // Only the caller whose compare-exchange succeeds shows the dialog; a concurrent caller in
        // the same window fails the swap and returns.
        if (System.Threading.Interlocked.CompareExchange(
                ref _lastUnobservedDialogTicks, now, last) != last) return;

        try
        {
            var current = System.Windows.Application.Current;
            var dispatcher = current?.Dispatcher;
            // Nothing to show on once the application is shutting down.
            if (dispatcher is null || dispatcher.HasShutdownStarted)
                return;

            // BeginInvoke queues the dialog without waiting, so the raising thread, usually the
            // finalizer thread for unobserved tasks, is not blocked by a modal window.
            dispatcher.BeginInvoke(new Action(() =>
            {
                ShowFatalErrorDialog(ex);
            }));
        }
        catch
        {
            // Never let error reporting itself crash.
        }
    }

    private static void ShowFatalErrorDialog(Exception ex)
    {
        // ToString includes the exception type, message, stack trace and inner exceptions.
        AppDialog.Show(ex.ToString(), "QuadeLia - Unexpected Error",
            MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Detects an EF Core context that was used concurrently or already disposed
    /// (a screen closed while its database work was still running), looking
    /// through nested and aggregated exceptions.
    /// </summary>
    private static bool IsStaleNavigationScopeRace(Exception ex)
    {
        // The first matching exception anywhere in the tree returns true.
        foreach (var current in EnumerateExceptions(ex))
        {
            // The match depends on the exact wording of EF Core's concurrent-use message.
            if (current is InvalidOperationException { Message: not null } ioe &&
                ioe.Message.Contains("second operation was started on this context instance", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A match on either ObjectName or the message is enough; ObjectName may be null.
            if (current is ObjectDisposedException ode &&
                ((ode.ObjectName?.Contains("DbContext", StringComparison.OrdinalIgnoreCase) == true) ||
                 ode.Message.Contains("DbContext", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields depth-first, outer exception first.
    /// </summary>
    internal static IEnumerable<Exception> EnumerateExceptions(Exception ex)
    {
        yield return ex;

        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
                foreach (var nested in EnumerateExceptions(inner))
                    yield return nested;
            // This stops after the inner list. An AggregateException's InnerException is the first
            // entry of InnerExceptions, so following it as well would yield that branch twice.
            yield break;
        }

        if (ex.InnerException != null)
            foreach (var nested in EnumerateExceptions(ex.InnerException))
                yield return nested;
    }

    private static async Task<(string ConnectionString, DatabaseProvider Provider)?> ResolveConnectionStringAsync()
    {
        // Ensures a localization instance exists before any setup UI is built; the new object is
        // not kept here.
        if (LocalizationService.Current == null)
            new LocalizationService();
        var saved = DatabaseConnectionSettingsStore.Load();
        if (saved != null)
        {
            // With Windows authentication, or no stored password, a null password is used;
            // otherwise the stored one is decrypted.
            var password = saved.UseWindowsAuth || string.IsNullOrEmpty(saved.EncryptedSqlPassword)
                ? null
                : DatabaseConnectionSettingsStore.DecryptPassword(saved.EncryptedSqlPassword);
            var savedConnectionString = saved.BuildConnectionString(password);
            // Saved settings are reused only if a connection actually succeeds; otherwise the code
            // falls through to setup.
            if (await CanConnectAsync(savedConnectionString, saved.Provider))
                return (savedConnectionString, saved.Provider);
        }

        // An install without a licence connects to the built-in SQLite
        // database automatically; otherwise the setup dialog is shown.
        if (!LicenseGateService.HoldsLicence())
        {
            var automatic = new DatabaseSetupViewModel
            {
                SelectedProvider = DatabaseProvider.Sqlite,
            };
            // The command runs with no parameter. If it produces no connection string, the code
            // falls through to the interactive dialog.
            await automatic.ConnectAndSetupCommand.ExecuteAsync(null);
            if (automatic.ResultConnectionString != null)
                return (automatic.ResultConnectionString, automatic.ResultProvider);
        }

        return ShowDatabaseSetupDialog();
    }

    /// <summary>
    /// A separate context type is built for each provider. Any exception, including a malformed
    /// connection string, gives false, and await using disposes the context either way.
    /// </summary>
    private static async Task<bool> CanConnectAsync(string connectionString, DatabaseProvider provider)
    {
        try
        {
            if (provider == DatabaseProvider.Sqlite)
            {
                var sqliteOptions = new DbContextOptionsBuilder<SqliteRetailPosDbContext>()
                    .UseSqlite(connectionString).Options;
                await using var sqliteContext = new SqliteRetailPosDbContext(sqliteOptions);
                return await sqliteContext.Database.CanConnectAsync();
            }

            var sqlServerOptions = new DbContextOptionsBuilder<SqlServerRetailPosDbContext>()
                .UseSqlServer(connectionString).Options;
            await using var sqlServerContext = new SqlServerRetailPosDbContext(sqlServerOptions);
            return await sqlServerContext.Database.CanConnectAsync();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Infrastructure is registered first and module registrations last. When a service type is
    /// registered more than once, GetRequiredService returns the last registration.
    /// </summary>
    public static void ConfigureAppServices(
        IServiceCollection services,
        string connectionString,
        DatabaseProvider databaseProvider)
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
        // Scoped, so each scope gets its own instance, unlike the singleton contexts around it.
        services.AddScoped<OptionalFieldsContext>();
        services.AddSingleton<QuickTankSaleModuleContext>();
        services.AddSingleton<FuelWorkflowModeContext>();
        services.AddSingleton<LicenseEnforcementContext>();
        services.AddSingleton<PermissionContext>();

        services.AddSingleton<LocalizationService>();

        // HTTP client for cloud sync.
        services.AddHttpClient<ISyncCloudApiClient, RetailPOS.Client.Core.ApiClient.SyncCloudApiClient>();
        services.AddSingleton<IMobileSyncBackgroundService, MobileSyncBackgroundService>();
        services.AddSingleton<IDeliverySyncBackgroundService, DeliverySyncBackgroundService>();
        services.AddSingleton<IAutomationBackgroundService, AutomationBackgroundService>();
        services.AddSingleton<IZatcaReportingBackgroundService, ZatcaReportingBackgroundService>();
        services.AddSingleton<IQrCodeGenerator, QrCodeGenerator>();

        RegisterViewsAndViewModels(services);
    }

    private static void RegisterViewsAndViewModels(IServiceCollection services)
    {
        services.AddTransient<LoginViewModel>();
        services.AddTransient<LoginWindow>();
        services.AddSingleton<LicenseGateService>();
        services.AddSingleton<LicenseEnforcementStore>();
        services.AddSingleton<TrialStore>();
        services.AddSingleton<TrialService>();
        // Cloud backup upload.
        services.AddSingleton<RetailPOS.Application.Services.IAutomaticBackupCopier,
            RetailPOS.Client.Wpf.Services.Backup.CloudBackupCopier>();
        services.AddSingleton<ControlPlaneClient>();
        services.AddSingleton<LicenseEnforcementService>();
        services.AddSingleton<TelemetryClient>();
        services.AddSingleton<UpdateService>();
        // These windows are transient: each resolution gives a new window, and a closed WPF window
        // cannot be shown again.
        services.AddTransient<ActivationWindow>();
        services.AddTransient<LicenseBlockedWindow>();
        services.AddTransient<BusinessSetupWindow>();

        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<ShellWindow>();
        // The factory returns the same singleton, so navigation and ShellViewModel are one object.
        services.AddSingleton<IShellNavigationService>(sp => sp.GetRequiredService<ShellViewModel>());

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
        ProductionModuleRegistration.Register(services);
    }

    /// <summary>
    /// The text is read on each call, so the current language applies. A missing text or property
    /// leaves the box unchanged, and exceptions from SetValue are swallowed.
    /// </summary>
    private static void SetDateWatermark(DatePickerTextBox box)
    {
        var text = LocalizationService.Current?["UI.SelectADate"];
        if (DateWatermarkProperty == null || string.IsNullOrEmpty(text)) return;
        try { DateWatermarkProperty.SetValue(box, text); } catch { }
    }

    /// <summary>
    /// The recursion visits only elements that already exist in the visual tree.
    /// </summary>
    private static void SetDateWatermarks(DependencyObject root)
    {
        if (root is DatePickerTextBox box) SetDateWatermark(box);
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
            SetDateWatermarks(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or produces no connection string.
    /// </summary>
    private static Nullable<(string ConnectionString, DatabaseProvider Provider)> ShowDatabaseSetupDialog()
    {
        var setupViewModel = new DatabaseSetupViewModel();
        var setupWindow = new DatabaseSetupWindow(setupViewModel);
        WindowActivation.BringToFrontWhenShown(setupWindow);
        if (setupWindow.ShowDialog() == true && setupViewModel.ResultConnectionString != null)
            return (setupViewModel.ResultConnectionString, setupViewModel.ResultProvider);

        return null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 1. Run the on-close automatic backup while the database is still up.
        //    Bounded so a down network can never hang shutdown.
        if (_host is not null)
        {
            try
            {
                var scopes = Services.GetRequiredService<IServiceScopeFactory>();
                // Task.Run moves the backup off the UI thread, which Wait blocks, so the backup's
                // continuations do not need the dispatcher. A timeout lets shutdown go on, and a
                // failed backup surfaces as an AggregateException that is logged.
                Task.Run(() => RetailPOS.Infrastructure.Services.AutomaticBackupRunner
                    .RunOnCloseAsync(scopes, DateTime.UtcNow))
                    .Wait(TimeSpan.FromMinutes(2));
            }
            catch (Exception ex)
            {
                RetailPOS.Client.Wpf.Services.CrashLog.Error("Backup on close", ex);
            }
        }

        // 2. Stop the host — the long-running services — with a hard deadline.
        if (_host is not null)
        {
            try
            {
                // The token cancels StopAsync after 3 seconds, and the 4-second Wait limits how
                // long the UI thread blocks even if stopping outlasts cancellation.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                Task.Run(() => _host.StopAsync(cts.Token)).Wait(TimeSpan.FromSeconds(4));
            }
            catch (Exception ex)
            {
                RetailPOS.Client.Wpf.Services.CrashLog.Error("Shutdown", ex);
            }
            // Dispose errors are logged on their own, so _host is still cleared and base.OnExit
            // still runs.
            try { _host.Dispose(); }
            catch (Exception ex) { RetailPOS.Client.Wpf.Services.CrashLog.Error("Shutdown dispose", ex); }
            _host = null;
        }
        base.OnExit(e);
    }
}
