/*
 * Wires the tray application together and owns its startup and shutdown. OnStartup parses the
 * command-line intent and applies the UI culture. It then handles the one-shot modes that exit at
 * once: a bad language-restart argument, a local license reset and an installer exit request.
 * After that it takes the single-instance guard and builds the logger, licensing services,
 * anti-sleep controller, scheduled-action, settings and tray objects in dependency order.
 * Licensing registration runs in the background after the tray icon is shown, and any prepared
 * autostart or language-restart restore is applied only if the license supervisor then allows
 * power requests. The tray, installer signal, language restart, fatal coordinator and OnExit all
 * reach RunShutdownCore through the _shutdownStarted and _cleanupCompleted flags, so full cleanup
 * runs once; a failed startup uses CleanupPartialStartup instead.
 */
using System;
using System.Threading;
using System.Windows;
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Application.Legal;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Network;
using AlwaysAwake.App.Infrastructure.Power;
using AlwaysAwake.App.Infrastructure.Resume;
using AlwaysAwake.App.Infrastructure.Security;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using AlwaysAwake.App.Infrastructure.Storage;
using AlwaysAwake.App.Infrastructure.SystemAction;
using AlwaysAwake.App.Presentation;
using AlwaysAwake.App.Presentation.License;
using AlwaysAwake.App.Presentation.Settings;
using AlwaysAwake.App.Presentation.Tray;
using AlwaysAwake.App.Timing;
using AlwaysAwake.App.Domain;

namespace AlwaysAwake.App;

/// <summary>Professional tray application shell; business logic stays outside this type.</summary>
public partial class App : System.Windows.Application
{
    private ILocalLogger? _logger;
    private WindowsPowerRequestAdapter? _power;
    private TimerCoordinator? _timerCoordinator;
    private AppController? _controller;
    private TrayIconSet? _iconSet;
    private WindowsTrayThemeProvider? _themeProvider;
    private TrayRenderCoordinator? _renderCoordinator;
    private TrayTooltipScheduler? _tooltipScheduler;
    private PresentationDeadlineScheduler? _presentationDeadlineScheduler;
    private PresentationVisibilityState? _presentationVisibilityState;
    private TrayPresenter? _trayPresenter;
    private ApplicationEffectQueue? _effectQueue;
    private AntiSleepDeadlinePreExpiryBridge? _preExpiryBridge;
    private ScheduledPcActionStore? _scheduledStore;
    private ScheduledPcActionTimerCoordinator? _scheduledTimerCoordinator;
    private ScheduledPcActionPreferenceService? _preferenceService;
    private ApplicationUiStateStore? _uiStore;
    private ApplicationOrchestrator? _orchestrator;
    private ConfirmDialogPresenter? _confirmDialogPresenter;
    private DeferredNotifyIconTrayBalloonSink? _deferredBalloonSink;
    private FatalShutdownCoordinator? _fatalShutdownCoordinator;
    private SystemResumeObserver? _resumeObserver;
    /// <summary>
    /// Both handlers are kept in fields so that UnsubscribeHandlers can remove the same delegate
    /// instances from the controller during shutdown or after a failed startup.
    /// </summary>
    private EventHandler<RuntimeState>? _stateChangedHandler;
    private EventHandler<TimerExpiredEventArgs>? _timerExpiredHandler;
    /// <summary>
    /// A 0/1 flag. RequestShutdownCore, RequestExplicitExitCore and RequestLanguageRestartShutdown
    /// each switch it from 0 to 1 with Interlocked.CompareExchange; only the first caller goes on
    /// to run RunShutdownCore, and later requests return at once.
    /// </summary>
    private int _shutdownStarted;
    /// <summary>
    /// Set to 1 by RunShutdownCore just before it calls Shutdown(). OnExit checks it, so it runs
    /// the cleanup itself only when no shutdown path has got that far.
    /// </summary>
    private int _cleanupCompleted;
    private SingleInstanceGuard? _singleInstanceGuard;
    /// <summary>
    /// The installer exit event and its thread-pool wait registration are created only after this
    /// process owns the single-instance guard, and OnExit releases them.
    /// </summary>
    private EventWaitHandle? _installerExitEvent;
    private RegisteredWaitHandle? _installerExitWaitHandle;
    private WindowsAutostartRegistryManager? _autostartRegistryManager;
    private WindowsRestoreSettingsStore? _restoreSettingsStore;
    private NotificationDiagnosticLogState? _notificationDiagnosticLogState;
    private ActiveSnapshotPersistenceCoordinator? _persistenceCoordinator;
    private SettingsWindowCoordinator? _settingsWindowCoordinator;
    private ScheduledPcActionWarningWindowCoordinator? _warningWindowCoordinator;
    private LanguageRestartService? _languageRestartService;
    private CommittedSettingsPreferencesCache? _committedPreferencesCache;
    private SettingsWindowDraftLoader? _settingsDraftLoader;
    private SettingsWindowCommitCoordinator? _settingsCommitCoordinator;
    /// <summary>
    /// Kept after OnStartup because the deferred restore and the snapshot cleanup still depend on
    /// the startup kind and on the RestartId.
    /// </summary>
    private StartupParseResult? _startupParseResult;
    private UiCultureBootstrapResult? _bootstrapResult;
    /// <summary>
    /// Passed by ref to ScheduledPcActionWarningPreferencePolicy.Resolve, so the policy can read
    /// and update it.
    /// </summary>
    private int _warningPreferenceFallbackLogGuard;
    private DpapiProtectedStore? _dpapiStore;
    private InstallationIdProvider? _idProvider;
    private FingerprintProvider? _fingerprintProvider;
    private DeviceTokenGenerator? _tokenGenerator;
    private A2ApiClient? _apiClient;
    private LeaseVerifier? _leaseVerifier;
    private LicenseSupervisor? _licenseSupervisor;
    private InstallationRegistrar? _installationRegistrar;
    private InstallerAcceptanceSyncCoordinator? _installerAcceptanceSyncCoordinator;
    private PurchaseFlowCoordinator? _purchaseFlowCoordinator;
    private LicenseActivationCoordinator? _licenseActivationCoordinator;
    private RestoreStartupCoordinator? _restoreStartupCoordinator;
    /// <summary>
    /// The restore preparations are built during OnStartup, before the tray exists. They are
    /// applied later in ApplyDeferredStartupRestore, once licensing has finished.
    /// </summary>
    private RestoreStartupPreparation? _restoreStartupPreparation;
    private LanguageRestartStartupCoordinator? _languageRestartStartupCoordinator;
    private LanguageRestartStartupPreparation? _languageRestartStartupPreparation;
    /// <summary>
    /// At most one purchase window and one activation window exist at a time; each field is reset
    /// to null by that window's close callback.
    /// </summary>
    private PurchaseWindow? _purchaseWindow;
    private ActivateLicenseWindow? _activateLicenseWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Parsed first because the startup kind decides which early-exit branch below runs, before
        // any service is created.
        _startupParseResult = StartupIntentParser.Parse(e.Args);
        _restoreSettingsStore = new WindowsRestoreSettingsStore();
        // The culture comes from the restore settings store and is applied before any message box,
        // so even the early error messages are localized.
        _bootstrapResult = UiCultureBootstrapper.Apply(_restoreSettingsStore);
        LanguageSessionState.Initialize(_bootstrapResult);
        AppResources.Initialize(_bootstrapResult.EffectiveLanguage);

