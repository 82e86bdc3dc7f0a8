/*
 * Builds and drives the Windows Forms tray icon and its context menu for the anti-sleep app. Each
 * ApplicationUiSnapshot passed to Render is mapped into the icon, tooltip, status labels,
 * checkmarks and the scheduled shutdown/restart menu state. Menu clicks go to the
 * ApplicationOrchestrator when one was supplied, and otherwise to the AppController. Calls must
 * come in order: construct, then Initialize, then ShowTrayIcon, then Render; Render does nothing
 * before Initialize or after Dispose. Shared state includes the last rendered snapshot, the last
 * icon and theme, dedupe keys for error and license balloons, suppress flags around checkbox
 * updates, and scheduled-command targets frozen while the menu is open.
 */
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Presentation.Settings;
using System.Windows.Forms;

namespace AlwaysAwake.App.Presentation.Tray;

public sealed partial class TrayPresenter : IDisposable
{
    /// <summary>
    /// Null until Initialize runs and again after Dispose, so callers must handle a missing icon.
    /// </summary>
    internal NotifyIcon? TrayNotifyIcon => _notifyIcon;

    private readonly AppController _controller;
    private readonly ApplicationOrchestrator? _orchestrator;
    private readonly TrayIconSet _iconSet;
    private readonly ITrayThemeProvider _themeProvider;
    private readonly TrayTooltipScheduler _tooltipScheduler;
    private readonly TrayRenderCoordinator _renderCoordinator;
    private readonly TimeProvider _timeProvider;
    private readonly ITrayUserNotifier _notifier;
    private readonly ILocalLogger _logger;
    private readonly WindowsRestoreSettingsStore _settingsStore;
    private readonly NotificationDiagnosticLogState _notificationDiagnosticLogState;
    /// <summary>
    /// Timer-expired generations already handled; together with _maxProcessedTimerExpiredGeneration
    /// it makes OnTimerExpiredUi act at most once per generation and never on one older than the
    /// newest seen.
    /// </summary>
    private readonly HashSet<long> _processedTimerExpiredGenerations = new();
    /// <summary>
    /// Kept apart from _balloonSink so Initialize can tell whether to build a default sink around
    /// the NotifyIcon; _balloonSink itself is cleared by Dispose.
    /// </summary>
    private readonly ITrayBalloonSink? _injectedBalloonSink;
    private readonly Action _requestExit;
    private readonly Action _openSettings;
    private readonly Action _openPurchaseWindow;
    private readonly LicenseSupervisor? _licenseSupervisor;

    private ITrayBalloonSink? _balloonSink;
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _menu;
    private ToolStripLabel? _titleItem;
    private ToolStripLabel? _statusItem;
    private ToolStripLabel? _timerRemainingItem;
    private ToolStripMenuItem? _toggleItem;
    private ToolStripMenuItem? _keepDisplayItem;
    private ToolStripMenuItem? _enableOnMenu;
    private ToolStripMenuItem? _manualOffItem;
    private ToolStripMenuItem? _preset30Item;
    private ToolStripMenuItem? _preset1HourItem;
    private ToolStripMenuItem? _customDurationItem;
    private ToolStripMenuItem? _untilLocalTimeItem;
    private ToolStripMenuItem? _cancelTimerItem;
    private ToolStripMenuItem? _shutdownMenu;
    private ToolStripMenuItem? _restartMenu;
    private ToolStripMenuItem? _shutdownPreset30Item;
    private ToolStripMenuItem? _shutdownPreset1HourItem;
    private ToolStripMenuItem? _shutdownPreset3HoursItem;
    private ToolStripMenuItem? _shutdownCustomDurationItem;
    private ToolStripMenuItem? _shutdownUntilLocalTimeItem;
    private ToolStripMenuItem? _shutdownAfterAntiSleepItem;
    private ToolStripMenuItem? _restartPreset30Item;
    private ToolStripMenuItem? _restartPreset1HourItem;
    private ToolStripMenuItem? _restartPreset3HoursItem;
    private ToolStripMenuItem? _restartCustomDurationItem;
    private ToolStripMenuItem? _restartUntilLocalTimeItem;
    private ToolStripMenuItem? _restartAfterAntiSleepItem;
    private ToolStripMenuItem? _scheduledAutoEnableItem;
    private ToolStripLabel? _scheduledCountdownItem;
    private ToolStripMenuItem? _cancelScheduledItem;
    private ToolStripMenuItem? _executeScheduledItem;
    private ToolStripMenuItem? _dismissScheduledItem;
    private ToolStripMenuItem? _purchaseItem;
    private ToolStripMenuItem? _settingsItem;
    private ToolStripMenuItem? _exitItem;
    /// <summary>
    /// While true, OnKeepDisplayClicked ignores the click, so Checked changes made by code are not
    /// read as user intent.
    /// </summary>
    private bool _suppressCheckbox;
    /// <summary>
    /// Same guard as _suppressCheckbox, but for the scheduled auto-enable item and
    /// OnScheduledAutoEnableClicked.
    /// </summary>
    private bool _suppressScheduledAutoEnableCheckbox;
    /// <summary>
    /// Set by OnMenuOpened and cleared by OnMenuClosed; passed to the tooltip scheduler and checked
    /// before frozen targets are cleared.
    /// </summary>
    private bool _menuOpen;
    private bool _disposed;
    /// <summary>
    /// Cancel, execute and dismiss targets captured from the scheduled action when the menu opens,
    /// so a click acts on the action the user saw rather than on whatever is current at click time.
    /// </summary>
    private ScheduledMenuCommandTarget? _frozenCancelTarget;
    private ScheduledMenuCommandTarget? _frozenExecuteTarget;
    private ScheduledMenuCommandTarget? _frozenDismissTarget;
    private readonly PresentationVisibilityState _visibilityState;

    /// <summary>
    /// Icon kind and theme last applied, used by Render to skip reassigning an unchanged icon.
    /// </summary>
    private TrayIconKind? _lastIconKind;
    private TrayThemeVariant? _lastThemeVariant;
    /// <summary>
    /// Identity of the last error balloon shown; it is reset when health returns to Ok, so the same
    /// error can be announced again after a recovery.
    /// </summary>
    private string? _lastNotifiedErrorKey;
    /// <summary>
    /// Identity of the last license balloon that was actually displayed; it is reset when license
    /// severity drops below Yellow.
    /// </summary>
    private string? _lastNotifiedLicenseKey;
    private long _maxProcessedTimerExpiredGeneration;
    /// <summary>
    /// Latest snapshot given to Render; the arm methods read its Preference, and it is null before
    /// the first render.
    /// </summary>
    private ApplicationUiSnapshot? _lastUiSnapshot;

