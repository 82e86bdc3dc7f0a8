/*
 * Walks a buyer through choosing a plan, entering an email with legal consent, confirming that
 * email, optionally proving ownership with a one-time code, and then following a payment session
 * until the license reports PaidActive. Each Show method makes one of five panels visible,
 * collapses the other four, sets the window width, and sets or clears _inPaymentContext. Session
 * and license events from the coordinator and supervisor are marshalled onto the window's
 * dispatcher and routed through PurchaseWindowFlowState and ApplySessionUi to pick a screen. The
 * constructor subscribes to those events and Loaded starts the first license check. OnClosed
 * removes the subscriptions, stops polling and tells the caller whether the confirmation panel was
 * ever shown.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.License;

public partial class PurchaseWindow : Window
{
    /// <summary>
    /// Widths applied by the Show methods: plan selection, email confirmation and code entry use
    /// 480, the shared status panel widens to 540, and the confirmation panel narrows to 360.
    /// </summary>
    private const double DefaultWindowWidth = 480;
    private const double SharedStateWindowWidth = 540;
    private const double ConfirmedWindowWidth = 360;

    /// <summary>
    /// The window never caches the session itself: it reads CurrentSession from the coordinator
    /// each time, and it also starts and stops polling and runs the ownership challenge through it.
    /// </summary>
    private readonly PurchaseFlowCoordinator _coordinator;
    /// <summary>
    /// Source of the license state through Current and StateChanged, and of the detailed license
    /// check used at startup and by Check again.
    /// </summary>
    private readonly LicenseSupervisor _supervisor;
    /// <summary>
    /// Invoked once from OnClosed with _paymentConfirmedShown.
    /// </summary>
    private readonly Action<bool> _onClosed;

    /// <summary>
    /// Plan and email captured by a successful Buy click; the Continue handler and the Back button
    /// of the code panel read them, so they outlive switches between panels.
    /// </summary>
    private string? _pendingEmail;
    private PurchasePlan? _pendingPlan;
    /// <summary>
    /// Acceptance id plus the email and plan code it was created for. Any edit to the email text or
    /// change of plan clears all three, so an id is only reused for the exact pair it was issued
    /// for.
    /// </summary>
    private string? _legalAcceptanceId;
    private string? _legalAcceptanceEmail;
    private string? _legalAcceptancePlanCode;

    /// <summary>
    /// Set by ShowState and cleared by every other Show method, by TryClearPendingAfterPaidActive
    /// and by Start new payment. Session updates other than PaidActive and LicenseKeySent redraw
    /// the window only while it is set.
    /// </summary>
    private bool _inPaymentContext;
    /// <summary>
    /// Raised only for the length of the TryShowPaymentConfirmed call made from a PaidActive
    /// session update, so the flow-state rule can tell that call apart from the others.
    /// </summary>
    private bool _justReceivedPaidActive;
    /// <summary>
    /// Latched true by ShowConfirmed and never reset.
    /// </summary>
    private bool _paymentConfirmedShown;

    public PurchaseWindow(
        PurchaseFlowCoordinator coordinator,
        LicenseSupervisor supervisor,
        Action<bool> onClosed)
    {
        // The named controls used below exist only after InitializeComponent has run, so it must
        // come first.
        InitializeComponent();
        _coordinator = coordinator;
        _supervisor = supervisor;
        _onClosed = onClosed;

        // Three fixed plans, each paired with localized device-count and price text. Index 0 is
        // preselected, so only a valid email and the consent box stand between the user and an
        // enabled Buy button.
        PlanListBox.ItemsSource = new[]
        {
            new PurchasePlanViewModel(PurchasePlans.Pc1, AppResources.Get("Purchase.Plan.Pc1"),
                AppResources.Get("Purchase.Plan.Personal.Price")),
            new PurchasePlanViewModel(PurchasePlans.Pc3, AppResources.Get("Purchase.Plan.Pc3"),
                AppResources.Get("Purchase.Plan.Home.Price")),
            new PurchasePlanViewModel(PurchasePlans.Pc5, AppResources.Get("Purchase.Plan.Pc5"),
                AppResources.Get("Purchase.Plan.Pro.Price")),
        };
        PlanListBox.SelectedIndex = 0;
        ApplyLocalizedStaticText();
        UpdateBuyButtonState();

        // Every handler attached here is detached in OnClosed; keep the two lists in step when
        // adding events.
        _supervisor.StateChanged += Supervisor_StateChanged;
        _coordinator.SessionUpdated += Coordinator_SessionUpdated;
        OwnerOtpInputPanel.ApplyOtpMode(OtpInputMode.PurchaseOwner);
        OwnerOtpInputPanel.BackRequested += OwnerOtpInputPanel_BackRequested;
        OwnerOtpInputPanel.ConfirmRequested += OwnerOtpInputPanel_ConfirmRequested;

        // The first server check starts only once the window has loaded, and the loading overlay
        // covers the panels until it finishes.
        Loaded += async (_, _) => await InitializeStateAsync();
    }

    /// <summary>
    /// Handled on the dispatcher. PaidActive tries to show confirmation with the just-received flag
    /// raised. LicenseKeySent always redraws, even outside a payment context. Any other non-null
    /// status redraws only while the status panel is in charge, so a background update never pulls
    /// the user off plan selection, email confirmation or code entry. A null session is ignored.
    /// </summary>
    private void Coordinator_SessionUpdated(object? sender, PendingPurchaseSession? session)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (session?.Status == PurchaseSessionStatus.PaidActive)
            {
                _justReceivedPaidActive = true;
                TryShowPaymentConfirmed();
                _justReceivedPaidActive = false;
                return;
            }

            if (session?.Status == PurchaseSessionStatus.LicenseKeySent)
            {
                ApplySessionUi(session);
                return;
            }

            if (session is not null && _inPaymentContext)
                ApplySessionUi(session);
        });
    }

    /// <summary>
    /// Only the switch to PaidActive matters here. Confirmation still goes through the flow-state
    /// rule, so a paid license alone does not guarantee that the panel changes.
    /// </summary>
    private void Supervisor_StateChanged(object? sender, LicenseRuntimeState state)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (state.State == LicenseState.PaidActive)
                TryShowPaymentConfirmed();
        });
    }

    /// <summary>
    /// Panels are checked in this order and the first visible one wins. The owner-code panel has no
    /// value of its own, so while it is showing this reports PlanSelection.
    /// </summary>
    private PurchaseWindowPanel GetVisiblePanel()
    {
        if (PaymentConfirmedPanel.Visibility == Visibility.Visible)
            return PurchaseWindowPanel.PaymentConfirmed;
        if (SharedStatePanel.Visibility == Visibility.Visible)
            return PurchaseWindowPanel.SharedState;
        if (EmailConfirmPanel.Visibility == Visibility.Visible)
            return PurchaseWindowPanel.EmailConfirm;
        return PurchaseWindowPanel.PlanSelection;
    }

    /// <summary>
    /// The decision rests with PurchaseWindowFlowState, which gets the live license state, the
    /// current session, the visible panel and both flags. When it agrees, the confirmation panel is
    /// shown first and the pending session is then cleared, but only if the license is already
    /// paid.
    /// </summary>
    private void TryShowPaymentConfirmed()
    {
        if (!PurchaseWindowFlowState.ShouldShowPaymentConfirmed(
                _supervisor.Current.State,
                _coordinator.CurrentSession,
                GetVisiblePanel(),
                _inPaymentContext,
                _justReceivedPaidActive))
            return;

        ShowConfirmed();
        TryClearPendingAfterPaidActive();
    }

    /// <summary>
    /// Nothing is cleared unless the supervisor already reports PaidActive, so a session that is
    /// marked paid ahead of the license stays pending for later checks. Dropping the payment
    /// context also stops later session updates from redrawing the status panel.
    /// </summary>
    private void TryClearPendingAfterPaidActive()
    {
        if (_supervisor.Current.State != LicenseState.PaidActive)
            return;

        _coordinator.TryClearPendingPurchaseSession();
        _inPaymentContext = false;
    }

    /// <summary>
    /// Every visible string comes from an AppResources key; the window title and the heading share
    /// one key.
    /// </summary>
    private void ApplyLocalizedStaticText()
    {
        Title = AppResources.Get("Purchase.Window.Title");
        TitleTextBlock.Text = AppResources.Get("Purchase.Window.Title");
        ChoosePlanTextBlock.Text = AppResources.Get("Purchase.Plan.Choose");
        PaymentMethodLabelTextBlock.Text = AppResources.Get("Purchase.PaymentMethod.Label");
        BankCardRadioButton.Content = AppResources.Get("Purchase.PaymentMethod.BankCard");
        SbpRadioButton.Content = AppResources.Get("Purchase.PaymentMethod.Sbp");
        EmailLabelTextBlock.Text = AppResources.Get("Purchase.Email.Label");
        EmailDisclaimerTextBlock.Text = AppResources.Get("Purchase.Message.EmailDisclaimer");
        PersonalDataConsentRun.Text = AppResources.Get("Purchase.Legal.PersonalDataConsent");
        RefundLicenseRevocationTermsRun.Text = AppResources.Get("Purchase.Legal.RefundLicenseRevocationTerms");
        LegalConsentTextBlock.Text = AppResources.Get("Purchase.Legal.ConsentCheckbox");
        BuyButton.Content = AppResources.Get("Purchase.Button.Buy");
        OwnerOtpTitleTextBlock.Text = AppResources.Get("Purchase.Owner.Title");
        OwnerOtpResendButton.Content = AppResources.Get("Purchase.Owner.ResendCode");
        EmailConfirmPlanLabelTextBlock.Text = AppResources.Get("Purchase.EmailConfirm.PlanLabel");
        EmailConfirmTitleTextBlock.Text = AppResources.Get("Purchase.EmailConfirm.Title");
        EmailConfirmMessageTextBlock.Text = AppResources.Get("Purchase.EmailConfirm.Message");
        EmailConfirmEditButton.Content = AppResources.Get("Purchase.EmailConfirm.Edit");
        EmailConfirmContinueButton.Content = AppResources.Get("Purchase.EmailConfirm.Continue");
        StateCheckStatusButton.Content = AppResources.Get("Purchase.Button.CheckAgain");
        StateStartNewPaymentButton.Content = AppResources.Get("Purchase.Button.StartNewPayment");
        StateCloseButton.Content = AppResources.Get("Purchase.Button.Close");
        ConfirmedTitleTextBlock.Text = AppResources.Get("Purchase.Status.LicenseActivated");
        ConfirmedDescriptionTextBlock.Text =
            AppResources.Get("Purchase.Status.LicenseActivatedText");
        DoneButton.Content = AppResources.Get("Purchase.Button.Done");
        LoadingTextBlock.Text = AppResources.Get("Purchase.Message.ServerChecking");
    }

    /// <summary>
    /// Shows the overlay and checks the license with a 20-second limit. A reported error becomes a
    /// server or network status screen. Otherwise the method shows confirmation, shows plan
    /// selection, or falls through to the stored session.
    /// </summary>
    private async System.Threading.Tasks.Task InitializeStateAsync()
    {
        SetLoading(true, AppResources.Get("Purchase.Status.CheckingLicense"));
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            var (licenseState, error) = await _supervisor.CheckLicenseDetailedAsync(cts.Token);
            if (error is not null)
            {
                // Only an HttpRequestException that carries a status code of 500 or above counts
                // as a server error. For example, a 503 shows the server error screen, while a 404
                // or an error with no status code shows the network error screen.
                if (error is HttpRequestException httpEx && httpEx.StatusCode is not null
                    && (int)httpEx.StatusCode >= 500)
                {
                    ShowState(AppResources.Get("Purchase.Reason.ServerError.Title"),
                        AppResources.Get("Purchase.Reason.ServerError.Desc"));
                    return;
                }

                ShowState(AppResources.Get("Purchase.Reason.NetworkError.Title"),
                    AppResources.Get("Purchase.Reason.NetworkError.Desc"));
                return;
            }

            // Uses the state returned by this check rather than _supervisor.Current, and passes
            // false for the just-received flag.
            if (PurchaseWindowFlowState.ShouldShowPaymentConfirmed(
                    licenseState.State,
                    _coordinator.CurrentSession,
                    GetVisiblePanel(),
                    _inPaymentContext,
                    justReceivedPaidActive: false))
            {
                ShowConfirmed();
                TryClearPendingAfterPaidActive();
                return;
            }

            // The flow-state rule decides from the license state and the session whether a fresh
            // plan selection is the right first screen.
            if (PurchaseWindowFlowState.ShouldShowPlanSelectionOnOpen(licenseState.State, _coordinator.CurrentSession))
            {
                ShowPlanSelection();
                return;
            }
        }
        catch (Exception)
        {
            // ignore
        }
        finally
        {
            // Runs on every path, including the early returns above, so the overlay never outlives
            // this method.
            SetLoading(false);
        }

        // Reached only when neither rule matched or an exception was swallowed. The error screens
        // return earlier and never get here.
        EvaluatePendingSession();
    }

    /// <summary>
    /// With no session the user starts at plan selection; otherwise the session status picks the
    /// screen.
    /// </summary>
    private void EvaluatePendingSession()
    {
        var current = _coordinator.CurrentSession;
        if (current is null)
        {
            ShowPlanSelection();
            return;
        }

        ApplySessionUi(current);
    }

    /// <summary>
    /// Maps each session status to a screen, and any status not listed falls back to plan
    /// selection. Every branch except PaidActive and that fallback goes through ShowState, which
    /// puts the window into payment context.
    /// </summary>
    private void ApplySessionUi(PendingPurchaseSession current)
    {
        if (current.Status == PurchaseSessionStatus.PaidActive)
        {
            TryShowPaymentConfirmed();
            return;
        }

        if (current.Status == PurchaseSessionStatus.WaitingForPayment)
        {
            // The comparison is strict. With ExpiresAt ten minutes away the not-completed screen
            // shows; once now reaches ExpiresAt the timeout screen shows. Both offer a new
            // payment.
            if (DateTimeOffset.UtcNow < current.ExpiresAt)
            {
                ShowState(AppResources.Get("Purchase.Reason.NotCompleted.Title"),
                    AppResources.Get("Purchase.Reason.NotCompleted.Desc"), newPayment: true);
            }
            else
            {
                ShowState(AppResources.Get("Purchase.Reason.Timeout.Title"),
                    AppResources.Get("Purchase.Reason.Timeout.Desc"), newPayment: true);
            }

            return;
        }

        if (current.Status == PurchaseSessionStatus.CanceledOrTimeout)
        {
            ShowState(AppResources.Get("Purchase.Reason.Timeout.Title"),
                AppResources.Get("Purchase.Reason.Timeout.Desc"), newPayment: true);
            return;
        }

        // For LicenseKeySent, FulfillmentBlocked and Failed or Cancelled, the title, text and
        // button set come from PurchaseSessionDisplayResolver, and this method only forwards them.
        if (current.Status == PurchaseSessionStatus.LicenseKeySent)
        {
            var resolved = PurchaseSessionDisplayResolver.ResolveLicenseKeySent(current);
            ShowState(resolved.Title, resolved.Description, resolved.CheckAgain,
                resolved.NewPayment, resolved.Close);
            return;
        }

        // Payment is taken but the license is not settled yet. Check again and Close are offered,
        // and the new-payment button stays hidden.
        if (current.Status == PurchaseSessionStatus.PaymentReceivedAwaitingCanonical)
        {
            ShowState(
                AppResources.Get("License.Status.PurchasePaid"),
                AppResources.Get("License.Status.PurchasePaidDesc"),
                checkAgain: true,
                newPayment: false,
                close: true);
            return;
        }

        if (current.Status == PurchaseSessionStatus.FulfillmentBlocked)
        {
            var resolved = PurchaseSessionDisplayResolver.ResolveFulfillmentBlocked();
            ShowState(resolved.Title, resolved.Description, resolved.CheckAgain,
                resolved.NewPayment, resolved.Close);
            return;
        }

        if (current.Status is PurchaseSessionStatus.Failed or PurchaseSessionStatus.Cancelled)
        {
            var resolved = PurchaseSessionDisplayResolver.ResolveTerminalDecline(current);
            ShowState(resolved.Title, resolved.Description, resolved.CheckAgain,
                resolved.NewPayment, resolved.Close);
            return;
        }

        if (current.Status == PurchaseSessionStatus.Expired)
        {
            // The fallback to the window title applies only if Get returns null for the timeout
            // title.
            ShowState(
                AppResources.Get("Purchase.Reason.Timeout.Title") ??
                AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Status.Expired"),
                checkAgain: false, newPayment: true);
            return;
        }

        // Relies on the ShowState defaults: Check again and Close visible, no new payment.
        if (current.Status == PurchaseSessionStatus.WaitingForCapture)
        {
            ShowState(
                AppResources.Get("Purchase.Reason.NotCompleted.Title") ??
                AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Status.WaitingForCapture"));
            return;
        }

        ShowPlanSelection();
    }

    /// <summary>
    /// Validates the inputs, stores the plan and email, gets or reuses a legal acceptance, and then
    /// moves to email confirmation. No payment session is created at this step.
    /// </summary>
    private async void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedPlan = (PlanListBox.SelectedItem as PurchasePlanViewModel)?.Plan;
        // The trimmed email is what gets validated, stored and compared with the acceptance email.
        // ShouldEnableBuy also trims, so the button state and this check agree.
        var email = EmailTextBox.Text.Trim();
        if (selectedPlan is null)
            return;

        if (!PurchaseEmailValidator.IsValid(email))
        {
            ShowEmailError();
            return;
        }

        ClearEmailError();

        _pendingPlan = selectedPlan;
        _pendingEmail = email;

        // A new acceptance is requested unless the stored id is present and both the email and the
        // plan code match exactly. With an untouched form, going back with Edit and clicking Buy
        // again sends no second request.
        if (!HasReusableLegalAcceptance(email, selectedPlan.Code))
        {
            SetLoading(true, AppResources.Get("Purchase.Status.SavingLegalConsent"));
            using var legalCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            var acceptance = await _coordinator.CreateLegalAcceptanceAsync(selectedPlan.Code, email, legalCts.Token);
            SetLoading(false);
            // A blank id counts as failure. The window stays on plan selection, but _pendingPlan
            // and _pendingEmail have already been updated.
            if (string.IsNullOrWhiteSpace(acceptance.LegalAcceptanceId))
            {
                MessageBox.Show(AppResources.Get("Purchase.Error.LegalConsentFailed"),
                    AppResources.Get("Product.Name"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _legalAcceptanceId = acceptance.LegalAcceptanceId;
            _legalAcceptanceEmail = email;
            _legalAcceptancePlanCode = selectedPlan.Code;
        }

        ShowEmailConfirmation(email);
    }

    /// <summary>
    /// Creates the payment session from the stored plan, email, chosen method and acceptance id.
    /// The owner-code path re-enters here after a successful verification.
    /// </summary>
    private async void EmailConfirmContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns silently if any of the three inputs is missing.
        if (_pendingPlan is null || string.IsNullOrEmpty(_pendingEmail) ||
            string.IsNullOrEmpty(_legalAcceptanceId))
            return;

        // The stored email is checked again because this handler is also reached from the code
        // panel, not only from the Continue button.
        if (!PurchaseEmailValidator.IsValid(_pendingEmail))
        {
            ShowPlanSelection(focusEmail: true);
            ShowEmailError();
            return;
        }

        SetLoading(true, AppResources.Get("Purchase.Status.CreatingSession"));
        // Anything other than a checked bank-card option, whether unchecked or indeterminate, is
        // sent as "sbp".
        var paymentMethod = BankCardRadioButton.IsChecked == true ? "bank_card" : "sbp";

        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        var result = await _coordinator.CreateSessionAsync(_pendingPlan.Code, _pendingEmail, paymentMethod,
            _legalAcceptanceId, cts.Token);
        SetLoading(false);

        if (result.Session is not null)
        {
            // Polling starts with the session's expiry time. The status panel shows not-completed
            // until SessionUpdated delivers a newer status.
            _coordinator.StartPolling(result.Session.ExpiresAt);
            ShowState(AppResources.Get("Purchase.Reason.NotCompleted.Title"),
                AppResources.Get("Purchase.Reason.NotCompleted.Desc"), newPayment: true);
            return;
        }

        // Error codes are matched as exact strings, and each one gets its own status screen and
        // button set. OWNER_AUTH_REQUIRED starts the code challenge instead. An unknown or missing
        // code shows a message box and leaves email confirmation on screen.
        if (result.ErrorCode == "ACTIVE_LICENSE_EMAIL_MISMATCH")
        {
            ShowState(AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.ActiveLicenseEmailMismatch"),
                checkAgain: false, newPayment: true);
            return;
        }

        if (result.ErrorCode == "OWNER_AUTH_REQUIRED")
        {
            await StartOwnerChallengeAsync();
            return;
        }

        if (result.ErrorCode == "AMBIGUOUS_LICENSE_FOR_EMAIL")
        {
            ShowState(AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.AmbiguousLicenseForEmail"),
                checkAgain: false, newPayment: true);
            return;
        }

        // Device authentication and contract errors offer neither Check again nor a new payment,
        // only Close.
        if (result.ErrorCode == "DEVICE_AUTHENTICATION")
        {
            ShowState(AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.DeviceAuthentication"),
                checkAgain: false, newPayment: false);
            return;
        }

        if (result.ErrorCode == "PURCHASE_CONTRACT_ERROR")
        {
            ShowState(AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.Contract"),
                checkAgain: false, newPayment: false);
            return;
        }

        if (result.ErrorCode == "LICENSE_NOT_EXTENDABLE")
        {
            ShowState(AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.LicenseNotExtendable"),
                checkAgain: false, newPayment: true);
            return;
        }

        // Uses the ShowState defaults, so the user can check again or close.
        if (result.ErrorCode == "LICENSE_KEY_UNAVAILABLE")
        {
            ShowState(
                AppResources.Get("Purchase.Window.Title"),
                AppResources.Get("Purchase.Error.LicenseKeyUnavailable"));
            return;
        }

        if (result.ErrorCode == "OWNER_CHALLENGE_EXPIRED")
        {
            ShowState(AppResources.Get("Purchase.Owner.Title"),
                AppResources.Get("Purchase.Owner.ChallengeExpired"),
                checkAgain: false, newPayment: true);
            return;
        }

        MessageBox.Show(AppResources.Get("Purchase.Error.SessionFailed"),
            AppResources.Get("Product.Name"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// The stored legal acceptance survives this trip back unless the email or the plan is then
    /// changed.
    /// </summary>
    private void EmailConfirmEditButton_Click(object sender, RoutedEventArgs e)
    {
        ShowPlanSelection(focusEmail: true);
    }

    /// <summary>
    /// This asks the server to send a one-time code. Any outcome other than Started shows
    /// a dead-end state that offers a new payment instead of code entry. The resend button uses
    /// this path as well.
    /// </summary>
    private async System.Threading.Tasks.Task StartOwnerChallengeAsync()
    {
        SetLoading(true, AppResources.Get("Purchase.Owner.SendCode"));
        var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var result = await _coordinator.StartOwnershipAsync(cts.Token);
            SetLoading(false);
            if (result.Outcome != PurchaseOwnershipOutcome.Started)
            {
                ShowState(AppResources.Get("Purchase.Owner.Title"),
                    AppResources.Get("Purchase.Error.OwnerAuthRequired"),
                    checkAgain: false, newPayment: true);
                return;
            }

            // Clears the digits of any earlier attempt before the code panel appears.
            OwnerOtpInputPanel.ClearOtp();
            ShowOwnerOtp();
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Input is disabled for the duration of the call and enabled again afterwards. Any outcome
    /// other than Verified keeps the code panel up with an inline message: expiry gets its own text
    /// and everything else gets the generic error.
    /// </summary>
    private async void OwnerOtpInputPanel_ConfirmRequested(object? sender, EventArgs e)
    {
        OwnerOtpInputPanel.SetInputEnabled(false);
        SetLoading(true, AppResources.Get("Purchase.Owner.Verifying"));
        var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            var outcome = await _coordinator.VerifyOwnershipAsync(OwnerOtpInputPanel.OtpValue, cts.Token);
            SetLoading(false);
            OwnerOtpInputPanel.SetInputEnabled(true);
            if (outcome.Outcome == PurchaseOwnershipOutcome.Verified)
            {
                // Calling the handler directly re-runs the whole session-creation path, guards
                // included, with the same stored plan, email and acceptance id. Another
                // OWNER_AUTH_REQUIRED would start a new challenge.
                EmailConfirmContinueButton_Click(this, new RoutedEventArgs());
                return;
            }

            OwnerOtpInputPanel.SetInlineError(AppResources.Get(
                outcome.Outcome == PurchaseOwnershipOutcome.Expired
                    ? "Purchase.Owner.ChallengeExpired"
                    : "Activation.Error.Generic"));
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Cancels the coordinator's pending attempt, then returns to email confirmation if an email is
    /// stored, or to plan selection otherwise.
    /// </summary>
    private void OwnerOtpInputPanel_BackRequested(object? sender, EventArgs e)
    {
        _coordinator.CancelPendingAttempt();
        if (!string.IsNullOrWhiteSpace(_pendingEmail))
        {
            ShowEmailConfirmation(_pendingEmail!);
            return;
        }

        ShowPlanSelection(focusEmail: true);
    }

    private async void OwnerOtpResendButton_Click(object sender, RoutedEventArgs e)
    {
        await StartOwnerChallengeAsync();
    }

    /// <summary>
    /// With a session, the session and the license are refreshed together. Without one, a plain
    /// license check runs, and a reported error shows the network error screen with only Close.
    /// </summary>
    private async void CheckStatusButton_Click(object sender, RoutedEventArgs e)
    {
        SetLoading(true, AppResources.Get("Purchase.Status.CheckingLicense"));
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            if (_coordinator.CurrentSession is not null)
            {
                await _coordinator.RefreshSessionAndLicenseAsync(cts.Token);
            }
            else if ((await _supervisor.CheckLicenseDetailedAsync(cts.Token)).Error is not null)
            {
                // A failed check shows the network error, as an exception below does.
                ShowState(AppResources.Get("Purchase.Reason.NetworkError.Title"),
                    AppResources.Get("Purchase.Reason.NetworkError.Desc"), close: true);
                return;
            }

            // After a refresh, confirmation is judged on the supervisor's current state rather
            // than on a value returned here.
            if (PurchaseWindowFlowState.ShouldShowPaymentConfirmed(
                    _supervisor.Current.State,
                    _coordinator.CurrentSession,
                    GetVisiblePanel(),
                    _inPaymentContext,
                    justReceivedPaidActive: false))
            {
                ShowConfirmed();
                TryClearPendingAfterPaidActive();
                return;
            }

            var session = _coordinator.CurrentSession;
            // Both branches redraw from the session. With no session, an active payment context
            // keeps the not-completed screen; with neither, the visible panel is left unchanged.
            if (PurchaseWindowFlowState.ShouldStayOnPendingScreen(session))
            {
                ApplySessionUi(session!);
                return;
            }

            if (session is not null)
            {
                ApplySessionUi(session);
                return;
            }

            if (_inPaymentContext)
            {
                ShowState(AppResources.Get("Purchase.Reason.NotCompleted.Title"),
                    AppResources.Get("Purchase.Reason.NotCompleted.Desc"), newPayment: true);
            }
        }
        catch (Exception)
        {
            // Any exception from either call lands here and shows the network error screen with
            // Close.
            ShowState(AppResources.Get("Purchase.Reason.NetworkError.Title"),
                AppResources.Get("Purchase.Reason.NetworkError.Desc"), close: true);
        }
        finally
        {
            SetLoading(false);
        }
    }

    /// <summary>
    /// Unlike TryClearPendingAfterPaidActive, this clears the session without any condition. The
    /// plan, the email text and any stored legal acceptance are kept.
    /// </summary>
    private void StartNewPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        _coordinator.ClearPendingPurchaseSession();
        _inPaymentContext = false;
        ShowPlanSelection();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Polling stops. The pending attempt is cancelled only when no session exists, so a session
    /// that was already created is not cancelled here. The caller then learns whether confirmation
    /// was ever shown.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _supervisor.StateChanged -= Supervisor_StateChanged;
        _coordinator.SessionUpdated -= Coordinator_SessionUpdated;
        _coordinator.StopPolling();
        if (_coordinator.CurrentSession is null)
            _coordinator.CancelPendingAttempt();
        OwnerOtpInputPanel.BackRequested -= OwnerOtpInputPanel_BackRequested;
        OwnerOtpInputPanel.ConfirmRequested -= OwnerOtpInputPanel_ConfirmRequested;
        _onClosed(_paymentConfirmedShown);
        base.OnClosed(e);
    }

    /// <summary>
    /// The caret is pushed to the end only when it is already there, so editing in the middle of
    /// the address keeps its place. Any edit hides the error and discards the stored legal
    /// acceptance.
    /// </summary>
    private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (EmailTextBox.CaretIndex == EmailTextBox.Text.Length)
            MoveEmailCaretToEnd();

        ClearEmailError();
        InvalidateLegalAcceptance();
        UpdateBuyButtonState();
    }

    private void EmailTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        MoveEmailCaretToEnd();
    }

    private void EmailTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        MoveEmailCaretToEnd();
    }

    /// <summary>
    /// The acceptance is tied to a plan code, so changing the plan discards it.
    /// </summary>
    private void PlanListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        InvalidateLegalAcceptance();
        UpdateBuyButtonState();
    }

    /// <summary>
    /// Toggling consent only re-evaluates the Buy button and leaves any stored acceptance in place.
    /// </summary>
    private void LegalConsentCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateBuyButtonState();
    }

    private void PersonalDataConsentLink_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.PersonalDataConsent);
    }

    private void RefundLicenseRevocationTermsLink_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.RefundLicenseRevocationTerms);
    }

    /// <summary>
    /// Always leaves payment context and refreshes the Buy button before the panel is shown.
    /// </summary>
    private void ShowPlanSelection(bool focusEmail = false)
    {
        _inPaymentContext = false;
        Width = DefaultWindowWidth;
        UpdateBuyButtonState();
        PlanSelectionPanel.Visibility = Visibility.Visible;
        EmailConfirmPanel.Visibility = Visibility.Collapsed;
        OwnerOtpPanel.Visibility = Visibility.Collapsed;
        SharedStatePanel.Visibility = Visibility.Collapsed;
        PaymentConfirmedPanel.Visibility = Visibility.Collapsed;
        if (focusEmail)
        {
            // Deferred at Input priority so that focus is attempted after the panel has become
            // visible, since a collapsed control cannot take focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EmailTextBox.Focus();
                MoveEmailCaretToEnd();
            }), System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        MoveEmailCaretToEnd();
    }

    /// <summary>
    /// The plan text comes from the current list selection. With no selection, whatever text the
    /// labels already held stays.
    /// </summary>
    private void ShowEmailConfirmation(string email)
    {
        _inPaymentContext = false;
        Width = DefaultWindowWidth;
        EmailConfirmAddressTextBlock.Text = email;
        if (PlanListBox.SelectedItem is PurchasePlanViewModel vm)
        {
            EmailConfirmPlanDeviceTextBlock.Text = vm.DeviceCountText;
            EmailConfirmPlanPriceTextBlock.Text = vm.PriceText;
        }

        PlanSelectionPanel.Visibility = Visibility.Collapsed;
        EmailConfirmPanel.Visibility = Visibility.Visible;
        OwnerOtpPanel.Visibility = Visibility.Collapsed;
        SharedStatePanel.Visibility = Visibility.Collapsed;
        PaymentConfirmedPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A single status panel serves every non-success outcome, and the flags toggle its three
    /// buttons. By default Check again and Close are visible and the new-payment button is hidden.
    /// </summary>
    private void ShowState(string title, string description, bool checkAgain = true, bool newPayment = false,
        bool close = true)
    {
        _inPaymentContext = true;
        Width = SharedStateWindowWidth;
        PlanSelectionPanel.Visibility = Visibility.Collapsed;
        EmailConfirmPanel.Visibility = Visibility.Collapsed;
        OwnerOtpPanel.Visibility = Visibility.Collapsed;
        SharedStatePanel.Visibility = Visibility.Visible;
        PaymentConfirmedPanel.Visibility = Visibility.Collapsed;
        StateTitleTextBlock.Text = title;
        StateDescriptionTextBlock.Text = description;
        StateCheckStatusButton.Visibility = checkAgain ? Visibility.Visible : Visibility.Collapsed;
        StateStartNewPaymentButton.Visibility = newPayment ? Visibility.Visible : Visibility.Collapsed;
        StateCloseButton.Visibility = close ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the flag reported on close and leaves payment context, so later session updates no
    /// longer redraw a status screen.
    /// </summary>
    private void ShowConfirmed()
    {
        _paymentConfirmedShown = true;
        _inPaymentContext = false;
        Width = ConfirmedWindowWidth;
        PlanSelectionPanel.Visibility = Visibility.Collapsed;
        EmailConfirmPanel.Visibility = Visibility.Collapsed;
        OwnerOtpPanel.Visibility = Visibility.Collapsed;
        SharedStatePanel.Visibility = Visibility.Collapsed;
        PaymentConfirmedPanel.Visibility = Visibility.Visible;
    }

    private void ShowOwnerOtp()
    {
        _inPaymentContext = false;
        Width = DefaultWindowWidth;
        PlanSelectionPanel.Visibility = Visibility.Collapsed;
        EmailConfirmPanel.Visibility = Visibility.Collapsed;
        OwnerOtpPanel.Visibility = Visibility.Visible;
        SharedStatePanel.Visibility = Visibility.Collapsed;
        PaymentConfirmedPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowEmailError()
    {
        EmailErrorTextBlock.Text = AppResources.Get("Purchase.Email.Invalid");
        EmailErrorTextBlock.Visibility = Visibility.Visible;
    }

    private void ClearEmailError()
    {
        EmailErrorTextBlock.Visibility = Visibility.Collapsed;
        EmailErrorTextBlock.Text = string.Empty;
    }

    /// <summary>
    /// Also scrolls the text box's inner ScrollViewer to the right, so the end of a long address
    /// stays in view.
    /// </summary>
    private void MoveEmailCaretToEnd()
    {
        EmailTextBox.CaretIndex = EmailTextBox.Text.Length;
        FindScrollViewer(EmailTextBox)?.ScrollToRightEnd();
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer, including the
    /// element itself. It returns null when there is none, for example before the template has been
    /// applied.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject element)
    {
        if (element is ScrollViewer scrollViewer)
            return scrollViewer;

        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
            var found = FindScrollViewer(child);
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// An empty text falls back to the generic server-checking message. Four panels are disabled
    /// while loading, and the confirmation panel is not among them. Hiding the overlay recomputes
    /// the Buy button, which depends on PlanSelectionPanel.IsEnabled.
    /// </summary>
    private void SetLoading(bool isLoading, string text = "")
    {
        if (isLoading)
        {
            LoadingTextBlock.Text = string.IsNullOrEmpty(text)
                ? AppResources.Get("Purchase.Message.ServerChecking")
                : text;
            LoadingOverlay.Visibility = Visibility.Visible;
            PlanSelectionPanel.IsEnabled = false;
            EmailConfirmPanel.IsEnabled = false;
            SharedStatePanel.IsEnabled = false;
            OwnerOtpPanel.IsEnabled = false;
        }
        else
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            PlanSelectionPanel.IsEnabled = true;
            EmailConfirmPanel.IsEnabled = true;
            SharedStatePanel.IsEnabled = true;
            OwnerOtpPanel.IsEnabled = true;
            UpdateBuyButtonState();
        }
    }

    /// <summary>
    /// All three must hold: a non-blank id, plus an email and a plan code matching under ordinal
    /// rules. Two emails that differ only in letter case therefore count as different.
    /// </summary>
    internal static bool CanReuseLegalAcceptance(
        string? legalAcceptanceId,
        string? legalAcceptanceEmail,
        string? legalAcceptancePlanCode,
        string currentEmail,
        string currentPlanCode)
    {
        return !string.IsNullOrWhiteSpace(legalAcceptanceId) &&
               string.Equals(legalAcceptanceEmail, currentEmail, StringComparison.Ordinal) &&
               string.Equals(legalAcceptancePlanCode, currentPlanCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// The email is trimmed before validation, so leading or trailing spaces alone never disable
    /// Buy.
    /// </summary>
    internal static bool ShouldEnableBuy(bool hasPlan, string email, bool hasConsent)
    {
        return hasPlan &&
               PurchaseEmailValidator.IsValid(email.Trim()) &&
               hasConsent;
    }

    private bool HasReusableLegalAcceptance(string email, string planCode)
    {
        return CanReuseLegalAcceptance(
            _legalAcceptanceId,
            _legalAcceptanceEmail,
            _legalAcceptancePlanCode,
            email,
            planCode);
    }

    private void InvalidateLegalAcceptance()
    {
        _legalAcceptanceId = null;
        _legalAcceptanceEmail = null;
        _legalAcceptancePlanCode = null;
    }

    /// <summary>
    /// Buy stays disabled while the overlay has disabled the plan panel, even when a plan, a valid
    /// email and consent are all present.
    /// </summary>
    private void UpdateBuyButtonState()
    {
        var hasPlan = PlanListBox.SelectedItem is PurchasePlanViewModel;
        var hasConsent = LegalConsentCheckBox.IsChecked == true;
        BuyButton.IsEnabled = PlanSelectionPanel.IsEnabled &&
                              ShouldEnableBuy(hasPlan, EmailTextBox.Text, hasConsent);
    }

    /// <summary>
    /// Shows the document as a modal dialog owned by this window. Any failure while loading it or
    /// opening the window shows one error message box.
    /// </summary>
    private void ShowLegalDocument(LegalDocumentKind kind)
    {
        try
        {
            var document = LegalDocumentProvider.Load(kind);
            var window = new LegalDocumentWindow(document)
            {
                Owner = this
            };
            window.ShowDialog();
        }
        catch (Exception)
        {
            MessageBox.Show(
                AppResources.Get("Purchase.Error.LegalDocumentOpenFailed"),
                AppResources.Get("Product.Name"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Immutable item bound to the plan list; ShowEmailConfirmation reads its texts back from the
    /// selected item.
    /// </summary>
    public class PurchasePlanViewModel(PurchasePlan plan, string deviceCountText, string priceText)
    {
        public PurchasePlan Plan { get; } = plan;
        public string DeviceCountText { get; } = deviceCountText;
        public string PriceText { get; } = priceText;
    }
}