        // Exits with code 1 before the single-instance guard is created, so this run never
        // competes with a running instance.
        if (_startupParseResult.Kind is StartupParseKind.InvalidLanguageRestartArgument)
        {
            ShowLocalizedMessage(
                AppResources.Get("LanguageRestart.Error.SnapshotInvalid"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            base.Shutdown(1);
            return;
        }

        // The local license reset mode clears the DPAPI-protected state and exits with code 0
        // without starting the tray.
        if (_startupParseResult.Kind is StartupParseKind.DevResetLocalLicenseState)
        {
            var store = new DpapiProtectedStore();
            store.ClearState();
            base.Shutdown(0);
            return;
        }

        // Signals the running instance to exit and waits up to 30 seconds for it. The exit code is
        // 0 if that instance ended within the wait and 1 otherwise.
        if (_startupParseResult.Kind is StartupParseKind.InstallerRequestExit)
        {
            InstallerExitSignal.TrySignalExitRequest();
            base.Shutdown(InstallerExitSignal.WaitForInstanceExit(TimeSpan.FromSeconds(30)) ? 0 : 1);
            return;
        }

        try
        {
            // Only a language-change restart waits, up to 30 seconds, for the guard to become
            // available. Every other startup checks once and does not wait.
            _singleInstanceGuard = _startupParseResult.Kind is StartupParseKind.LanguageChangeRestart
                ? SingleInstanceGuard.CreateProductionWithWait(TimeSpan.FromSeconds(30))
                : SingleInstanceGuard.CreateProduction();
        }
        catch
        {
            // The guard could not be created. For a language restart, this run's snapshot is
            // deleted before the error is shown and the process exits with code 1.
            TryCleanupMatchingLanguageRestartSnapshot();
            ShowLocalizedMessage(
                AppResources.Get("Startup.InitFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            base.Shutdown(1);
            return;
        }

        // A language restart that still is not the first instance after the 30-second wait gets
        // its own timeout message, and its snapshot is removed as well.
        if (_startupParseResult.Kind is StartupParseKind.LanguageChangeRestart &&
            !_singleInstanceGuard.IsFirstInstance)
        {
            TryCleanupMatchingLanguageRestartSnapshot();
            ShowLocalizedMessage(
                AppResources.Get("LanguageRestart.Error.MutexWaitTimeout"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            base.Shutdown(1);
            return;
        }

        // Any other second instance only shows an information message and exits with code 0.
        if (!_singleInstanceGuard.IsFirstInstance)
        {
            ShowLocalizedMessage(
                AppResources.Get("Startup.AlreadyRunning"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            base.Shutdown(0);
            return;
        }

        RegisterInstallerExitListener();

        try
        {
            // A logger failure ends startup before any other service exists, so there is nothing
            // else to tear down here.
            _logger = new LocalLogger();
        }
        catch
        {
            TryCleanupMatchingLanguageRestartSnapshot();
            ShowLocalizedMessage(
                AppResources.Get("Startup.InitFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            base.Shutdown();
            return;
        }

        try
        {
            var configuredRaw = UiLanguageResolver.ToCanonicalRaw(_bootstrapResult.Configured);
            // Any effective language other than Ru is logged as "en".
            var effectiveRaw = _bootstrapResult.EffectiveLanguage == EffectiveUiLanguage.Ru ? "ru" : "en";
            // Any outcome other than Ok means the read fell back to defaults.
            var readFailed = _bootstrapResult.ReadOutcome != UiLanguageReadOutcome.Ok;
            _logger.LogUiCultureBootstrap(configuredRaw, effectiveRaw, readFailed);
            _logger.LogApplicationStarted();
            _notificationDiagnosticLogState = new NotificationDiagnosticLogState();
            _autostartRegistryManager = new WindowsAutostartRegistryManager(_logger);
            // The legacy Run entry is migrated before the persistence coordinator that shares this
            // manager is created.
            _autostartRegistryManager.TryMigrateLegacyRunIfNeeded();
            _persistenceCoordinator = new ActiveSnapshotPersistenceCoordinator(
                _restoreSettingsStore,
                _autostartRegistryManager,
                _logger);
            _dpapiStore = new DpapiProtectedStore();
            _idProvider = new InstallationIdProvider(_dpapiStore);
            _fingerprintProvider = new FingerprintProvider();
            _tokenGenerator = new DeviceTokenGenerator();
            _apiClient = new A2ApiClient();
            _leaseVerifier = new LeaseVerifier(_logger, "MCowBQYDK2VwAyEAPaJay1v-xhEOrUyw-432tFqSXDAGoQkOxH3tb6wJ3X0");
            // The supervisor, registrar and purchase and activation coordinators all share the
            // same id provider, DPAPI store and API client instances, so they read and write one
            // license state.
            _licenseSupervisor = new LicenseSupervisor(_idProvider, _dpapiStore, _fingerprintProvider, _apiClient, _leaseVerifier, _logger);
            _installationRegistrar = new InstallationRegistrar(_idProvider, _dpapiStore, _fingerprintProvider, _tokenGenerator, _apiClient, _logger);
            _installerAcceptanceSyncCoordinator = new InstallerAcceptanceSyncCoordinator(_dpapiStore, _apiClient, _logger);
            _purchaseFlowCoordinator = new PurchaseFlowCoordinator(_idProvider, _dpapiStore, _apiClient, _licenseSupervisor, _logger);
            _licenseActivationCoordinator = new LicenseActivationCoordinator(_idProvider, _dpapiStore, _apiClient, _licenseSupervisor, _logger);

            _power = new WindowsPowerRequestAdapter();
            var timeProvider = TimeProvider.System;
            _timerCoordinator = new TimerCoordinator(timeProvider);
            // The effect queue is tied to this application's UI dispatcher.
            _effectQueue = new ApplicationEffectQueue(Dispatcher, false);
            _preExpiryBridge = new AntiSleepDeadlinePreExpiryBridge();
            // The controller gets the license supervisor along with the power adapter and timer
            // coordinator. The pre-expiry bridge given here is still unattached; it is attached to
            // the orchestrator further down.
            _controller = new AppController(_power, _timerCoordinator, _logger, timeProvider, _preExpiryBridge, _licenseSupervisor);

            _scheduledStore = new ScheduledPcActionStore();
            _scheduledTimerCoordinator = new ScheduledPcActionTimerCoordinator(timeProvider);
            _preferenceService = new ScheduledPcActionPreferenceService(_restoreSettingsStore);
            // The warning preference is read from the settings store once. The result seeds the
            // committed-preferences cache that the orchestrator and the settings commit
            // coordinator share.
            var showWarningNow = ScheduledPcActionWarningPreferencePolicy.Resolve(
                _restoreSettingsStore.ReadShowScheduledPcActionWarning(),
                _logger,
                ref _warningPreferenceFallbackLogGuard);
            _committedPreferencesCache = new CommittedSettingsPreferencesCache();
            _committedPreferencesCache.UpdateShowScheduledPcActionWarning(showWarningNow);
            
            // Placeholder first snapshot with a fixed preference value (true, Ok, Idle); it is
            // replaced at the Publish call below, once the orchestrator can build the real one.
            _uiStore = new ApplicationUiStateStore(new ApplicationUiSnapshot(
                _controller.Current,
                _scheduledStore.Current,
                new ScheduledPcActionPreferenceSnapshot(true, PreferenceReadOutcome.Ok, PreferenceMutationState.Idle)));
            
            _deferredBalloonSink = new DeferredNotifyIconTrayBalloonSink();
            // The fatal coordinator receives RequestShutdownCore as its callback, so a fatal
            // shutdown goes through the same once-only _shutdownStarted guard as every other path.
            _fatalShutdownCoordinator = new FatalShutdownCoordinator(
                _persistenceCoordinator,
                _restoreSettingsStore,
                _scheduledStore,
                _scheduledTimerCoordinator,
                _preExpiryBridge,
                _effectQueue,
                _controller,
                RequestShutdownCore);

            _warningWindowCoordinator = new ScheduledPcActionWarningWindowCoordinator(
                _uiStore,
                timeProvider,
                _logger,
                Dispatcher);

            _orchestrator = new ApplicationOrchestrator(
                _controller,
                _scheduledStore,
                new ScheduledPcActionController(),
                _scheduledTimerCoordinator,
                _preferenceService,
                _uiStore,
                _effectQueue,
                _persistenceCoordinator,
                new InitiateShutdownSystemActionAdapter(null, _logger),
                _fatalShutdownCoordinator,
                _restoreSettingsStore,
                _committedPreferencesCache,
                _logger,
                timeProvider,
                _warningWindowCoordinator);
            // The warning window coordinator is a constructor argument of the orchestrator, so its
            // cancel callback can only be attached after the orchestrator exists. This resolves
            // the circular dependency.
            _warningWindowCoordinator.AttachCancelCallback(_orchestrator.CancelScheduled);
            
            // The bridge was handed to the controller before the orchestrator existed. Attaching
            // it now connects the controller's pre-expiry events to the orchestrator.
            _preExpiryBridge.Attach(_orchestrator);
            
            _uiStore.Publish(_orchestrator.BuildInitialSnapshot());
            _confirmDialogPresenter = new ConfirmDialogPresenter(_orchestrator);
            // The presenter is built with the orchestrator, and the orchestrator then receives the
            // presenter's handler; this is the same late-attach pattern.
            _orchestrator.SetConfirmDialogHandler(_confirmDialogPresenter.Handle);
            // The restart service ends this process through RequestLanguageRestartShutdown. Unlike
            // explicit exit, that path leaves the persisted snapshot in place.
            _languageRestartService = new LanguageRestartService(
                _orchestrator,
                _restoreSettingsStore,
                new LanguageRestartProcessLauncher(),
                _logger,
                timeProvider,
                RequestLanguageRestartShutdown);

            _presentationVisibilityState = new PresentationVisibilityState();
            _settingsDraftLoader = new SettingsWindowDraftLoader(
                _autostartRegistryManager,
                _restoreSettingsStore,
                _preferenceService);
            _settingsCommitCoordinator = new SettingsWindowCommitCoordinator(
                _autostartRegistryManager,
                _restoreSettingsStore,
                _preferenceService,
                _persistenceCoordinator,
                _controller,
                _orchestrator,
                _committedPreferencesCache,
                _logger);
            // The settings window is created on demand by this factory, which reads the fields
            // each time it is called.
            _settingsWindowCoordinator = new SettingsWindowCoordinator(() => new MainWindow(
                _autostartRegistryManager,
                _restoreSettingsStore,
                _uiStore,
                _orchestrator,
                _logger,
                _notificationDiagnosticLogState,
                _languageRestartService,
                _settingsDraftLoader,
                _settingsCommitCoordinator,
                _licenseSupervisor!,
                ShowOrActivatePurchaseWindow,
                ShowOrActivateActivateLicenseWindow,
                _presentationVisibilityState));

            // The handler is created here but subscribed to the controller only after the deferred
            // restore has been prepared and the post-mutation snapshot published.
            _stateChangedHandler = (_, state) =>
            {
                _orchestrator!.OnAntiSleepStateChanged(state);
            };
            _timerExpiredHandler = (_, args) =>
            {
                // Timer expiry is posted to the dispatcher. The null-conditional call does nothing
                // if the presenter has already been disposed and nulled by shutdown.
                Dispatcher.InvokeAsync(() => _trayPresenter?.OnTimerExpiredUi(args));
            };
            // False means an invalid language-restart snapshot: the error was shown and
            // RequestShutdownCore already ran the full cleanup. Returning skips building the tray
            // and the licensing startup.
            if (!PrepareDeferredStartupRestore(timeProvider))
            {
                return;
            }
            // After a purchase-complete startup the purchase window opens even before the tray
            // icon exists.
            if (_startupParseResult.Kind is StartupParseKind.PurchaseComplete)
            {
                ShowOrActivatePurchaseWindow();
            }

            // The post-mutation snapshot is published before the StateChanged subscription, so the
            // UI store starts from the current orchestrator state.
            StartupTrayPresentation.PublishPostMutationSnapshot(_orchestrator, _uiStore);
            _controller.StateChanged += _stateChangedHandler;
            
            _iconSet = new TrayIconSet();

            // The render coordinator is built first because the theme provider, tooltip scheduler
            // and deadline scheduler all take its RequestRender as their callback.
            _renderCoordinator = new TrayRenderCoordinator(_uiStore, Dispatcher, timeProvider);
            _themeProvider = new WindowsTrayThemeProvider(_renderCoordinator.RequestRender);
            _tooltipScheduler = new TrayTooltipScheduler(_renderCoordinator.RequestRender, timeProvider);
            _presentationDeadlineScheduler = new PresentationDeadlineScheduler(
                _uiStore,
                _renderCoordinator.RequestRender,
                _presentationVisibilityState,
                timeProvider);
            
            // Resume notifications call HandleSystemResume, which checks the license before
            // letting the orchestrator resume.
            _resumeObserver = new SystemResumeObserver(HandleSystemResume);
            _trayPresenter = new TrayPresenter(
                _controller,
                _iconSet,
                _themeProvider,
                _tooltipScheduler,
                _renderCoordinator,
                timeProvider,
                new MessageBoxTrayUserNotifier(),
                _logger,
                _restoreSettingsStore,
                _notificationDiagnosticLogState,
                RequestExplicitExit,
                () => _settingsWindowCoordinator?.ShowOrActivate(),
                ShowOrActivatePurchaseWindow,
                _presentationVisibilityState,
                _deferredBalloonSink,
                _orchestrator,
                _licenseSupervisor);
            StartupTrayPresentation.AttachTrayPresenter(_trayPresenter, _renderCoordinator);
            // TimerExpired is subscribed only now, after the presenter that its dispatcher
            // callback uses has been assigned.
            _controller.TimerExpired += _timerExpiredHandler;

            // If the presenter exposes no notify icon, the balloon sink stays unattached.
            var notifyIcon = _trayPresenter.TrayNotifyIcon;
            if (notifyIcon != null)
            {
                _deferredBalloonSink.Attach(notifyIcon);
            }

            _logger.LogTrayInitialized();
            _trayPresenter.ShowTrayIcon();
            // Not awaited; CompleteLicensingStartupAsync catches its own exceptions, so the tray
            // is already visible while registration runs.
            _ = CompleteLicensingStartupAsync(timeProvider);
        }
        catch (Exception ex)
        {
            // Any construction failure comes here. Afterwards OnExit still runs RunShutdownCore,
            // because _cleanupCompleted is still 0; fields nulled by CleanupPartialStartup are
            // simply skipped there.
            TryCleanupMatchingLanguageRestartSnapshot();
            try
            { _logger?.LogTrayInitializationFailed(); }
            catch
            {
                // Tray logging is diagnostic during early startup failure.
            }
            try
            { _logger?.LogWindowsApiFailure("TrayStartup", ex.HResult); }
            catch
            {
                // Tray logging is diagnostic during early startup failure.
            }

            ShowLocalizedMessage(
                AppResources.Get("Startup.InitFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            CleanupPartialStartup();
            base.Shutdown();
        }
    }

    /// <summary>
    /// One 30-second token covers both registration and the installer acceptance sync. The delayed
    /// license check is started after registration. The prepared restore is applied only if the
    /// supervisor's current state allows power requests at that moment; otherwise it is never
    /// applied in this method.
    /// </summary>
    private async Task CompleteLicensingStartupAsync(TimeProvider timeProvider)
    {
        if (_installationRegistrar is null || _licenseSupervisor is null || _installerAcceptanceSyncCoordinator is null)
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var registration = await _installationRegistrar.EnsureRegisteredAsync(cts.Token).ConfigureAwait(false);
            _licenseSupervisor.BeginDelayedLicenseCheck(LicenseCheckPhase.Startup);
            if (_licenseSupervisor.Current.IsPowerRequestAllowed)
            {
                // ConfigureAwait(false) can resume on a thread-pool thread, so the restore, which
                // touches the controller and UI store, is marshalled back to the dispatcher.
                await Dispatcher.InvokeAsync(() => ApplyDeferredStartupRestore(timeProvider));
            }
            await _installerAcceptanceSyncCoordinator
                .SyncAsync(registration.InstallationId, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Covers the 30-second timeout and any other cancellation during registration or sync;
            // it is logged as information, not as an error.
            _logger?.LogInformation("license_startup_orchestration_cancelled");
        }
        catch (Exception ex)
        {
            _logger?.LogError("license_startup_orchestration_failed", ex);
        }
    }

    /// <summary>
    /// Runs on the dispatcher and only acts on the two startup kinds that have a prepared restore.
    /// A language restart takes precedence, and an autostart restore needs both its coordinator and
    /// its preparation.
    /// </summary>
    private void ApplyDeferredStartupRestore(TimeProvider timeProvider)
    {
        if (_controller is null || _orchestrator is null || _startupParseResult is null)
            return;

        if (_startupParseResult.Kind is StartupParseKind.LanguageChangeRestart)
        {
            HandleLanguageRestartStartup(timeProvider);
            return;
        }

        if (_startupParseResult.Kind is StartupParseKind.WindowsAutostart && _restoreStartupCoordinator is not null && _restoreStartupPreparation is not null)
        {
            _restoreStartupCoordinator.Apply(_restoreStartupPreparation);
            // The snapshot is published again so the tray reflects the state that the restore has
            // just changed.
            StartupTrayPresentation.PublishPostMutationSnapshot(_orchestrator, _uiStore);
        }
    }

    /// <summary>
    /// Builds only the preparation needed for the current startup kind. It returns false only when
    /// a language-restart snapshot fails validation; in that case it shows an error and requests
    /// shutdown first.
    /// </summary>
    private bool PrepareDeferredStartupRestore(TimeProvider timeProvider)
    {
        if (_startupParseResult?.Kind is StartupParseKind.LanguageChangeRestart)
        {
            _languageRestartStartupCoordinator = new LanguageRestartStartupCoordinator(
                _controller!,
                _orchestrator!,
                _restoreSettingsStore!,
                _persistenceCoordinator!,
                _logger,
                timeProvider,
                _startupParseResult.RestartId!.Value);
            _languageRestartStartupPreparation = _languageRestartStartupCoordinator.Prepare();
            if (_languageRestartStartupPreparation.ValidationOutcome
                    is LanguageRestartStartupOutcome.SnapshotInvalid or LanguageRestartStartupOutcome.SnapshotInvalidNoClear)
            {
                ShowLocalizedMessage(
                    AppResources.Get("LanguageRestart.Error.SnapshotInvalid"),
                    AppResources.Get("Product.Name"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                RequestShutdownCore();
                return false;
            }
            return true;
        }

        if (_startupParseResult?.Kind is StartupParseKind.WindowsAutostart)
        {
            _restoreStartupCoordinator = new RestoreStartupCoordinator(
                _controller!,
                _restoreSettingsStore!,
                _autostartRegistryManager!,
                _persistenceCoordinator!,
                _logger,
                timeProvider);
            // The preparation happens now, but Apply waits until licensing allows power requests
            // in CompleteLicensingStartupAsync.
            _restoreStartupPreparation = _restoreStartupCoordinator.Prepare(StartupIntent.WindowsAutostart);
        }

        return true;
    }

    /// <summary>
    /// The entitlement is checked synchronously first, then a delayed resume-phase check is started
    /// whatever the result, and the orchestrator resumes only if the synchronous check allowed it.
    /// </summary>
    private void HandleSystemResume()
    {
        if (_licenseSupervisor is null || _orchestrator is null)
        {
            return;
        }

        var requestAllowed = _licenseSupervisor.ValidateCurrentEntitlementForResume();
        _licenseSupervisor.BeginDelayedLicenseCheck(LicenseCheckPhase.Resume);
        if (requestAllowed)
        {
            _orchestrator.HandleResume();
        }
    }

    /// <summary>
    /// A restore failure shows an error but keeps the app running and returns true. An invalid
    /// snapshot, whether it was cleared or not, shows an error, requests shutdown and returns
    /// false.
    /// </summary>
    private bool HandleLanguageRestartStartup(TimeProvider timeProvider)
    {
        if (_languageRestartStartupCoordinator is null || _languageRestartStartupPreparation is null)
        {
            return false;
        }

        var outcome = _languageRestartStartupCoordinator.Apply(_languageRestartStartupPreparation);
        if (outcome is LanguageRestartStartupOutcome.RestoreFailed)
        {
            ShowLocalizedMessage(
                AppResources.Get("LanguageRestart.Error.RestoreFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        else if (outcome is LanguageRestartStartupOutcome.SnapshotInvalidNoClear or LanguageRestartStartupOutcome.SnapshotInvalid)
        {
            ShowLocalizedMessage(
                AppResources.Get("LanguageRestart.Error.SnapshotInvalid"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RequestShutdownCore();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Acts only for a language-change restart that carries a RestartId and only while the settings
    /// store exists. It deletes just that restart's snapshot, best-effort, and logs only when the
    /// delete succeeded.
    /// </summary>
    private void TryCleanupMatchingLanguageRestartSnapshot()
    {
        if (_startupParseResult?.Kind != StartupParseKind.LanguageChangeRestart ||
            _startupParseResult.RestartId is not { } restartId ||
            _restoreSettingsStore is null)
        {
            return;
        }

        var outcome = _restoreSettingsStore.TryDeleteLanguageRestartSnapshotBestEffort(restartId);
        if (_logger is not null && outcome is LanguageRestartSnapshotDeleteOutcome.Succeeded)
        {
            _logger.LogLanguageRestartSnapshotCleared("restart_failed");
        }
    }

    private static void ShowLocalizedMessage(string message, string title, MessageBoxButton button, MessageBoxImage icon)
    {
        System.Windows.MessageBox.Show(message, title, button, icon);
    }

    /// <summary>
    /// Keeps a single purchase window. A second request restores it from minimized and activates it
    /// instead of opening another.
    /// </summary>
    private void ShowOrActivatePurchaseWindow()
    {
        if (_purchaseFlowCoordinator is null || _licenseSupervisor is null)
        {
            return;
        }

        if (_purchaseWindow is not null)
        {
            if (_purchaseWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                _purchaseWindow.WindowState = System.Windows.WindowState.Normal;
            }

            _purchaseWindow.Activate();
            return;
        }

        _purchaseWindow = new PurchaseWindow(
            _purchaseFlowCoordinator,
            _licenseSupervisor,
            closeAfterPurchaseSuccessEvent =>
            {
                _purchaseWindow = null;

                if (closeAfterPurchaseSuccessEvent)
                {
                    _ = RefreshLicenseAfterPurchaseWindowClosedAsync();
                    return;
                }

                _settingsWindowCoordinator?.RefreshLicenseFromSupervisor();
            });
        _purchaseWindow.Show();
    }

    /// <summary>
    /// Same single-window pattern as the purchase window. It needs only the activation coordinator,
    /// and the window also gets the logger.
    /// </summary>
    private void ShowOrActivateActivateLicenseWindow()
    {
        if (_licenseActivationCoordinator is null)
            return;

        if (_activateLicenseWindow is not null)
        {
            if (_activateLicenseWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                _activateLicenseWindow.WindowState = System.Windows.WindowState.Normal;
            }

            _activateLicenseWindow.Activate();
            return;
        }

        _activateLicenseWindow = new ActivateLicenseWindow(
            _licenseActivationCoordinator,
            closeAfterActivationSuccessEvent =>
            {
                _activateLicenseWindow = null;

                if (closeAfterActivationSuccessEvent)
                {
                    _ = RefreshLicenseAfterActivationWindowClosedAsync();
                    return;
                }

                _settingsWindowCoordinator?.RefreshLicenseFromSupervisor();
            },
            _logger);
        _activateLicenseWindow.Show();
    }

    /// <summary>
    /// The check is limited to 20 seconds, and any failure is logged. The settings window is
    /// refreshed on the dispatcher either way, so it shows whatever the supervisor holds after the
    /// attempt.
    /// </summary>
    private async Task RefreshLicenseAfterActivationWindowClosedAsync()
    {
        if (_licenseSupervisor is null || _logger is null)
        {
            return;
        }

        _logger.LogInformation("license_ui_fresh_refresh_after_activation_window_closed");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _licenseSupervisor.CheckLicenseAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError("network_error: Reason=RefreshAfterActivationWindowClosed", exception);
        }

        await Dispatcher.InvokeAsync(() => _settingsWindowCoordinator?.RefreshLicenseFromSupervisor());
    }

    /// <summary>
    /// Same flow as after activation, with its own log event names, for the purchase window's
    /// successful close.
    /// </summary>
    private async Task RefreshLicenseAfterPurchaseWindowClosedAsync()
    {
        if (_licenseSupervisor is null || _logger is null)
        {
            return;
        }

        _logger.LogInformation("license_ui_fresh_refresh_after_purchase_window_closed");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _licenseSupervisor.CheckLicenseAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError("purchase_final_license_check_failed", exception);
        }

        await Dispatcher.InvokeAsync(() => _settingsWindowCoordinator?.RefreshLicenseFromSupervisor());
    }

    /// <summary>
    /// The application is already exiting here, so cleanup runs with skipShutdownCall true and only
    /// if no shutdown path has completed it. The installer wait is unregistered before its event is
    /// disposed, and the single-instance guard is released last, after all cleanup.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _cleanupCompleted, 1, 0) == 0)
        {
            RunShutdownCore(skipShutdownCall: true);
        }

        try
        { _installerExitWaitHandle?.Unregister(null); }
        catch { }
        _installerExitWaitHandle = null;

        try
        { _installerExitEvent?.Dispose(); }
        catch { }
        _installerExitEvent = null;

        try
        { _singleInstanceGuard?.Dispose(); }
        catch { }
        _singleInstanceGuard = null;

        base.OnExit(e);
    }

    /// <summary>
    /// Waits with an infinite timeout and executeOnlyOnce false, so every signal invokes the
    /// callback. Repeated signals are absorbed by the _shutdownStarted guard.
    /// </summary>
    private void RegisterInstallerExitListener()
    {
        _installerExitEvent = InstallerExitSignal.CreateListener();
        _installerExitWaitHandle = ThreadPool.RegisterWaitForSingleObject(
            _installerExitEvent,
            static (state, timedOut) =>
            {
                if (timedOut)
                    return;
                // The callback is static and runs on a thread-pool thread, so it reaches the app
                // through Application.Current and posts RequestShutdown to the UI dispatcher.
                if (System.Windows.Application.Current is App app)
                {
                    app.Dispatcher.BeginInvoke(() => app.RequestShutdown());
                }
            },
            null,
            Timeout.Infinite,
            false);
    }

    /// <summary>Idempotent explicit shutdown: restoring (if needed), disposal, then Application.Shutdown.</summary>
    public void RequestShutdown()
    {
        // Calls from other threads are re-posted to the dispatcher, so RequestShutdownCore always
        // runs on the UI thread; RequestExplicitExit and RequestLanguageRestartShutdown do the
        // same.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(RequestShutdown);
            return;
        }

        RequestShutdownCore();
    }

    public void RequestExplicitExit()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(RequestExplicitExit);
            return;
        }

        RequestExplicitExitCore();
    }

    public void RequestLanguageRestartShutdown()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(RequestLanguageRestartShutdown);
            return;
        }

        if (Interlocked.CompareExchange(ref _shutdownStarted, 1, 0) != 0)
        {
            return;
        }

        RunShutdownCore(skipShutdownCall: false);
    }

    private void RequestShutdownCore()
    {
        if (Interlocked.CompareExchange(ref _shutdownStarted, 1, 0) != 0)
        {
            return;
        }

        RunShutdownCore(skipShutdownCall: false);
    }

    private void RequestExplicitExitCore()
    {
        if (Interlocked.CompareExchange(ref _shutdownStarted, 1, 0) != 0)
        {
            return;
        }

        // Only explicit exit clears the persisted active snapshot, tagged "explicit_exit", before
        // the shared cleanup; the other shutdown paths keep it.
        _persistenceCoordinator?.ClearSnapshot("explicit_exit");
        RunShutdownCore(skipShutdownCall: false);
    }

    /// <summary>
    /// Tears down in dependency order, each step in its own try so that one failure does not stop
    /// the rest. It starts persistence cleanup and turns off anti-sleep if it is active, then
    /// closes the windows and drains the effect queue. Next come the schedulers, observers and
    /// timers, then the handlers, orchestrator, UI store, tray and controller, and finally the
    /// network and license pieces.
    /// </summary>
    private void RunShutdownCore(bool skipShutdownCall)
    {
        try
        {
            // Persistence cleanup starts before anti-sleep is disabled, so the state change caused
            // by DisableAntiSleep is not written to the persisted snapshot.
            _persistenceCoordinator?.BeginShutdownCleanup();
            if (_controller is not null && _controller.Current.Mode != RuntimeMode.Passive)
            {
                try
                {
                    _controller.DisableAntiSleep();
                }
                catch
                {
                    // Persistence cleanup token guard blocks late writes; deactivation is best-effort.
                }
            }
        }
        catch
        {
            // BeginShutdownCleanup is itself best-effort; broader protection still attempted.
        }

        try
        {
            _settingsWindowCoordinator?.CloseForShutdown();
        }
        catch
        {
            // Window may already be closing.
        }

        try
        {
            _warningWindowCoordinator?.CloseForShutdown();
        }
        catch
        {
            // Window may already be closing during explicit application shutdown.
        }

        try
        {
            _purchaseWindow?.Close();
        }
        catch
        {
            // Window may already be closing.
        }

        try
        {
            // Drained before disposal so that queued effects are processed first.
            _effectQueue?.DrainForShutdown();
            _effectQueue?.Dispose();
        }
        catch
        {
            // Drain is cancellation-responsive and disposal is idempotent.
        }

        _effectQueue = null;

        try
        {
            _presentationDeadlineScheduler?.Dispose();
        }
        catch
        {
            // Scheduler disposal is idempotent and diagnostic failures are ignorable.
        }

        _presentationDeadlineScheduler = null;

        try
        {
            _resumeObserver?.Dispose();
        }
        catch
        {
            // Disposal is idempotent and diagnostic failures are ignorable.
        }

        _resumeObserver = null;

        try
        {
            _preExpiryBridge?.Detach();
            _preExpiryBridge?.Dispose();
        }
        catch
        {
            // The gate detaches before coordination disposal and is disposed last.
        }

        _preExpiryBridge = null;

        try
        {
            _scheduledTimerCoordinator?.Dispose();
        }
        catch
        {
            // Disposal is idempotent and diagnostic failures are ignorable.
        }

        _scheduledTimerCoordinator = null;

        // The state handler calls the orchestrator, so it is detached while the controller is still
        // set and before the orchestrator is nulled.
        UnsubscribeHandlers();

        try
        {
            _orchestrator?.Dispose();
        }
        catch
        {
            // Dispose is idempotent - safe to call even after partial explicit exit.
        }

        // These references are dropped without being disposed here; the orchestrator that used
        // them has just been disposed.
        _orchestrator = null;
        _confirmDialogPresenter = null;
        _deferredBalloonSink = null;
        _fatalShutdownCoordinator = null;
        _scheduledStore = null;
        _preferenceService = null;

        try
        {
            _uiStore?.Dispose();
        }
        catch
        {
            // Disposing the store is idempotent and diagnostic failures are ignorable.
        }

        _uiStore = null;

        // Dropped without disposal, because the windows were already closed above.
        _settingsWindowCoordinator = null;
        _languageRestartService = null;
        _persistenceCoordinator = null;
        _restoreSettingsStore = null;
        _notificationDiagnosticLogState = null;
        _autostartRegistryManager = null;

        try
        {
            // The tray presenter is disposed before the controller it was built with.
            _trayPresenter?.Dispose();
        }
        catch
        {
            // Dispose is idempotent - safe to call even after partial explicit exit.
        }

        _trayPresenter = null;

        try
        {
            _controller?.Dispose();
        }
        catch
        {
            // Disposal is intentionally idempotent at the adapter level.
        }

        _controller = null;

        try
        {
            _logger?.LogApplicationExit();
        }
        catch
        {
            // Final shutdown diagnostic must not mask cleanup.
        }

        // Set before the license pieces are disposed and before Shutdown() below, so the OnExit
        // that Shutdown triggers does not run this cleanup a second time.
        Interlocked.Exchange(ref _cleanupCompleted, 1);

        try
        {
            _apiClient?.Dispose();
            _purchaseFlowCoordinator?.Dispose();
            _licenseSupervisor?.Dispose();
        }
        catch
        {
            // Dispose failures of network/coordination pieces are diagnostic-only during shutdown.
        }

        // OnExit passes true because the application is already exiting; every other path asks WPF
        // to shut down here.
        if (!skipShutdownCall)
        {
            try
            {
                Shutdown();
            }
            catch
            {
                // Already in explicit-exit shutdown; reentrant OnExit no-ops cleanup safely.
            }
        }
    }

    /// <summary>
    /// Undoes a failed OnStartup. Unlike RunShutdownCore, it does not drain the effect queue, but
    /// it also disposes the timer coordinator and power adapter.
    /// </summary>
    private void CleanupPartialStartup()
    {
        UnsubscribeHandlers();
        // If a presenter was built, the render coordinator, tooltip scheduler, icon set and theme
        // provider are not disposed directly below. Those four are disposed here only when startup
        // failed before the presenter existed.
        var hadPresenter = _trayPresenter != null;

        try
        {
            _trayPresenter?.Dispose();
        }
        catch
        {
            // Dispose is idempotent - safe to call even after partial explicit exit.
        }

        _trayPresenter = null;

        if (!hadPresenter)
        {
            try
            {
                _renderCoordinator?.Dispose();
            }
            catch
            {
                // Partial startup should clean already-created resources best-effort.
            }

            try
            {
                _tooltipScheduler?.Dispose();
            }
            catch
            {
                // Partial startup should clean already-created resources best-effort.
            }

            try
            {
                _iconSet?.Dispose();
            }
            catch
            {
                // Partial startup should clean already-created resources best-effort.
            }

            try
            {
                _themeProvider?.Dispose();
            }
            catch
            {
                // Partial startup should clean already-created resources best-effort.
            }
        }

        try
        {
            _effectQueue?.Dispose();
        }
        catch
        {
            // Partial startup may create the queue before later construction throws.
        }

        _effectQueue = null;

        try
        {
            _presentationDeadlineScheduler?.Dispose();
        }
        catch
        {
            // Partial startup must clean already-created resources best-effort.
        }

        _presentationDeadlineScheduler = null;

        try
        {
            _resumeObserver?.Dispose();
        }
        catch
        {
            // Partial startup must clean already-created resources best-effort.
        }

        _resumeObserver = null;

        try
        {
            _preExpiryBridge?.Detach();
            _preExpiryBridge?.Dispose();
        }
        catch
        {
            // Partial startup may create the bridge before later construction throws.
        }

        _preExpiryBridge = null;

        try
        {
            _scheduledTimerCoordinator?.Dispose();
        }
        catch
        {
            // Partial startup may create the timer before later construction throws.
        }

        _scheduledTimerCoordinator = null;

        try
        {
            _orchestrator?.Dispose();
        }
        catch
        {
            // Partial startup may create the orchestrator before later construction throws.
        }

        _orchestrator = null;
        _confirmDialogPresenter = null;
        _deferredBalloonSink = null;
        _fatalShutdownCoordinator = null;
        _scheduledStore = null;
        _preferenceService = null;

        try
        {
            _uiStore?.Dispose();
        }
        catch
        {
            // Partial startup should clean already-created resources best-effort.
        }

        _uiStore = null;

        _renderCoordinator = null;
        _tooltipScheduler = null;
        _iconSet = null;
        _themeProvider = null;

        try
        {
            _controller?.Dispose();
        }
        catch
        {
            // Partial startup may create the controller before tray construction throws.
        }

        _controller = null;

        try
        {
            _timerCoordinator?.Dispose();
        }
        catch
        {
            // Partial startup may create the timer before controller construction throws.
        }

        _timerCoordinator = null;

        try
        {
            _power?.Dispose();
        }
        catch
        {
            // Partial startup may create power adapter before controller construction throws.
        }

        _power = null;
    }

    /// <summary>
    /// Does nothing without a controller. Each handler is removed only if it was created, which
    /// also covers failures before the subscriptions were made.
    /// </summary>
    private void UnsubscribeHandlers()
    {
        if (_controller is null)
        {
            return;
        }

        if (_stateChangedHandler is not null)
        {
            _controller.StateChanged -= _stateChangedHandler;
        }

        if (_timerExpiredHandler is not null)
        {
            _controller.TimerExpired -= _timerExpiredHandler;
        }
    }
}
