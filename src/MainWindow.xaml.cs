/*
 * Runs a settings window that edits a disposable draft of the committed settings and applies it
 * only when OK goes through the commit coordinator; Cancel and the window's close button reload
 * the committed values and hide the window rather than closing it, unless AllowRealClose has been
 * called. BeginEditSession must run before the window is shown, because every change handler and
 * RefreshUiFromDraft do nothing while the draft is null. Controls are written from the draft
 * inside per-control suppress flags, so programmatic updates are not read back as user edits. The
 * scheduled PC action section follows the UI state store, and the license and About sections
 * follow the license supervisor. Both sources raise events that are marshalled onto the dispatcher
 * before controls are touched. After a successful commit, a language change may open a restart
 * dialog that repeats while restart attempts fail.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Core;
using AlwaysAwake.App.Domain;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Distribution;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Settings;
using AlwaysAwake.App.Infrastructure.Startup;
using AlwaysAwake.App.Presentation;
using AlwaysAwake.App.Presentation.License;
using AlwaysAwake.App.Presentation.Settings;

namespace AlwaysAwake.App;

public partial class MainWindow : Window
{
    private readonly WindowsAutostartRegistryManager _autostartManager;
    /// <summary>
    /// Created once per window and passed only to the diagnostic snapshot read in BeginEditSession;
    /// the discard path reads the autostart snapshot without it.
    /// </summary>
    private readonly AutostartDiagnosticLogState _diagnosticLogState = new();
    private readonly WindowsRestoreSettingsStore _restoreSettingsStore;
    private readonly ApplicationUiStateStore _uiStore;
    private readonly ApplicationOrchestrator _orchestrator;
    private readonly TimeProvider _timeProvider;
    private readonly ILocalLogger _logger;
    private readonly NotificationDiagnosticLogState _notificationDiagnosticLogState;
    private readonly LanguageRestartService _languageRestartService;
    private readonly SettingsWindowDraftLoader _draftLoader;
    private readonly SettingsWindowCommitCoordinator _commitCoordinator;
    /// <summary>
    /// Optional; when null, UpdateSettingsVisibilityState reports nothing.
    /// </summary>
    private readonly PresentationVisibilityState? _visibilityState;
    private readonly LicenseSupervisor? _licenseSupervisor;
    /// <summary>
    /// Optional callbacks supplied by the host; when they are null, the Purchase and Activate
    /// buttons do nothing.
    /// </summary>
    private readonly Action? _openPurchaseWindow;
    private readonly Action? _openActivateLicenseWindow;

    /// <summary>
    /// Null until BeginEditSession loads it, and it stays set after EndEditSession; all Changed
    /// handlers and RefreshUiFromDraft return early while it is null.
    /// </summary>
    private SettingsWindowDraft? _draft;
    /// <summary>
    /// Cached autostart state. It is replaced at session start and on discard, and
    /// RefreshUiFromDraft reads it lazily only when it is still null.
    /// </summary>
    private AutostartSnapshot? _autostartSnapshot;
    private bool _editSessionActive;
    /// <summary>
    /// An int rather than a bool so it can be used with Interlocked. It is 1 while a deferred
    /// discard-and-hide is queued from OnClosing, so repeated close requests queue only one hide.
    /// </summary>
    private int _hidePending;
    /// <summary>
    /// Set once by AllowRealClose and never cleared; while true, OnClosing lets the window really
    /// close.
    /// </summary>
    private bool _allowRealClose;
    /// <summary>
    /// True only around the Hide call in the OK path; while true, OnClosing does not cancel the
    /// close.
    /// </summary>
    private bool _committingOk;
    /// <summary>
    /// Each suppress flag is raised while code writes the matching control, so its Changed handler
    /// ignores the change instead of writing it back into the draft and re-entering
    /// RefreshUiFromDraft.
    /// </summary>
    private bool _suppressAutostartCheckbox;
    private bool _suppressRestoreCheckbox;
    private bool _suppressNotifyTimerCheckbox;
    private bool _suppressShowScheduledWarningCheckbox;
    private bool _suppressLanguageCombo;
    private bool _suppressScheduledAutoEnableCheckbox;
    /// <summary>
    /// Passed into the notification inline-message builder, and cleared at session start and on
    /// discard.
    /// </summary>
    private string? _lastNotificationMutationError;
    /// <summary>
    /// Passed into the language inline-message builder, and cleared at session start, on discard
    /// and whenever the combo selection changes.
    /// </summary>
    private string? _lastLanguageMutationError;
    /// <summary>
    /// Seeded from the session's last trusted configured language, then updated whenever a commit
    /// baseline or a language commit arrives.
    /// </summary>
    private UiLanguagePreference _lastAppliedConfiguredLanguage;

    public MainWindow(
        WindowsAutostartRegistryManager autostartManager,
        WindowsRestoreSettingsStore restoreSettingsStore,
        ApplicationUiStateStore uiStore,
        ApplicationOrchestrator orchestrator,
        ILocalLogger logger,
        NotificationDiagnosticLogState notificationDiagnosticLogState,
        LanguageRestartService languageRestartService,
        SettingsWindowDraftLoader draftLoader,
        SettingsWindowCommitCoordinator commitCoordinator,
        LicenseSupervisor? licenseSupervisor = null,
        Action? openPurchaseWindow = null,
        Action? openActivateLicenseWindow = null,
        PresentationVisibilityState? visibilityState = null)
    {
        _autostartManager = autostartManager;
        _restoreSettingsStore = restoreSettingsStore;
        _uiStore = uiStore;
        _orchestrator = orchestrator;
        // The system clock is used for the scheduled-action status and countdown text.
        _timeProvider = TimeProvider.System;
        _logger = logger;
        _notificationDiagnosticLogState = notificationDiagnosticLogState;
        _languageRestartService = languageRestartService;
        _draftLoader = draftLoader;
        _commitCoordinator = commitCoordinator;
        _licenseSupervisor = licenseSupervisor;
        _openPurchaseWindow = openPurchaseWindow;
        _openActivateLicenseWindow = openActivateLicenseWindow;
        _visibilityState = visibilityState;
        // Copies the session-wide value at construction, so the window starts from the language
        // that was trusted when it was created.
        _lastAppliedConfiguredLanguage = LanguageSessionState.LastTrustedConfiguredLanguage;

        // Must run before the static text, combo items and license UI below, because those write
        // into the named controls it creates.
        InitializeComponent();
        ApplyLocalizedStaticText();
        InitializeLanguageComboItems();
        // The store can raise this from any thread; the handler posts the work to the dispatcher
        // before touching controls.
        _uiStore.StateChanged += OnUiStateChanged;
        Activated += OnActivated;
        // Closing is intercepted so that closing the window normally hides it; see OnClosing.
        Closing += OnClosing;
        IsVisibleChanged += OnVisibilityChanged;
        // With a supervisor, the window subscribes and renders the current license state now.
        // Without one, the License status text is never set and About gets no license state.
        if (_licenseSupervisor != null)
        {
            _licenseSupervisor.StateChanged += OnLicenseStateChanged;
            UpdateLicenseStatusUi(_licenseSupervisor.Current);
            UpdateAboutUi(_licenseSupervisor.Current);
        }
        else
        {
            UpdateAboutUi();
        }
        // Renders the scheduled section straight from the store, so it is filled in even before
        // any edit session has started.
        RefreshScheduledFromUiStore(_uiStore.Current);
        UpdateSettingsVisibilityState();
    }

    /// <summary>
    /// Order matters: _draft is assigned before RefreshUiFromDraft, which returns early while it is
    /// null, and the diagnostic snapshot is read first so the lazy ??= read in RefreshUiFromDraft
    /// does not fire.
    /// </summary>
    internal void BeginEditSession()
    {
        // Load committed settings into a fresh, disposable draft.
        _draft = _draftLoader.LoadCommitted();
        _editSessionActive = true;
        _lastNotificationMutationError = null;
        _lastLanguageMutationError = null;
        _autostartSnapshot = _autostartManager.ReadSnapshotWithDiagnostics(_diagnosticLogState);
        RefreshUiFromDraft();
        UpdateAboutUi(_licenseSupervisor?.Current);
    }

    /// <summary>
    /// Leaves _draft in place. Afterwards the auto-enable checkbox shows the store preference
    /// instead of the draft, and OnActivated stops refreshing the scheduled section.
    /// </summary>
    internal void EndEditSession()
    {
        _editSessionActive = false;
    }

    /// <summary>
    /// One-way switch; nothing in this class clears it again.
    /// </summary>
    internal void AllowRealClose()
    {
        _allowRealClose = true;
    }

    private void OnVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateSettingsVisibilityState();
    }

    /// <summary>
    /// Settings visibility = window IsVisible (real Hide / visible state).
    /// </summary>
    private void UpdateSettingsVisibilityState()
    {
        // Visibility reporting is optional; a window built without a visibility state skips it.
        if (_visibilityState == null)
            return;
        _visibilityState.SetSettingsVisible(IsVisible);
    }

    /// <summary>
    /// Runs once from the constructor. Later, UpdateLicenseStatusUi overwrites the Purchase button
    /// text with a state-dependent action label.
    /// </summary>
    private void ApplyLocalizedStaticText()
    {
        Title = AppResources.Get("Window.Settings.Title");
        StartupSectionTextBlock.Text = AppResources.Get("Settings.Section.Startup");
        AutostartCheckBox.Content = AppResources.Get("Settings.Autostart");
        RestoreCheckBox.Content = AppResources.Get("Settings.RestoreAfterWindowsStart");
        ScheduledSectionTextBlock.Text = AppResources.Get("Settings.Section.ScheduledPcAction");
        ScheduledAutoEnableCheckBox.Content = AppResources.Get("Settings.ScheduledPcAction.AutoEnable");
        ScheduledCancelButton.Content = AppResources.Get("Settings.ScheduledPcAction.Cancel");
        ScheduledExecuteButton.Content = AppResources.Get("Settings.ScheduledPcAction.ExecuteNow");
        ScheduledDismissButton.Content = AppResources.Get("Settings.ScheduledPcAction.Dismiss");
        NotificationsSectionTextBlock.Text = AppResources.Get("Settings.Section.Notifications");
        NotifyTimerExpiredCheckBox.Content = AppResources.Get("Settings.Notify.TimerExpired");
        ShowScheduledPcActionWarningTextBlock.Text = AppResources.Get("Settings.Notify.ScheduledPcActionWarning");
        LanguageSectionTextBlock.Text = AppResources.Get("Settings.Section.Language");
        var purchaseText = AppResources.Get("Settings.Button.Purchase");
        var activateText = AppResources.Get("Settings.Button.ActivateLicense");
        PurchaseButton.Content = purchaseText;
        ActivateLicenseButton.Content = activateText;
        // Both license buttons get the same minimum width, computed from their initial labels, so
        // they line up.
        ApplyLicenseButtonWidths(purchaseText, activateText);
        OkButton.Content = AppResources.Get("Settings.Button.Ok");
        CancelButton.Content = AppResources.Get("Settings.Button.Cancel");
        AboutSectionTextBlock.Text = AppResources.Get("Settings.Section.About");
        AboutDocumentsHeaderTextBlock.Text = AppResources.Get("About.Documents.Header");
        AboutSupportLabelRun.Text = AppResources.Get("About.Support.Label");
        AboutSupportEmailRun.Text = AppResources.Get("About.Support.Email");
        AboutEulaRun.Text = AppResources.Get("About.Legal.Eula");
        AboutUserAgreementRun.Text = AppResources.Get("About.Legal.UserAgreement");
        AboutPrivacyPolicyRun.Text = AppResources.Get("About.Legal.PrivacyPolicy");
        AboutRefundTermsRun.Text = AppResources.Get("About.Legal.RefundTerms");
        AboutDiagnosticLogsPolicyRun.Text = AppResources.Get("About.Legal.DiagnosticLogsPolicy");
    }

    private void ApplyLicenseButtonWidths(string purchaseText, string activateText)
    {
        var width = ComputeLicenseButtonMinWidth(purchaseText, activateText);
        PurchaseButton.MinWidth = width;
        ActivateLicenseButton.MinWidth = width;
    }

    /// <summary>
    /// Returns the wider label plus padding; for example, labels measuring 80 and 96 with the
    /// default padding of 24 give a MinWidth of 120 for both buttons.
    /// </summary>
    internal static double ComputeLicenseButtonMinWidth(string purchaseText, string activateText, double padding = 24)
    {
        var purchaseWidth = MeasureTextWidth(purchaseText);
        var activateWidth = MeasureTextWidth(activateText);
        return Math.Max(purchaseWidth, activateWidth) + padding;
    }

    /// <summary>
    /// Measures with a fixed Segoe UI typeface at size 12 and a pixels-per-dip of 1.0, in the
    /// current culture, instead of reading the button's own font.
    /// </summary>
    private static double MeasureTextWidth(string text)
    {
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            12,
            Brushes.Black,
            1.0);
        return formatted.Width;
    }

    /// <summary>
    /// Clears the list first so a repeat call does not add duplicates. The order System, En, Ru
    /// makes index 0 (System) the fallback used by SelectLanguageComboItem.
    /// </summary>
    private void InitializeLanguageComboItems()
    {
        LanguageComboBox.Items.Clear();
        LanguageComboBox.Items.Add(LanguageSettingsUi.CreateComboItem(UiLanguagePreference.System));
        LanguageComboBox.Items.Add(LanguageSettingsUi.CreateComboItem(UiLanguagePreference.En));
        LanguageComboBox.Items.Add(LanguageSettingsUi.CreateComboItem(UiLanguagePreference.Ru));
    }

    /// <summary>
    /// The supervisor may raise this off the UI thread, so all filtering and control updates run
    /// inside InvokeAsync.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, LicenseRuntimeState state)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Stale Unknown after a paid purchase can show before the status task
            // overwrites it; ignore it.
            if (ShouldSuppressStaleUnknownAfterPaidPurchase(state))
                return;

            UpdateLicenseStatusUi(state);
            UpdateAboutUi(state);
        });
    }

    /// <summary>
    /// Refreshes the license UI on the UI thread after the purchase window closes.
    /// </summary>
    internal void RefreshLicenseFromSupervisor()
    {
        if (_licenseSupervisor == null)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(RefreshLicenseFromSupervisor);
            return;
        }

        _logger.LogInformation("license_ui_refresh_after_purchase_window_closed");
        var current = _licenseSupervisor.Current;
        // Same stale-Unknown filter as OnLicenseStateChanged, so the refresh does not briefly show
        // an unknown status while a paid purchase is active.
        if (ShouldSuppressStaleUnknownAfterPaidPurchase(current))
            return;

        UpdateLicenseStatusUi(current);
        UpdateAboutUi(current);
    }

    /// <summary>
    /// A null state is passed through to the support-ID formatter, which is what the no-supervisor
    /// path in the constructor relies on.
    /// </summary>
    private void UpdateAboutUi(LicenseRuntimeState? state = null)
    {
        var info = AppBuildInfo.Current;
        AboutProductLineTextBlock.Text = AppResources.Get("About.ProductLine");
        AboutVersionBuildTextBlock.Text = AboutSettingsUi.FormatVersionBuildLine(info);
        AboutSupportIdTextBlock.Text = AboutSettingsUi.FormatSupportIdLine(state?.SupportId);
        AboutCopyrightTextBlock.Text = AppResources.Get("About.Copyright");
    }

    private void AboutSupportEmailLink_Click(object sender, RoutedEventArgs e)
    {
        // Passes the current license state, or null when there is no supervisor, to the mail
        // composer.
        SupportMailComposer.OpenDefaultMailClient(_licenseSupervisor?.Current);
    }

    private void AboutEulaLink_Click(object sender, RoutedEventArgs e) =>
        ShowAboutLegalDocument(LegalDocumentKind.Eula);

    private void AboutUserAgreementLink_Click(object sender, RoutedEventArgs e) =>
        ShowAboutLegalDocument(LegalDocumentKind.UserAgreement);

    private void AboutPrivacyPolicyLink_Click(object sender, RoutedEventArgs e) =>
        ShowAboutLegalDocument(LegalDocumentKind.PrivacyPolicy);

    private void AboutRefundTermsLink_Click(object sender, RoutedEventArgs e) =>
        ShowAboutLegalDocument(LegalDocumentKind.AboutRefundLicenseRevocationTerms);

    private void AboutDiagnosticLogsPolicyLink_Click(object sender, RoutedEventArgs e) =>
        ShowAboutLegalDocument(LegalDocumentKind.DiagnosticLogsPolicy);

    /// <summary>
    /// Any exception from loading the document or opening the modal viewer is caught and turned
    /// into a generic warning box; the exception itself is not logged.
    /// </summary>
    private void ShowAboutLegalDocument(LegalDocumentKind kind)
    {
        try
        {
            var document = LegalDocumentProvider.Load(kind);
            new LegalDocumentWindow(document) { Owner = this }.ShowDialog();
        }
        catch (Exception)
        {
            MessageBox.Show(
                AppResources.Get("About.Error.LegalDocumentOpenFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// True only for State Unknown combined with a pending purchase whose status is PaidActive;
    /// with no pending purchase, the null-conditional gives null, the comparison is false and the
    /// state is shown.
    /// </summary>
    internal static bool ShouldSuppressStaleUnknownAfterPaidPurchase(LicenseRuntimeState state)
    {
        return state.State == LicenseState.Unknown && state.PendingPurchase?.Status == PurchaseSessionStatus.PaidActive;
    }

    /// <summary>
    /// Builds three lines: this PC, support ID, and a status block chosen by the display resolver's
    /// kind. It then sets the email link and relabels the Purchase button.
    /// </summary>
    private void UpdateLicenseStatusUi(LicenseRuntimeState state)
    {
        var machineName = Environment.MachineName;
        // A blank or whitespace support ID is shown as an em dash.
        var supportId = string.IsNullOrWhiteSpace(state.SupportId) ? "—" : state.SupportId!;
        var thisPcLine = string.Format(AppResources.Get("License.Status.ThisPc"), machineName);
        var supportLine = string.Format(AppResources.Get("License.Status.SupportId"), supportId);
        var resolution = LicenseStatusDisplayResolver.Resolve(state);
        LogLicenseDisplayResolution(state, resolution);

        string statusDisplay;
        switch (resolution.Kind)
        {
            case LicenseStatusDisplayKind.PendingPurchase:
                // The mapper turns the pending purchase status and the license state into title
                // and description resource keys, which are joined with a space.
                var mapped = PurchaseSessionStatusMapper.Map(resolution.PendingStatus, state.State);
                statusDisplay = AppResources.Get(mapped.Title) + " " + AppResources.Get(mapped.Description);
                break;

            case LicenseStatusDisplayKind.PaidDetailed:
                // A seat-counter contract error and missing counter or last-checked values both
                // produce the same error text.
                if (state.HasSeatCounterContractError)
                {
                    statusDisplay = AppResources.Get("License.Status.CounterContractError");
                }
                else if (state.LicensedSeatCount == null
                         || state.ActivatedSeatCount == null
                         || state.LastCheckedAtUtc == null)
                {
                    statusDisplay = AppResources.Get("License.Status.CounterContractError");
                }
                else
                {
                    var licensed = state.LicensedSeatCount.Value;
                    var activated = state.ActivatedSeatCount.Value;
                    // Clamped at zero, so 3 licensed and 5 activated seats show 0 available
                    // instead of -2.
                    var available = Math.Max(0, licensed - activated);
                    statusDisplay = string.Join(
                        "\n",
                        FormatSeatCount("License.Status.LicensedSeats", licensed),
                        FormatSeatCount("License.Status.ActivatedSeats", activated),
                        FormatSeatCount("License.Status.AvailableSeats", available),
                        string.Format(AppResources.Get("License.Status.LastChecked"), state.LastCheckedAtUtc.Value.ToLocalTime().ToString("g")));
                }

                break;

            case LicenseStatusDisplayKind.TrialDetailed:
                // Both dates are dereferenced with !, so they must be set whenever the resolver
                // returns TrialDetailed; a null Value would throw InvalidOperationException.
                var trialEnds = state.TrialExpiresAtUtc!.Value.ToLocalTime().ToString("d");
                var lastChecked = state.LastCheckedAtUtc!.Value.ToLocalTime().ToString("g");
                statusDisplay = string.Format(AppResources.Get("License.Status.TrialDetailed"), trialEnds, lastChecked);
                break;

            case LicenseStatusDisplayKind.MachineIdentityUnavailable:
                statusDisplay = AppResources.Get("License.Status.MachineIdentityUnavailable");
                break;

            case LicenseStatusDisplayKind.TransferredToAnotherPc:
                statusDisplay = AppResources.Get("License.Status.TransferredDetailed");
                break;

            default:
                // Other kinds use the resolver's resource key, falling back to the generic
                // unknown-status text when it gives none.
                statusDisplay = AppResources.Get(resolution.ResourceKey ?? "License.Status.UnknownDetailed");
                break;
        }

        LicenseSectionTextBlock.Text = AppResources.Get("Settings.Section.License");
        LicenseStatusTextBlock.Text = $"{thisPcLine}\n{supportLine}\n{statusDisplay}";
        UpdateLicenseEmail(state.LicenseEmail);
        // The pending status affects the button label only when the resolver chose the
        // pending-purchase display; otherwise the mapper gets null and labels the button from the
        // license state alone.
        var pendingStatus = resolution.Kind == LicenseStatusDisplayKind.PendingPurchase
            ? resolution.PendingStatus
            : null;
        var buttonActions = PurchaseSessionStatusMapper.Map(pendingStatus, state.State);
        PurchaseButton.Content = AppResources.Get(buttonActions.ActionKey);
    }

    /// <summary>
    /// Chooses a plural form by count: 1 uses the ".One" key, and every other count, including 0,
    /// uses ".Other"; for example, 3 licensed seats reads License.Status.LicensedSeats.Other.
    /// </summary>
    private static string FormatSeatCount(string keyPrefix, int count)
    {
        var key = keyPrefix + (count == 1 ? ".One" : ".Other");
        return string.Format(AppResources.Get(key), count);
    }

    /// <summary>
    /// The inlines are cleared on every call so repeated updates do not stack links. A blank email
    /// hides the whole line.
    /// </summary>
    private void UpdateLicenseEmail(string? email)
    {
        LicenseEmailTextBlock.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(email))
        {
            LicenseEmailTextBlock.Visibility = Visibility.Collapsed;
            return;
        }

        LicenseEmailTextBlock.Inlines.Add(new Run(AppResources.Get("License.Status.Email") + " "));
        var hyperlink = new Hyperlink(new Run(email)) { NavigateUri = new Uri("mailto:" + email) };
        // Opens the mailto link through the shell. Launch failures are ignored, and the event is
        // always marked handled.
        hyperlink.RequestNavigate += (_, args) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(args.Uri.AbsoluteUri)
                    { UseShellExecute = true });
            }
            catch
            {
            }

            args.Handled = true;
        };
        LicenseEmailTextBlock.Inlines.Add(hyperlink);
        LicenseEmailTextBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Writes only two diagnostic events: a paid license whose pending purchase the resolver
    /// ignored (this returns early), and a pending purchase shown on top of a paid license.
    /// </summary>
    private void LogLicenseDisplayResolution(LicenseRuntimeState state, LicenseStatusDisplayResolution resolution)
    {
        if (state.State == LicenseState.PaidActive
            && state.PendingPurchase != null
            && resolution.Kind == LicenseStatusDisplayKind.PaidDetailed)
        {
            _logger.LogInformation("license_ui_paid_active_with_pending_ignored");
            return;
        }

        if (state.State == LicenseState.PaidActive
            && resolution.Kind == LicenseStatusDisplayKind.PendingPurchase)
        {
            _logger.LogInformation("license_ui_pending_add_seats_visible");
        }
    }

    /// <summary>
    /// While editing, re-reads the store on activation so the status and countdown text are current
    /// when the window regains focus.
    /// </summary>
    private void OnActivated(object? sender, EventArgs e)
    {
        if (_editSessionActive)
            RefreshScheduledFromUiStore(_uiStore.Current);
    }

    /// <summary>
    /// Renders the snapshot carried by the event rather than reading the store again, after
    /// marshalling to the UI thread.
    /// </summary>
    private void OnUiStateChanged(object? sender, ApplicationUiSnapshot snapshot)
    {
        Dispatcher.InvokeAsync(() => RefreshScheduledFromUiStore(snapshot));
    }

    /// <summary>
    /// A close proceeds only when AllowRealClose was called or while OK is hiding the window. Every
    /// other close is cancelled and turned into a deferred discard-and-hide.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowRealClose)
            return;

        if (_committingOk)
            return;

        e.Cancel = true;

        // Only the request that moves the flag from 0 to 1 queues a hide; later requests just
        // cancel while that one is pending.
        if (Interlocked.CompareExchange(ref _hidePending, 1, 0) != 0)
            return;

        // Queued at Background priority, so the discard and Hide run after the Closing handler has
        // returned.
        var priorityResult = Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            (Action)DiscardDraftAndHide);

        // If the queued operation was aborted, the flag is reset so that a later close can queue a
        // new hide.
        if (priorityResult.Status == System.Windows.Threading.DispatcherOperationStatus.Aborted)
        {
            Interlocked.Exchange(ref _hidePending, 0);
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        TryCommitAndHide();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DiscardDraftAndHide();
    }

    /// <summary>
    /// With no draft this does nothing. On success the window hides; on either failure it stays
    /// open, shows the error and re-renders.
    /// </summary>
    private void TryCommitAndHide()
    {
        if (_draft == null)
            return;

        var result = _commitCoordinator.TryCommit(_draft);
        switch (result.Outcome)
        {
            case SettingsCommitOutcome.Succeeded:
                // Sync every mutable field of the draft from the authoritative committed
                // snapshot before any prompt, restart attempt, or close/session cleanup.
                if (result.CommittedBaseline is { } commitBaseline)
                {
                    _draft.ResetToBaseline(commitBaseline);
                    _lastAppliedConfiguredLanguage = commitBaseline.Language;
                }

                // Runs after the draft was reset to the committed baseline, so it reads the
                // committed language. It can show the restart dialog before the window hides.
                HandleLanguagePostCommit();
                EndEditSession();
                _committingOk = true;
                // The finally block clears _committingOk even if Hide throws, so later closes are
                // intercepted again.
                try
                {
                    Hide();
                }
                finally
                {
                    _committingOk = false;
                }
                break;

            case SettingsCommitOutcome.SnapshotSideEffectFailed:
                // A partial baseline is applied to the draft so the controls show what was
                // actually committed before the error.
                if (result.CommittedBaseline is { } partialBaseline)
                    _draft.ResetToBaseline(partialBaseline);
                ShowApplyError(result.ErrorMessage);
                RefreshUiFromDraft();
                return;

            default:
                // The draft is left as edited, so the user can correct it and press OK again.
                ShowApplyError(result.ErrorMessage);
                RefreshUiFromDraft();
                break;
        }
    }

    /// <summary>
    /// If the requested language resolves to the same effective language the session started with,
    /// it is committed with no prompt and the pending marker is cleared. Otherwise the pending
    /// marker is set, and the language is either committed silently or taken through the restart
    /// prompt.
    /// </summary>
    private void HandleLanguagePostCommit()
    {
        if (_draft == null)
            return;

        var requested = _draft.Language;
        var newEffective = LanguageSettingsUi.ResolvePendingEffective(requested);

        if (newEffective == LanguageSessionState.EffectiveLanguageAtStartup)
        {
            CommitConfiguredLanguage(requested, clearDismissed: true);
            LanguageSessionState.PendingConfiguredLanguage = null;
            return;
        }

        LanguageSessionState.PendingConfiguredLanguage = requested;

        if (!LanguageRestartPromptState.ShouldShowRestartPrompt(requested, newEffective))
        {
            CommitConfiguredLanguage(requested);
            return;
        }

        PromptLanguageRestart(requested, newEffective);
    }

    /// <summary>
    /// A null or empty message is replaced with the generic apply-failed text.
    /// </summary>
    private static void ShowApplyError(string? message)
    {
        if (string.IsNullOrEmpty(message))
            message = AppResources.Get("Settings.Error.ApplyFailed");
        MessageBox.Show(
            message,
            AppResources.Get("Product.Name"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void DiscardDraftAndHide()
    {
        // Never reload/hide settings once dispatcher shutdown has begun.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            // The pending flag is still cleared on this early exit so the guard in OnClosing does
            // not stay stuck at 1.
            Interlocked.Exchange(ref _hidePending, 0);
            return;
        }

        // Reload the committed snapshot, discard draft mutations and re-render controls.
        if (_draft != null)
        {
            // Reads the autostart snapshot without diagnostics, unlike BeginEditSession.
            _draft = _draftLoader.LoadCommitted();
            _lastNotificationMutationError = null;
            _lastLanguageMutationError = null;
            _autostartSnapshot = _autostartManager.ReadSnapshot();
            RefreshUiFromDraft();
        }

        EndEditSession();
        Hide();
        // Cleared last, after Hide, so a close request during the discard cannot queue a second
        // hide.
        Interlocked.Exchange(ref _hidePending, 0);
    }

    private void PurchaseButton_Click(object? sender, RoutedEventArgs e)
    {
        _openPurchaseWindow?.Invoke();
    }

    private void ActivateLicenseButton_Click(object? sender, RoutedEventArgs e)
    {
        _openActivateLicenseWindow?.Invoke();
    }

    /// <summary>
    /// An indeterminate checkbox counts as false. The whole UI is re-rendered because the restore
    /// checkbox's enabled state depends on the autostart value in the draft.
    /// </summary>
    private void AutostartCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressAutostartCheckbox || _draft == null)
            return;

        _draft.AutostartEnabled = AutostartCheckBox.IsChecked ?? false;
        RefreshUiFromDraft();
    }

    /// <summary>
    /// Only the draft changes here; nothing is written to storage until OK.
    /// </summary>
    private void RestoreCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressRestoreCheckbox || _draft == null)
            return;

        _draft.RestoreEnabled = RestoreCheckBox.IsChecked ?? false;
        RefreshUiFromDraft();
    }

    private void NotifyTimerExpiredCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressNotifyTimerCheckbox || _draft == null)
            return;

        _draft.NotifyTimerExpired = NotifyTimerExpiredCheckBox.IsChecked ?? false;
        RefreshUiFromDraft();
    }

    private void ShowScheduledPcActionWarningCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressShowScheduledWarningCheckbox || _draft == null)
            return;

        _draft.ShowScheduledPcActionWarning = ShowScheduledPcActionWarningCheckBox.IsChecked ?? false;
        RefreshUiFromDraft();
    }

    private void ScheduledAutoEnableCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_suppressScheduledAutoEnableCheckbox || _draft == null)
            return;

        _draft.ScheduledAutoEnable = ScheduledAutoEnableCheckBox.IsChecked ?? false;
        RefreshUiFromDraft();
    }

    /// <summary>
    /// Clears the previous language error so a stale message disappears once a new choice is made.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLanguageCombo || _draft == null)
            return;

        _draft.Language = LanguageSettingsUi.ResolveComboSelection(LanguageComboBox.SelectedItem);
        _lastLanguageMutationError = null;
        RefreshUiFromDraft();
    }

    /// <summary>
    /// Acts only on an Armed action, passing its id, generation and state as read from the store at
    /// click time.
    /// </summary>
    private void ScheduledCancelButton_Click(object sender, RoutedEventArgs e)
    {
        var s = _uiStore.Current.ScheduledPcAction;
        if (s.State != ScheduledPcActionState.Armed)
            return;

        _orchestrator.CancelScheduled(s.ActionId, s.Generation, ScheduledPcActionState.Armed);
    }

    /// <summary>
    /// Execute applies only to a Missed action; other states are ignored.
    /// </summary>
    private void ScheduledExecuteButton_Click(object sender, RoutedEventArgs e)
    {
        var s = _uiStore.Current.ScheduledPcAction;
        if (s.State != ScheduledPcActionState.Missed)
            return;

        _orchestrator.ConfirmMissedExecute(s.ActionId, s.Generation, ScheduledPcActionState.Missed);
    }

    /// <summary>
    /// Dismiss routes by state: Missed and Error use separate orchestrator calls, and any other
    /// state does nothing.
    /// </summary>
    private void ScheduledDismissButton_Click(object sender, RoutedEventArgs e)
    {
        var s = _uiStore.Current.ScheduledPcAction;
        if (s.State == ScheduledPcActionState.Missed)
        {
            _orchestrator.DismissMissed(s.ActionId, s.Generation, ScheduledPcActionState.Missed);
            return;
        }

        if (s.State == ScheduledPcActionState.Error)
        {
            _orchestrator.DismissError(s.ActionId, s.Generation, ScheduledPcActionState.Error);
        }
    }

    /// <summary>
    /// Records the language as trusted for the session and as the last applied value;
    /// clearDismissed also forgets earlier dismissals.
    /// </summary>
    private void CommitConfiguredLanguage(UiLanguagePreference requested, bool clearDismissed = false)
    {
        LanguageSessionState.MarkTrustedConfigured(requested);
        _lastAppliedConfiguredLanguage = requested;
        if (clearDismissed)
            LanguageRestartPromptState.ClearDismissed();
    }

    /// <summary>
    /// Shows the dialog repeatedly until the user declines, the restart starts, or an unrecognised
    /// outcome arrives. Any result other than RestartNow, including simply closing the dialog,
    /// counts as a dismissal.
    /// </summary>
    private void PromptLanguageRestart(UiLanguagePreference requested, EffectiveUiLanguage newEffective)
    {
        while (true)
        {
            var dialog = new LanguageRestartDialog { Owner = this };
            dialog.ShowDialog();

            if (dialog.Result != LanguageRestartDialogResult.RestartNow)
            {
                // Dismiss is a valid committed Settings OK result: dismissed-for-pair
                // state is separate from restart-needed and does not suppress future Settings OK prompts.
                LanguageRestartPromptState.MarkDismissed(requested);
                CommitConfiguredLanguage(requested);
                RefreshUiFromDraft();
                return;
            }

            // Restart Now: commit Settings first (durable prerequisite), then hand off.
            CommitConfiguredLanguage(requested);

            // Only Started leaves the window to the restarted process. The two failure outcomes
            // show an error and loop back to the dialog.
            var outcome = _languageRestartService.TryRestartNow();
            switch (outcome)
            {
                case LanguageRestartAttemptOutcome.Started:
                    return;
                case LanguageRestartAttemptOutcome.SnapshotWriteFailed:
                    MessageBox.Show(
                        AppResources.Get("LanguageRestart.Error.SnapshotWriteFailed"),
                        AppResources.Get("Product.Name"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Settings OK committed durable settings at Restart Now and cannot roll
                    // them back; mark the committed language as restart-retry-pending so the
                    // session can still try Restart Again when the committed differs from
                    // the current effective session language.
                    LanguageRestartPromptState.MarkRestartRetryPending(requested);
                    LanguageRestartPromptState.ClearDismissed();
                    RefreshUiFromDraft();
                    continue;
                case LanguageRestartAttemptOutcome.ProcessStartFailed:
                    MessageBox.Show(
                        AppResources.Get("LanguageRestart.Error.ProcessStartFailed"),
                        AppResources.Get("Product.Name"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Settings OK committed durable settings at Restart Now and cannot roll
                    // them back; mark the committed language as restart-retry-pending so the
                    // session can still try Restart Again when the committed differs from
                    // the current effective session language.
                    LanguageRestartPromptState.MarkRestartRetryPending(requested);
                    LanguageRestartPromptState.ClearDismissed();
                    RefreshUiFromDraft();
                    continue;
                // Any other outcome ends the prompt after a re-render, without marking a retry.
                default:
                    RefreshUiFromDraft();
                    return;
            }
        }
    }

    /// <summary>
    /// The autostart controls are rendered before restore, because restore's enabled state uses the
    /// draft autostart value and the same snapshot. The scheduled section is rendered last from the
    /// store.
    /// </summary>
    private void RefreshUiFromDraft()
    {
        if (_draft == null)
            return;
        _autostartSnapshot ??= _autostartManager.ReadSnapshot();
        ApplyAutostartUiFromDraft(_autostartSnapshot);
        RefreshRestoreFromDraft(_autostartSnapshot);
        RefreshNotificationFromDraft();
        RefreshLanguageFromDraft();
        RefreshScheduledFromUiStore(_uiStore.Current);
    }

    private void ApplyAutostartUiFromDraft(AutostartSnapshot snapshot)
    {
        _suppressAutostartCheckbox = true;
        // When the draft holds no autostart value, the checkbox shows the registry snapshot
        // instead; enabled-ness always comes from the snapshot.
        if (_draft!.AutostartEnabled is { } draftAutostart)
            AutostartCheckBox.IsChecked = draftAutostart;
        else
            AutostartCheckBox.IsChecked = AutostartSettingsUi.IsCheckboxChecked(snapshot);
        AutostartCheckBox.IsEnabled = AutostartSettingsUi.IsCheckboxEnabled(snapshot);
        _suppressAutostartCheckbox = false;
    }

    private void RefreshRestoreFromDraft(AutostartSnapshot autostartSnapshot)
    {
        // A null draft value counts as unchecked here, even though the autostart checkbox itself
        // falls back to the snapshot in that case.
        var autostartChecked = _draft!.AutostartEnabled ?? false;
        var restoreFileResult = _restoreSettingsStore.ReadRestoreAfterWindowsStart();

        _suppressRestoreCheckbox = true;
        RestoreCheckBox.IsChecked = _draft.RestoreEnabled;
        RestoreCheckBox.IsEnabled = RestoreSettingsUi.IsCheckboxEnabled(
            autostartChecked,
            autostartSnapshot,
            restoreFileResult);
        _suppressRestoreCheckbox = false;

        var autostartMessage = AutostartSettingsUi.GetInlineMessage(autostartSnapshot);
        // The restore-specific message takes priority, and the autostart message is shown only
        // when the restore message is null.
        var restoreMessage = RestoreSettingsUi.GetInlineMessage(
            autostartSnapshot,
            restoreFileResult)
            ?? autostartMessage;
        SetInlineMessage(InlineMessageTextBlock, restoreMessage);
    }

    private void RefreshNotificationFromDraft()
    {
        // The stored values are read only to build the inline message; the checkbox states come
        // from the draft.
        var notifyResult = _restoreSettingsStore.ReadNotifyOnTimerExpired();
        var warningResult = _restoreSettingsStore.ReadShowScheduledPcActionWarning();

        _suppressNotifyTimerCheckbox = true;
        NotifyTimerExpiredCheckBox.IsChecked = _draft!.NotifyTimerExpired;
        NotifyTimerExpiredCheckBox.IsEnabled = NotificationSettingsUi.IsCheckboxEnabled();
        _suppressNotifyTimerCheckbox = false;

        _suppressShowScheduledWarningCheckbox = true;
        ShowScheduledPcActionWarningCheckBox.IsChecked = _draft!.ShowScheduledPcActionWarning;
        ShowScheduledPcActionWarningCheckBox.IsEnabled = NotificationSettingsUi.IsCheckboxEnabled();
        _suppressShowScheduledWarningCheckbox = false;

        var message = NotificationSettingsUi.BuildInlineMessage(
            _lastNotificationMutationError,
            notifyResult,
            warningResult);
        SetInlineMessage(NotificationInlineMessageTextBlock, message);
    }

    private void RefreshLanguageFromDraft()
    {
        // The stored language result feeds only the inline message; the selection comes from the
        // draft.
        var langResult = _restoreSettingsStore.ReadUiLanguage();

        _suppressLanguageCombo = true;
        SelectLanguageComboItem(_draft!.Language);
        _suppressLanguageCombo = false;

        var message = LanguageSettingsUi.BuildInlineMessage(
            _lastLanguageMutationError,
            langResult);
        SetInlineMessage(LanguageInlineMessageTextBlock, message);
    }

    /// <summary>
    /// A single "now" is used for both the status and the countdown so the two lines agree.
    /// </summary>
    private void RefreshScheduledFromUiStore(ApplicationUiSnapshot snapshot)
    {
        var now = _timeProvider.GetUtcNow();
        var sched = snapshot.ScheduledPcAction;
        var pref = snapshot.Preference;
        var controlsDisabled = ScheduledPcActionSettingsUi.AreControlsDisabled(sched);

        ScheduledStatusTextBlock.Text = ScheduledPcActionSettingsUi.ResolveStatusText(sched, now);
        var countdown = ScheduledPcActionSettingsUi.ResolveCountdownText(sched, now);
        // A null or empty countdown collapses its text block so it takes no space.
        if (string.IsNullOrEmpty(countdown))
        {
            ScheduledCountdownTextBlock.Text = string.Empty;
            ScheduledCountdownTextBlock.Visibility = Visibility.Collapsed;
        }
        else
        {
            ScheduledCountdownTextBlock.Text = countdown;
            ScheduledCountdownTextBlock.Visibility = Visibility.Visible;
        }

        _suppressScheduledAutoEnableCheckbox = true;
        // During an edit session, the checkbox can be used only when the preference was read
        // successfully, no write is pending and the action is not Triggering. Outside a session,
        // it mirrors the store's preference.
        if (_editSessionActive && _draft != null)
        {
            // Keep the pending edit; do not revert from store refresh.
            ScheduledAutoEnableCheckBox.IsChecked = _draft.ScheduledAutoEnable;
            ScheduledAutoEnableCheckBox.IsEnabled =
                pref.ReadOutcome == PreferenceReadOutcome.Ok
                && pref.MutationState != PreferenceMutationState.PendingWrite
                && sched.State != ScheduledPcActionState.Triggering;
        }
        else
        {
            ScheduledAutoEnableCheckBox.IsChecked = ScheduledPcActionSettingsUi.IsAutoEnableChecked(pref);
            ScheduledAutoEnableCheckBox.IsEnabled = ScheduledPcActionSettingsUi.IsAutoEnableEnabled(pref, sched);
        }
        _suppressScheduledAutoEnableCheckbox = false;

        // Each button's visibility follows the action state, and all three are disabled together
        // when the helper reports disabled controls.
        var cancelVisible = ScheduledPcActionSettingsUi.IsCancelVisible(sched);
        ScheduledCancelButton.Visibility = cancelVisible ? Visibility.Visible : Visibility.Collapsed;
        ScheduledCancelButton.IsEnabled = !controlsDisabled;

        var execVisible = ScheduledPcActionSettingsUi.IsExecuteVisible(sched);
        ScheduledExecuteButton.Visibility = execVisible ? Visibility.Visible : Visibility.Collapsed;
        ScheduledExecuteButton.IsEnabled = !controlsDisabled;

        var dismissVisible = ScheduledPcActionSettingsUi.IsDismissVisible(sched);
        ScheduledDismissButton.Visibility = dismissVisible ? Visibility.Visible : Visibility.Collapsed;
        ScheduledDismissButton.IsEnabled = !controlsDisabled;

        var scheduledError = ScheduledPcActionSettingsUi.BuildInlineMessage(pref);
        SetInlineMessage(ScheduledInlineMessageTextBlock, scheduledError);
    }

    /// <summary>
    /// A null or empty message clears the block and collapses it, and any other text makes it
    /// visible.
    /// </summary>
    private static void SetInlineMessage(TextBlock block, string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            block.Text = string.Empty;
            block.Visibility = Visibility.Collapsed;
            return;
        }

        block.Text = message;
        block.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Selects the first item with a matching preference; if none matches, it falls back to index
    /// 0, which InitializeLanguageComboItems fills with System.
    /// </summary>
    private void SelectLanguageComboItem(UiLanguagePreference preference)
    {
        foreach (LanguageComboItem item in LanguageComboBox.Items)
        {
            if (item.Preference != preference)
                continue;

            LanguageComboBox.SelectedItem = item;
            return;
        }

        LanguageComboBox.SelectedIndex = 0;
    }
}