    public TrayPresenter(
        AppController controller,
        TrayIconSet iconSet,
        ITrayThemeProvider themeProvider,
        TrayTooltipScheduler tooltipScheduler,
        TrayRenderCoordinator renderCoordinator,
        TimeProvider timeProvider,
        ITrayUserNotifier notifier,
        ILocalLogger logger,
        WindowsRestoreSettingsStore settingsStore,
        NotificationDiagnosticLogState notificationDiagnosticLogState,
        Action requestExit,
        Action openSettings,
        Action openPurchaseWindow,
        PresentationVisibilityState visibilityState,
        ITrayBalloonSink? balloonSink = null,
        ApplicationOrchestrator? orchestrator = null,
        LicenseSupervisor? licenseSupervisor = null)
    {
        _controller = controller;
        _orchestrator = orchestrator;
        _visibilityState = visibilityState;
        _iconSet = iconSet;
        _themeProvider = themeProvider;
        _tooltipScheduler = tooltipScheduler;
        _renderCoordinator = renderCoordinator;
        _timeProvider = timeProvider;
        _notifier = notifier;
        _logger = logger;
        _settingsStore = settingsStore;
        _notificationDiagnosticLogState = notificationDiagnosticLogState;
        _requestExit = requestExit;
        _openSettings = openSettings;
        _openPurchaseWindow = openPurchaseWindow;
        _injectedBalloonSink = balloonSink;
        _balloonSink = balloonSink;
        _licenseSupervisor = licenseSupervisor;

        // The handler is removed again in Dispose so the supervisor does not keep this presenter
        // alive.
        if (_licenseSupervisor is not null)
        {
            _licenseSupervisor.StateChanged += OnLicenseStateChanged;
        }
    }

    /// <summary>
    /// Must run once before ShowTrayIcon or Render; it creates every menu item, so all the nullable
    /// item fields are set from here on. Items are added in display order: title, status,
    /// countdown, anti-sleep controls, scheduled PC action controls, then purchase, settings and
    /// exit.
    /// </summary>
    public void Initialize()
    {
        _menu = new ContextMenuStrip { AutoSize = true };
        _menu.Opened += OnMenuOpened;
        _menu.Closed += OnMenuClosed;

        _titleItem = CreateLabel(AppResources.Get(AppResourceKeys.ProductName));
        _menu.Items.Add(_titleItem);
        _menu.Items.Add(new ToolStripSeparator());

        _statusItem = CreateLabel(AppResources.Get(AppResourceKeys.TrayStatusPassive));
        _menu.Items.Add(_statusItem);

        // The "00:00:00" text is only a placeholder; the label stays hidden until Render gets a
        // countdown string.
        _timerRemainingItem = CreateLabel(string.Format(
            AppResources.Get(AppResourceKeys.TrayCountdown),
            "00:00:00"));
        _timerRemainingItem.Visible = false;
        _menu.Items.Add(_timerRemainingItem);

        _menu.Items.Add(new ToolStripSeparator());

        _toggleItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayToggleEnable), null, OnToggleClicked);
        _menu.Items.Add(_toggleItem);

        // CheckOnClick is off so WinForms never flips the check by itself; only
        // OnKeepDisplayClicked and Render set Checked.
        _keepDisplayItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayKeepDisplayOn), null, OnKeepDisplayClicked)
        {
            CheckOnClick = false,
        };
        _menu.Items.Add(_keepDisplayItem);

        // Parent of the timer choices; it has no click handler and only opens its drop-down.
        _enableOnMenu = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayEnableOn));
        _manualOffItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayTimerManualOff), null, OnManualOffClicked)
        {
            CheckOnClick = false,
        };
        _preset30Item = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayTimerPreset30Minutes), null, OnPreset30Clicked)
        {
            CheckOnClick = false,
        };
        _preset1HourItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayTimerPreset1Hour), null, OnPreset1HourClicked)
        {
            CheckOnClick = false,
        };
        _customDurationItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerCustomDuration),
            null,
            OnCustomDurationClicked)
        {
            CheckOnClick = false,
        };
        _untilLocalTimeItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerUntilLocalTime),
            null,
            OnUntilLocalTimeClicked)
        {
            CheckOnClick = false,
        };
        _enableOnMenu.DropDownItems.Add(_manualOffItem);
        _enableOnMenu.DropDownItems.Add(_preset30Item);
        _enableOnMenu.DropDownItems.Add(_preset1HourItem);
        _enableOnMenu.DropDownItems.Add(_customDurationItem);
        _enableOnMenu.DropDownItems.Add(_untilLocalTimeItem);
        _menu.Items.Add(_enableOnMenu);

        // Starts hidden; Render shows it only while a timer is active.
        _cancelTimerItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerCancel),
            null,
            OnCancelTimerClicked)
        {
            Visible = false,
        };
        _menu.Items.Add(_cancelTimerItem);

        _menu.Items.Add(new ToolStripSeparator());

        // The shutdown and restart menus come from one builder that differs only by action type;
        // the out parameters fill the per-item fields used later for enabling and for test clicks.
        _shutdownMenu = CreateScheduleMenu(
            AppResources.Get(AppResourceKeys.TrayScheduledShutdownMenu),
            ScheduledPcActionType.Shutdown,
            out _shutdownPreset30Item,
            out _shutdownPreset1HourItem,
            out _shutdownPreset3HoursItem,
            out _shutdownCustomDurationItem,
            out _shutdownUntilLocalTimeItem,
            out _shutdownAfterAntiSleepItem);
        _menu.Items.Add(_shutdownMenu);

        _restartMenu = CreateScheduleMenu(
            AppResources.Get(AppResourceKeys.TrayScheduledRestartMenu),
            ScheduledPcActionType.Restart,
            out _restartPreset30Item,
            out _restartPreset1HourItem,
            out _restartPreset3HoursItem,
            out _restartCustomDurationItem,
            out _restartUntilLocalTimeItem,
            out _restartAfterAntiSleepItem);
        _menu.Items.Add(_restartMenu);

        _scheduledAutoEnableItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.SettingsScheduledPcActionAutoEnable),
            null,
            OnScheduledAutoEnableClicked)
        {
            CheckOnClick = false,
        };
        _menu.Items.Add(_scheduledAutoEnableItem);

        // Formatted with the shutdown resource only as a placeholder; ApplyScheduledMenuState
        // replaces the text and visibility on each render.
        _scheduledCountdownItem = CreateLabel(string.Format(
            AppResources.Get(AppResourceKeys.TrayScheduledCountdownShutdown),
            "00:00:00"));
        _scheduledCountdownItem.Visible = false;
        _menu.Items.Add(_scheduledCountdownItem);

        _cancelScheduledItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayScheduledCancel),
            null,
            OnCancelScheduledClicked)
        {
            Visible = false,
        };
        _menu.Items.Add(_cancelScheduledItem);

        _executeScheduledItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayScheduledExecuteNow),
            null,
            OnExecuteScheduledClicked)
        {
            Visible = false,
        };
        _menu.Items.Add(_executeScheduledItem);

        _dismissScheduledItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayScheduledDismiss),
            null,
            OnDismissScheduledClicked)
        {
            Visible = false,
        };
        _menu.Items.Add(_dismissScheduledItem);

        _menu.Items.Add(new ToolStripSeparator());

        _purchaseItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayPurchase), null, OnPurchaseClicked);
        _menu.Items.Add(_purchaseItem);

        _settingsItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TraySettings), null, OnSettingsClicked);
        _menu.Items.Add(_settingsItem);
        _menu.Items.Add(new ToolStripSeparator());

        _exitItem = new ToolStripMenuItem(AppResources.Get(AppResourceKeys.TrayExit), null, OnExitClicked);
        _menu.Items.Add(_exitItem);

        // Runs after every item exists, because widths are measured over the whole strip and each
        // drop-down.
        ApplyMenuLayout();

        var theme = _themeProvider.Current;
        // The icon starts with the tooltip of an initial passive state and stays invisible until
        // ShowTrayIcon.
        _notifyIcon = new NotifyIcon
        {
            Text = TrayVisualMapper.ResolveBaseTooltip(RuntimeState.Initial(preferredKeepDisplayOn: false)),
            Icon = _iconSet.Resolve(TrayIconKind.Passive, theme),
            ContextMenuStrip = _menu,
            Visible = false,
        };

        // Recording the applied icon and theme lets the first Render skip reassigning the passive
        // icon if nothing changed.
        _lastIconKind = TrayIconKind.Passive;
        _lastThemeVariant = theme;

        // With no injected sink, balloons go through the NotifyIcon itself, which is why the
        // default sink can only be built here rather than in the constructor.
        if (_injectedBalloonSink is null)
        {
            _balloonSink = new NotifyIconTrayBalloonSink(_notifyIcon);
        }
    }

    /// <summary>
    /// Does nothing if Initialize has not run.
    /// </summary>
    public void ShowTrayIcon()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = true;
        }
    }

    /// <summary>
    /// Applies one UI snapshot to every tray element. Scheduled-action state is applied after the
    /// anti-sleep state, so the scheduled status text can override the anti-sleep status line.
    /// </summary>
    public void Render(ApplicationUiSnapshot uiSnapshot, DateTimeOffset now)
    {
        if (_disposed || _notifyIcon is null)
        {
            return;
        }

        _lastUiSnapshot = uiSnapshot;
        var snapshot = uiSnapshot.AntiSleepRuntimeState;
        // When a license supervisor exists, the license state also takes part in choosing the icon
        // kind.
        var licenseSnapshot = _licenseSupervisor?.Current;
        var iconKind = licenseSnapshot is null
            ? TrayVisualMapper.ResolveIconKind(snapshot, now)
            : TrayVisualMapper.ResolveIconKind(snapshot, licenseSnapshot, now);
        var theme = _themeProvider.Current;
        // The icon is replaced when its kind changes; a theme change alone only swaps the icon in
        // the Passive kind. For example, a switch from dark to light theme while Active leaves the
        // Active icon as it is, and _lastThemeVariant keeps its older value.
        if (_lastIconKind != iconKind
            || (iconKind == TrayIconKind.Passive && _lastThemeVariant != theme))
        {
            _notifyIcon.Icon = _iconSet.Resolve(iconKind, theme);
            _lastIconKind = iconKind;
            _lastThemeVariant = theme;
        }

        _notifyIcon.Text = TrayVisualMapper.ResolveTooltip(snapshot, now);

        if (_statusItem is not null)
        {
            // May be overwritten later in this call by ApplyScheduledMenuState when a scheduled
            // action has status text.
            _statusItem.Text = TrayVisualMapper.ResolveStatusText(snapshot);
        }

        if (_timerRemainingItem is not null)
        {
            // A null countdown means no timer is running, so the label is hidden and its old text
            // is kept.
            var remaining = TrayVisualMapper.ResolveMenuCountdownText(snapshot, now);
            _timerRemainingItem.Visible = remaining is not null;
            if (remaining is not null)
            {
                _timerRemainingItem.Text = remaining;
            }
        }

        if (_toggleItem is not null)
        {
            _toggleItem.Text = TrayVisualMapper.ResolveToggleLabel(snapshot);
        }

        if (_keepDisplayItem is not null)
        {
            _keepDisplayItem.Enabled = TrayVisualMapper.IsKeepDisplayCheckboxEnabled(snapshot);
            // The flag is raised around the assignment so the change is not treated as a click. In
            // Passive mode the box shows the stored preference; otherwise it shows the live mode.
            // For example, Passive with PreferredKeepDisplayOn true is checked, and
            // PreventSleepAndKeepDisplayOn is checked, while any other active mode is unchecked.
            _suppressCheckbox = true;
            _keepDisplayItem.Checked = snapshot.Mode == RuntimeMode.Passive
                ? snapshot.PreferredKeepDisplayOn
                : snapshot.Mode == RuntimeMode.PreventSleepAndKeepDisplayOn;
            _suppressCheckbox = false;
        }

        if (_cancelTimerItem is not null)
        {
            _cancelTimerItem.Visible = TrayVisualMapper.IsTimerActive(snapshot, now);
        }

        ApplyTimerSelectionCheckmarks(snapshot);
        // Layout is recomputed because labels and visibility may have changed above, which alters
        // the widths needed.
        ApplyMenuLayout();

        if (snapshot.Health == HealthState.Ok)
        {
            _lastNotifiedErrorKey = null;
        }

        if (snapshot.Health == HealthState.ErrorStopped && snapshot.LastError is not null)
        {
            // The balloon is shown once for each distinct operation and Win32 code pair. A
            // repeated render with the same error shows nothing, while a different code or
            // operation shows a new 3000 ms balloon. This path calls the NotifyIcon directly, not
            // the balloon sink.
            var key = $"{snapshot.LastError.FailedOperation}:{snapshot.LastError.Win32ErrorCode}";
            if (_lastNotifiedErrorKey != key)
            {
                _lastNotifiedErrorKey = key;
                _notifyIcon.ShowBalloonTip(
                    3000,
                    AppResources.Get(AppResourceKeys.ProductName),
                    AppResources.Get(AppResourceKeys.TrayStatusErrorStopped),
                    ToolTipIcon.Error);
            }
        }

        if (licenseSnapshot is not null)
        {
            // Runs on every render, but it only shows a balloon when the license key changes.
            NotifyLicensingTransition(licenseSnapshot);
        }

        ApplyScheduledMenuState(uiSnapshot, snapshot, now);

        // The scheduler gets the timer deadline and whether the menu is open, so it can keep the
        // tooltip in step between renders.
        _tooltipScheduler.Synchronize(snapshot.TimerDeadlineUtc, now, _menuOpen);
    }

    /// <summary>
    /// Handles a timer-expired event at most once per generation. It then shows a balloon only if
    /// the notify-on-expiry setting reads back Ok and enabled. A read failure counts as disabled,
    /// and each read is passed to the diagnostic log state.
    /// </summary>
    public void OnTimerExpiredUi(TimerExpiredEventArgs args)
    {
        if (!TryConsumeTimerExpiredGeneration(args.Generation))
        {
            return;
        }

        var pref = _settingsStore.ReadNotifyOnTimerExpired();
        _notificationDiagnosticLogState.ObserveRead(_logger, "timer_expired", pref);
        if (pref.Outcome != RestorePreferenceReadOutcome.Ok || !pref.Enabled)
        {
            return;
        }

        // After Dispose the sink is null, so a late event does nothing here.
        if (_balloonSink is null)
        {
            return;
        }

        if (TryShowTimerExpiredBalloon())
        {
            _logger.LogNotificationShown("timer_expired");
        }
        else
        {
            _logger.LogNotificationShowFailed("timer_expired");
        }
    }

    /// <summary>
    /// Any exception from the sink, or a missing sink, is reported as false, so the caller logs a
    /// failure instead of throwing.
    /// </summary>
    private bool TryShowTimerExpiredBalloon()
    {
        try
        {
            return _balloonSink?.TryShowTimerExpiredBalloon() ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a generation only if it is new and not older than the highest already accepted. For
    /// example, after 5 is accepted, 5 again is rejected by the set and 4 by the maximum, while 7
    /// is accepted and becomes the new maximum. Returns false once disposed.
    /// </summary>
    private bool TryConsumeTimerExpiredGeneration(long generation)
    {
        if (_disposed)
        {
            return false;
        }

        if (_processedTimerExpiredGenerations.Contains(generation))
        {
            return false;
        }

        if (generation < _maxProcessedTimerExpiredGeneration)
        {
            return false;
        }

        _processedTimerExpiredGenerations.Add(generation);
        if (generation > _maxProcessedTimerExpiredGeneration)
        {
            _maxProcessedTimerExpiredGeneration = generation;
        }

        return true;
    }

    /// <summary>
    /// Safe to call more than once. Balloon output and the license event are cut off first, and the
    /// NotifyIcon is hidden and released before the menu, theme provider and icon set it refers to
    /// are disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_licenseSupervisor is not null)
        {
            _licenseSupervisor.StateChanged -= OnLicenseStateChanged;
        }

        _balloonSink = null;
        _tooltipScheduler.Dispose();
        _renderCoordinator.Dispose();
        if (_menu is not null)
        {
            _menu.Opened -= OnMenuOpened;
            _menu.Closed -= OnMenuClosed;
        }

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            // Clearing Icon first means the NotifyIcon no longer points at an icon from _iconSet,
            // which is disposed at the end of this method.
            _notifyIcon.Icon = null;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _menu?.Dispose();
        _menu = null;
        (_themeProvider as IDisposable)?.Dispose();
        _iconSet.Dispose();
    }

    /// <summary>
    /// Does not touch controls directly; it asks the coordinator for a render, and the render then
    /// runs NotifyLicensingTransition.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, LicenseRuntimeState state)
        => _renderCoordinator.RequestRender();

    /// <summary>
    /// Shows one balloon for each distinct license state and reason code while severity is Yellow
    /// or Red; a lower severity clears the key. The key is stored only when the sink reports the
    /// balloon as shown, so a failed or sink-less attempt is retried on the next render. Red uses
    /// an error balloon and Yellow a warning.
    /// </summary>
    private void NotifyLicensingTransition(LicenseRuntimeState state)
    {
        var severity = TrayVisualMapper.ResolveLicensingSeverity(state.State);
        if (severity is not (LicensingTraySeverity.Yellow or LicensingTraySeverity.Red))
        {
            _lastNotifiedLicenseKey = null;
            return;
        }

        var key = $"{state.State}:{state.LastCheckReasonCode}";
        if (string.Equals(_lastNotifiedLicenseKey, key, StringComparison.Ordinal))
        {
            return;
        }

        // Any license state not listed falls back to the contract-error message key.
        var messageKey = state.State switch
        {
            LicenseState.ServerTemporarilyUnavailableWithValidLease => "Tray.License.PaidOffline",
            LicenseState.PaidLeaseExpired => "Tray.License.PaidLeaseExpired",
            LicenseState.TrialExpired => "Tray.License.TrialExpired",
            LicenseState.LicenseSuspended => "Tray.License.Suspended",
            LicenseState.LicenseRefunded => "Tray.License.Refunded",
            LicenseState.SeatExtensionRefunded => "Tray.License.SeatExtensionRefunded",
            LicenseState.LicenseRevoked => "Tray.License.Revoked",
            LicenseState.LicenseTransferred => "Tray.License.Transferred",
            LicenseState.MachineIdentityUnavailable => "Tray.License.IdentityUnavailable",
            LicenseState.SecureStoreCorrupted => "Tray.License.StoreCorrupted",
            _ => "License.Status.ContractError",
        };

        var title = AppResources.Get(AppResourceKeys.ProductName);
        var message = AppResources.Get(messageKey);
        var displayed = severity == LicensingTraySeverity.Red
            ? _balloonSink?.ShowError(title, message) == true
            : _balloonSink?.ShowWarning(title, message) == true;
        if (displayed)
        {
            _lastNotifiedLicenseKey = key;
        }
    }

    /// <summary>
    /// Labels size themselves to their text so the layout helper can measure them.
    /// </summary>
    private static ToolStripLabel CreateLabel(string text)
        => new(text)
        {
            AutoSize = true,
        };

    /// <summary>
    /// Sets each strip's width to its measured content width, then stretches the clickable items to
    /// that width; labels and separators are measured but not stretched. Returns early before
    /// Initialize.
    /// </summary>
    private void ApplyMenuLayout()
    {
        if (_menu is null)
        {
            return;
        }

        // ToList materialises the items once, because the enumerator reads _menu.Items lazily.
        var mainItems = EnumerateMainStripItems().ToList();
        var mainWidth = TrayMenuLayoutHelper.ComputeStripContentWidth(_menu, mainItems);
        TrayMenuLayoutHelper.ApplyStripWidth(_menu, mainWidth);
        TrayMenuLayoutHelper.StretchActionItems(_menu, EnumerateMainActionItems());

        var submenu = _enableOnMenu?.DropDown;
        if (submenu is not null)
        {
            var subItems = _enableOnMenu!.DropDownItems.Cast<ToolStripItem>();
            var subWidth = TrayMenuLayoutHelper.ComputeStripContentWidth(submenu, subItems);
            TrayMenuLayoutHelper.ApplyStripWidth(submenu, subWidth);
            TrayMenuLayoutHelper.StretchActionItems(submenu, EnumerateSubmenuActionItems());
        }

        ApplyScheduleSubmenuLayout(_shutdownMenu);
        ApplyScheduleSubmenuLayout(_restartMenu);
    }

    /// <summary>
    /// Same width pass as the main menu, but for one schedule drop-down, where every menu item is
    /// stretched.
    /// </summary>
    private static void ApplyScheduleSubmenuLayout(ToolStripMenuItem? menu)
    {
        var submenu = menu?.DropDown;
        if (submenu is null)
        {
            return;
        }

        var subItems = menu!.DropDownItems.Cast<ToolStripItem>();
        var subWidth = TrayMenuLayoutHelper.ComputeStripContentWidth(submenu, subItems);
        TrayMenuLayoutHelper.ApplyStripWidth(submenu, subWidth);
        TrayMenuLayoutHelper.StretchActionItems(submenu, subItems.OfType<ToolStripMenuItem>());
    }

    /// <summary>
    /// Yields the main items in menu order, or nothing before Initialize.
    /// </summary>
    private IEnumerable<ToolStripItem> EnumerateMainStripItems()
    {
        if (_menu is null)
        {
            yield break;
        }

        foreach (ToolStripItem item in _menu.Items)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Only clickable menu items, in display order; labels and separators are left out of
    /// stretching.
    /// </summary>
    private IEnumerable<ToolStripMenuItem> EnumerateMainActionItems()
    {
        if (_toggleItem is not null)
        {
            yield return _toggleItem;
        }

        if (_keepDisplayItem is not null)
        {
            yield return _keepDisplayItem;
        }

        if (_enableOnMenu is not null)
        {
            yield return _enableOnMenu;
        }

        if (_cancelTimerItem is not null)
        {
            yield return _cancelTimerItem;
        }

        if (_shutdownMenu is not null)
        {
            yield return _shutdownMenu;
        }

        if (_restartMenu is not null)
        {
            yield return _restartMenu;
        }

        if (_scheduledAutoEnableItem is not null)
        {
            yield return _scheduledAutoEnableItem;
        }

        if (_cancelScheduledItem is not null)
        {
            yield return _cancelScheduledItem;
        }

        if (_executeScheduledItem is not null)
        {
            yield return _executeScheduledItem;
        }

        if (_dismissScheduledItem is not null)
        {
            yield return _dismissScheduledItem;
        }

        if (_purchaseItem is not null)
        {
            yield return _purchaseItem;
        }

        if (_settingsItem is not null)
        {
            yield return _settingsItem;
        }

        if (_exitItem is not null)
        {
            yield return _exitItem;
        }
    }

    /// <summary>
    /// The timer choices inside the enable-on submenu.
    /// </summary>
    private IEnumerable<ToolStripMenuItem> EnumerateSubmenuActionItems()
    {
        if (_manualOffItem is not null)
        {
            yield return _manualOffItem;
        }

        if (_preset30Item is not null)
        {
            yield return _preset30Item;
        }

        if (_preset1HourItem is not null)
        {
            yield return _preset1HourItem;
        }

        if (_customDurationItem is not null)
        {
            yield return _customDurationItem;
        }

        if (_untilLocalTimeItem is not null)
        {
            yield return _untilLocalTimeItem;
        }
    }

    /// <summary>
    /// Freezes the scheduled command targets at the moment the menu appears, then requests a render
    /// so the open menu shows fresh countdowns. The frozen values come from the render
    /// coordinator's current snapshot.
    /// </summary>
    private void OnMenuOpened(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _menuOpen = true;
        _visibilityState.SetTrayMenuOpen(true);
        FreezeScheduledCommandTargets();
        _renderCoordinator.RequestRender();
    }

    /// <summary>
    /// The clear is posted with BeginInvoke rather than done at once, so an item Click dispatched
    /// after this event can still read the frozen targets. If the menu was reopened before the
    /// posted call runs, ClearScheduledCommandTargetsIfMenuClosed leaves the new targets alone.
    /// </summary>
    private void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _menuOpen = false;
        _visibilityState.SetTrayMenuOpen(false);

        if (_menu is not null)
        {
            _ = _menu.BeginInvoke(ClearScheduledCommandTargetsIfMenuClosed);
        }
        else
        {
            // Without a menu control there is nothing to post to, so the clear runs at once.
            ClearScheduledCommandTargetsIfMenuClosed();
        }

        _renderCoordinator.RequestRender();
    }

    /// <summary>
    /// Skips clearing when the menu is open again or the presenter is disposed.
    /// </summary>
    private void ClearScheduledCommandTargetsIfMenuClosed()
    {
        if (_menuOpen || _disposed)
        {
            return;
        }

        _frozenCancelTarget = null;
        _frozenExecuteTarget = null;
        _frozenDismissTarget = null;
    }

    private void FreezeScheduledCommandTargets()
    {
        (_frozenCancelTarget, _frozenExecuteTarget, _frozenDismissTarget) =
            ScheduledMenuCommandTarget.FreezeFromScheduled(_renderCoordinator.CurrentUiSnapshot.ScheduledPcAction);
    }

    /// <summary>
    /// Every click handler checks this first, so clicks queued before Dispose do nothing
    /// afterwards.
    /// </summary>
    private bool CanAcceptCommands()
        => !_disposed;

    /// <summary>
    /// Passive and error-stopped states both enable through the controller. Any other state
    /// disables only through the orchestrator, so with no orchestrator the click has no effect.
    /// </summary>
    private void OnToggleClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        var snapshot = _controller.Current;
        if (snapshot.Mode == RuntimeMode.Passive || snapshot.Health == HealthState.ErrorStopped)
        {
            _controller.EnableAntiSleep();
        }
        else
        {
            _orchestrator?.RequestDisableAntiSleep();
        }
    }

    /// <summary>
    /// Flips the check under the suppress flag and stores the new preference; the next Render
    /// resets Checked from the resulting snapshot.
    /// </summary>
    private void OnKeepDisplayClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands() || _suppressCheckbox || _keepDisplayItem is null)
        {
            return;
        }

        var next = !_keepDisplayItem.Checked;
        _suppressCheckbox = true;
        _keepDisplayItem.Checked = next;
        _suppressCheckbox = false;

        _controller.SetPreferredKeepDisplayOn(next);
    }

    /// <summary>
    /// The timer items below all follow the same rule: use the orchestrator when present, otherwise
    /// the controller, and report failures through the matching Apply method.
    /// </summary>
    private void OnManualOffClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestEnableUntilManualOff());
            return;
        }

        ApplyControllerResult(_controller.EnableAntiSleepUntilManualOff());
    }

    private void OnPreset30Clicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestEnableAntiSleepFor(
                CoreConstants.PresetDuration30Minutes,
                TimerSelectionKind.Preset30Minutes));
            return;
        }

        ApplyControllerResult(_controller.EnableAntiSleepFor(
            CoreConstants.PresetDuration30Minutes,
            TimerSelectionKind.Preset30Minutes));
    }

    private void OnPreset1HourClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestEnableAntiSleepFor(
                CoreConstants.PresetDuration1Hour,
                TimerSelectionKind.Preset1Hour));
            return;
        }

        ApplyControllerResult(_controller.EnableAntiSleepFor(
            CoreConstants.PresetDuration1Hour,
            TimerSelectionKind.Preset1Hour));
    }

    /// <summary>
    /// The dialog reports validation failures through the logger callback. A cancelled dialog or a
    /// missing duration ends the click without any command.
    /// </summary>
    private void OnCustomDurationClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        var dialog = new Dialogs.CustomDurationDialog(
            code => _logger.LogTimerValidationFailed(code));
        if (dialog.ShowDialog() != true || dialog.SelectedDuration is not { } duration)
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestEnableAntiSleepFor(
                duration,
                TimerSelectionKind.CustomDuration));
            return;
        }

        ApplyControllerResult(_controller.EnableAntiSleepFor(
            duration,
            TimerSelectionKind.CustomDuration));
    }

    private void OnUntilLocalTimeClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }
        // The dialog gets the time provider and the local zone and returns a deadline already in
        // UTC.
        var dialog = new Dialogs.UntilLocalTimeDialog(
            _timeProvider,
            TimeZoneInfo.Local,
            code => _logger.LogTimerValidationFailed(code));
        if (dialog.ShowDialog() != true || dialog.SelectedDeadlineUtc is not { } deadlineUtc)
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestEnableAntiSleepUntil(
                deadlineUtc,
                TimerSelectionKind.UntilLocalDateTime));
            return;
        }

        ApplyControllerResult(_controller.EnableAntiSleepUntil(
            deadlineUtc,
            TimerSelectionKind.UntilLocalDateTime));
    }

    private void OnCancelTimerClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        if (_orchestrator is not null)
        {
            ApplyOrchestratorResult(_orchestrator.RequestCancelTimer());
            return;
        }

        ApplyControllerResult(_controller.CancelTimer());
    }

    /// <summary>
    /// Clears all five checks first, so at most one is set afterwards. Passive mode shows none, and
    /// a selection kind not listed below also leaves all unchecked.
    /// </summary>
    private void ApplyTimerSelectionCheckmarks(RuntimeState snapshot)
    {
        if (_manualOffItem is null || _preset30Item is null || _preset1HourItem is null
            || _customDurationItem is null || _untilLocalTimeItem is null)
        {
            return;
        }

        _manualOffItem.Checked = false;
        _preset30Item.Checked = false;
        _preset1HourItem.Checked = false;
        _customDurationItem.Checked = false;
        _untilLocalTimeItem.Checked = false;

        if (snapshot.Mode == RuntimeMode.Passive)
        {
            return;
        }

        switch (snapshot.TimerSelection)
        {
            case TimerSelectionKind.UntilManualOff:
                _manualOffItem.Checked = true;
                break;
            case TimerSelectionKind.Preset30Minutes:
                _preset30Item.Checked = true;
                break;
            case TimerSelectionKind.Preset1Hour:
                _preset1HourItem.Checked = true;
                break;
            case TimerSelectionKind.CustomDuration:
                _customDurationItem.Checked = true;
                break;
            case TimerSelectionKind.UntilLocalDateTime:
                _untilLocalTimeItem.Checked = true;
                break;
        }
    }

    /// <summary>
    /// Any controller failure is shown to the user with its failure kind.
    /// </summary>
    private void ApplyControllerResult(AppControllerOperationResult result)
    {
        if (result.Succeeded)
        {
            return;
        }

        _notifier.ShowTimerError(result.FailureKind);
    }

    /// <summary>
    /// Only InvalidRequest failures reach the user, shown as an invalid timer request; other
    /// orchestrator failures are not shown here.
    /// </summary>
    private void ApplyOrchestratorResult(OrchestratorCommandResult result)
    {
        if (result.Succeeded)
        {
            return;
        }

        if (result.FailureKind == OrchestratorFailureKind.InvalidRequest)
        {
            _notifier.ShowTimerError(AppControllerFailureKind.InvalidTimerRequest);
        }
    }

    private void OnSettingsClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        _openSettings();
    }

    private void OnPurchaseClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        _openPurchaseWindow();
    }

    /// <summary>
    /// The orchestrator gets first say and is handed the exit action; a true result means it took
    /// the request. Otherwise, or with no orchestrator, the app exits at once.
    /// </summary>
    private void OnExitClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands())
        {
            return;
        }

        if (_orchestrator?.TryRequestExplicitExit(_requestExit) == true)
        {
            return;
        }

        _requestExit();
    }

    /// <summary>
    /// Null before the first Render.
    /// </summary>
    private ScheduledPcActionSnapshot? CurrentScheduledSnapshot()
        => _lastUiSnapshot?.ScheduledPcAction;

    /// <summary>
    /// Each lambda captures actionType, so one builder serves both shutdown and restart. The six
    /// items are added to the returned parent in the same order as the out parameters.
    /// </summary>
    private ToolStripMenuItem CreateScheduleMenu(
        string title,
        ScheduledPcActionType actionType,
        out ToolStripMenuItem preset30Item,
        out ToolStripMenuItem preset1HourItem,
        out ToolStripMenuItem preset3HoursItem,
        out ToolStripMenuItem customDurationItem,
        out ToolStripMenuItem untilLocalTimeItem,
        out ToolStripMenuItem afterAntiSleepItem)
    {
        preset30Item = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerPreset30Minutes),
            null,
            (_, _) => OnSchedulePresetClicked(actionType, CoreConstants.PresetDuration30Minutes))
        {
            CheckOnClick = false,
        };
        preset1HourItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerPreset1Hour),
            null,
            (_, _) => OnSchedulePresetClicked(actionType, CoreConstants.PresetDuration1Hour))
        {
            CheckOnClick = false,
        };
        preset3HoursItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayScheduledPreset3Hours),
            null,
            (_, _) => OnSchedulePresetClicked(actionType, ScheduledPcActionConstants.PresetDuration3Hours))
        {
            CheckOnClick = false,
        };
        customDurationItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerCustomDuration),
            null,
            (_, _) => OnScheduleCustomDurationClicked(actionType))
        {
            CheckOnClick = false,
        };
        untilLocalTimeItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayTimerUntilLocalTime),
            null,
            (_, _) => OnScheduleUntilLocalTimeClicked(actionType))
        {
            CheckOnClick = false,
        };
        afterAntiSleepItem = new ToolStripMenuItem(
            AppResources.Get(AppResourceKeys.TrayScheduledAfterAntiSleep),
            null,
            (_, _) => OnScheduleAfterAntiSleepClicked(actionType))
        {
            CheckOnClick = false,
        };

        var parent = new ToolStripMenuItem(title);
        parent.DropDownItems.Add(preset30Item);
        parent.DropDownItems.Add(preset1HourItem);
        parent.DropDownItems.Add(preset3HoursItem);
        parent.DropDownItems.Add(customDurationItem);
        parent.DropDownItems.Add(untilLocalTimeItem);
        parent.DropDownItems.Add(afterAntiSleepItem);
        return parent;
    }

    /// <summary>
    /// Updates the scheduled PC action controls and may replace the status line. Scheduled status
    /// text wins when present; otherwise the anti-sleep status is written again, except in
    /// ErrorStopped, where the text Render already set is kept.
    /// </summary>
    private void ApplyScheduledMenuState(ApplicationUiSnapshot uiSnapshot, RuntimeState antiSleep, DateTimeOffset now)
    {
        var scheduled = uiSnapshot.ScheduledPcAction;
        var preference = uiSnapshot.Preference;
        var schedulingEnabled = ScheduledPcActionVisualMapper.AreSchedulingControlsEnabled(scheduled);
        var isTriggering = scheduled.State == ScheduledPcActionState.Triggering;
        var afterSleepEnabled = IsAfterAntiSleepSchedulingEnabled(antiSleep, scheduled);

        if (_statusItem is not null)
        {
            var scheduledStatus = ScheduledPcActionVisualMapper.ResolveStatusText(scheduled, now);
            if (scheduledStatus is not null)
            {
                _statusItem.Text = scheduledStatus;
            }
            else if (antiSleep.Health != HealthState.ErrorStopped)
            {
                _statusItem.Text = TrayVisualMapper.ResolveStatusText(antiSleep);
            }
        }

        if (_scheduledCountdownItem is not null)
        {
            var countdown = ScheduledPcActionVisualMapper.ResolveCountdownText(scheduled, now);
            _scheduledCountdownItem.Visible = countdown is not null;
            if (countdown is not null)
            {
                _scheduledCountdownItem.Text = countdown;
            }
        }

        if (_shutdownMenu is not null)
        {
            // Both schedule menus are disabled while scheduling is unavailable or an action is in
            // the middle of triggering.
            _shutdownMenu.Enabled = schedulingEnabled && !isTriggering;
        }

        if (_restartMenu is not null)
        {
            _restartMenu.Enabled = schedulingEnabled && !isTriggering;
        }

        if (_shutdownAfterAntiSleepItem is not null)
        {
            _shutdownAfterAntiSleepItem.Enabled = afterSleepEnabled;
        }

        if (_restartAfterAntiSleepItem is not null)
        {
            _restartAfterAntiSleepItem.Enabled = afterSleepEnabled;
        }

        if (_scheduledAutoEnableItem is not null)
        {
            // The auto-enable item is clickable only when the preference read is Ok, no write is
            // pending and nothing is triggering. Its check shows only the confirmed value: a read
            // Ok with ConfirmedValue true is checked, while a failed read or a null or false
            // confirmed value is unchecked.
            var autoEnableEnabled = preference.ReadOutcome == PreferenceReadOutcome.Ok
                && preference.MutationState != PreferenceMutationState.PendingWrite
                && !isTriggering;
            _scheduledAutoEnableItem.Enabled = autoEnableEnabled;
            _suppressScheduledAutoEnableCheckbox = true;
            _scheduledAutoEnableItem.Checked = preference.ReadOutcome == PreferenceReadOutcome.Ok
                && preference.ConfirmedValue == true;
            _suppressScheduledAutoEnableCheckbox = false;
        }

        if (_cancelScheduledItem is not null)
        {
            // The cancel text is resolved only when the item is shown.
            var showCancel = ScheduledPcActionVisualMapper.IsCancelVisible(scheduled);
            _cancelScheduledItem.Visible = showCancel;
            if (showCancel)
            {
                _cancelScheduledItem.Text = ScheduledPcActionCancelText.ResolveTray(scheduled);
            }
        }

        if (_executeScheduledItem is not null)
        {
            _executeScheduledItem.Visible = scheduled.State == ScheduledPcActionState.Missed;
        }

        if (_dismissScheduledItem is not null)
        {
            // Execute is offered only for a missed action, while dismiss covers both missed and
            // error states.
            _dismissScheduledItem.Visible = scheduled.State is ScheduledPcActionState.Missed or ScheduledPcActionState.Error;
        }
    }

    /// <summary>
    /// The schedule handlers need the orchestrator; without one, the clicks do nothing.
    /// </summary>
    private void OnSchedulePresetClicked(ScheduledPcActionType actionType, TimeSpan duration)
    {
        if (!CanAcceptCommands() || _orchestrator is null)
        {
            return;
        }

        TryArmIndependentFromDuration(actionType, duration);
    }

    private void OnScheduleCustomDurationClicked(ScheduledPcActionType actionType)
    {
        if (!CanAcceptCommands() || _orchestrator is null)
        {
            return;
        }

        var dialog = new Dialogs.CustomDurationDialog(code => _logger.LogTimerValidationFailed(code));
        if (dialog.ShowDialog() != true || dialog.SelectedDuration is not { } duration)
        {
            return;
        }

        TryArmIndependentFromDuration(actionType, duration);
    }

    private void OnScheduleUntilLocalTimeClicked(ScheduledPcActionType actionType)
    {
        if (!CanAcceptCommands() || _orchestrator is null)
        {
            return;
        }

        var dialog = new Dialogs.UntilLocalTimeDialog(
            _timeProvider,
            TimeZoneInfo.Local,
            code => _logger.LogTimerValidationFailed(code));
        if (dialog.ShowDialog() != true || dialog.SelectedDeadlineUtc is not { } deadlineUtc)
        {
            return;
        }

        TryArmIndependentFromDeadline(actionType, deadlineUtc);
    }

    /// <summary>
    /// When anti-sleep is Passive, a confirmation dialog is shown first. Its auto-enable default
    /// comes from the last snapshot's confirmed preference, and a null snapshot or failed read
    /// means false. Cancelling ends the request, and confirming arms with the user's choice. In any
    /// other mode the action is armed directly. The mode is read live from the controller, not from
    /// the last snapshot.
    /// </summary>
    private void TryArmIndependentFromDuration(ScheduledPcActionType actionType, TimeSpan requestedDuration)
    {
        if (_orchestrator is null || !CanAcceptCommands())
        {
            return;
        }

        if (_controller.Current.Mode == RuntimeMode.Passive)
        {
            var pref = _lastUiSnapshot?.Preference;
            var autoEnableConfirmed = pref is not null
                && pref.ReadOutcome == PreferenceReadOutcome.Ok
                && pref.ConfirmedValue == true;
            if (!ScheduledPcActionArmDialogPresenter.TryShow(
                    new ScheduledPcActionArmDialogRequest(
                        actionType,
                        requestedDuration,
                        AbsoluteDeadlineUtc: null,
                        autoEnableConfirmed),
                    out var autoEnableAntiSleep))
            {
                return;
            }

            ApplyOrchestratorResult(_orchestrator.ConfirmArmIndependent(actionType, requestedDuration, autoEnableAntiSleep));
            return;
        }

        ApplyOrchestratorResult(_orchestrator.RequestArmIndependent(actionType, requestedDuration));
    }

    /// <summary>
    /// Mirrors TryArmIndependentFromDuration, but passes an absolute deadline and leaves the
    /// duration null in the dialog request.
    /// </summary>
    private void TryArmIndependentFromDeadline(ScheduledPcActionType actionType, DateTimeOffset deadline)
    {
        if (_orchestrator is null || !CanAcceptCommands())
        {
            return;
        }

        if (_controller.Current.Mode == RuntimeMode.Passive)
        {
            var pref = _lastUiSnapshot?.Preference;
            var autoEnableConfirmed = pref is not null
                && pref.ReadOutcome == PreferenceReadOutcome.Ok
                && pref.ConfirmedValue == true;
            if (!ScheduledPcActionArmDialogPresenter.TryShow(
                    new ScheduledPcActionArmDialogRequest(
                        actionType,
                        RequestedDuration: null,
                        AbsoluteDeadlineUtc: deadline,
                        autoEnableConfirmed),
                    out var autoEnableAntiSleep))
            {
                return;
            }

            ApplyOrchestratorResult(_orchestrator.ConfirmArmIndependent(actionType, deadline, autoEnableAntiSleep));
            return;
        }

        ApplyOrchestratorResult(_orchestrator.RequestArmIndependent(actionType, deadline));
    }

    /// <summary>
    /// Forwards to TryArmIndependentFromDeadline unchanged.
    /// </summary>
    private void TryArmIndependentFromTray(ScheduledPcActionType actionType, DateTimeOffset deadline)
        => TryArmIndependentFromDeadline(actionType, deadline);

    /// <summary>
    /// Links the action to the running anti-sleep timer's deadline. With no deadline, such as
    /// Passive or manual-off, the click does nothing.
    /// </summary>
    private void OnScheduleAfterAntiSleepClicked(ScheduledPcActionType actionType)
    {
        if (!CanAcceptCommands() || _orchestrator is null)
        {
            return;
        }

        var antiSleepDeadline = _controller.Current.TimerDeadlineUtc;
        if (antiSleepDeadline is not { } deadline)
        {
            return;
        }

        _orchestrator.RequestArmLinked(actionType, deadline);
    }

    /// <summary>
    /// Flips the check at once for feedback and asks the orchestrator to change the preference. The
    /// next Render then sets Checked from the confirmed value, so a rejected or still-pending
    /// change is not shown as checked.
    /// </summary>
    private void OnScheduledAutoEnableClicked(object? sender, EventArgs e)
    {
        if (!CanAcceptCommands()
            || _suppressScheduledAutoEnableCheckbox
            || _scheduledAutoEnableItem is null
            || _orchestrator is null)
        {
            return;
        }

        var next = !_scheduledAutoEnableItem.Checked;
        _suppressScheduledAutoEnableCheckbox = true;
        _scheduledAutoEnableItem.Checked = next;
        _suppressScheduledAutoEnableCheckbox = false;
        _orchestrator.RequestPreferenceChange(next);
    }

    /// <summary>
    /// Passes the frozen action id, generation and expected state, so the orchestrator can match
    /// the request against the action the user saw when the menu opened.
    /// </summary>
    private void OnCancelScheduledClicked(object? sender, EventArgs e)
    {
        DispatchScheduledCommand(
            "cancel",
            _frozenCancelTarget,
            (target, orchestrator) =>
                orchestrator.CancelScheduled(target.ActionId, target.Generation, target.ExpectedState));
    }

    private void OnExecuteScheduledClicked(object? sender, EventArgs e)
    {
        DispatchScheduledCommand(
            "execute",
            _frozenExecuteTarget,
            (target, orchestrator) =>
                orchestrator.ConfirmMissedExecute(target.ActionId, target.Generation, target.ExpectedState));
    }

    /// <summary>
    /// With no frozen target, the dispatch only logs no_frozen_target and the static lambda never
    /// runs. A Missed or Error target is routed to its own dismiss call, and any other frozen state
    /// is logged as invalid.
    /// </summary>
    private void OnDismissScheduledClicked(object? sender, EventArgs e)
    {
        if (_frozenDismissTarget is not { } dismissTarget)
        {
            DispatchScheduledCommand("dismiss", null, static (_, _) => OrchestratorCommandResult.Ok());
            return;
        }

        if (dismissTarget.ExpectedState == ScheduledPcActionState.Missed)
        {
            DispatchScheduledCommand(
                "dismiss",
                dismissTarget,
                static (target, orchestrator) =>
                    orchestrator.DismissMissed(target.ActionId, target.Generation, target.ExpectedState));
            return;
        }

        if (dismissTarget.ExpectedState == ScheduledPcActionState.Error)
        {
            DispatchScheduledCommand(
                "dismiss",
                dismissTarget,
                static (target, orchestrator) =>
                    orchestrator.DismissError(target.ActionId, target.Generation, target.ExpectedState));
            return;
        }

        LogIgnoredScheduledCommand("dismiss", "invalid_frozen_target");
    }

    /// <summary>
    /// Checks are made in a fixed order: disposed, then no orchestrator, then no target, each
    /// logged with its own reason. A failed command is logged with its failure kind name and is not
    /// shown to the user.
    /// </summary>
    private void DispatchScheduledCommand(
        string command,
        ScheduledMenuCommandTarget? target,
        Func<ScheduledMenuCommandTarget, ApplicationOrchestrator, OrchestratorCommandResult> invoke)
    {
        if (!CanAcceptCommands())
        {
            LogIgnoredScheduledCommand(command, "disposed");
            return;
        }

        if (_orchestrator is null)
        {
            LogIgnoredScheduledCommand(command, "orchestrator_unavailable");
            return;
        }

        if (target is not { } frozenTarget)
        {
            LogIgnoredScheduledCommand(command, ResolveMissingTargetReason(target));
            return;
        }

        var result = invoke(frozenTarget, _orchestrator);
        if (!result.Succeeded)
        {
            LogIgnoredScheduledCommand(command, result.FailureKind.ToString());
        }
    }

    private void LogIgnoredScheduledCommand(string command, string reason)
    {
        _logger.LogTrayScheduledCommandIgnored(command, reason);
    }

    /// <summary>
    /// DispatchScheduledCommand calls this only for a null target, so from there it returns
    /// no_frozen_target.
    /// </summary>
    private static string ResolveMissingTargetReason(ScheduledMenuCommandTarget? target)
        => target.HasValue ? "invalid_frozen_target" : "no_frozen_target";

    /// <summary>
    /// These internal members let tests read a frozen target and drive menu events and clicks
    /// without showing the menu.
    /// </summary>
    internal ScheduledMenuCommandTarget? TestFrozenCancelTarget => _frozenCancelTarget;

    internal void TestSimulateMenuOpened()
        => OnMenuOpened(null, EventArgs.Empty);

    internal void TestSimulateMenuClosed()
        => OnMenuClosed(null, new ToolStripDropDownClosedEventArgs(ToolStripDropDownCloseReason.ItemClicked));

    internal void TestSimulateCancelClick()
        => OnCancelScheduledClicked(null, EventArgs.Empty);

    /// <summary>
    /// PerformClick runs the item's lambda, so the test covers the same path as a real click; it
    /// does nothing before Initialize.
    /// </summary>
    internal void TestSimulateRestartPreset30Click()
        => _restartPreset30Item?.PerformClick();

    internal void TestSimulateShutdownPreset30Click()
        => _shutdownPreset30Item?.PerformClick();
}
