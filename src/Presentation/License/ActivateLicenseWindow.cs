using System.Windows;
using System.Windows.Controls;
using AlwaysAwake.App.Application.License;
using AlwaysAwake.App.Domain.License;
using AlwaysAwake.App.Infrastructure.Localization;
using AlwaysAwake.App.Infrastructure.Logging;
using AlwaysAwake.App.Infrastructure.Network;

namespace AlwaysAwake.App.Presentation.License;

/// <summary>
/// Licence activation: by e-mail code or by licence key, and moving a licence from another device
/// when the server asks for a transfer. Each step is one panel; the coordinator does the work.
/// </summary>
public partial class ActivateLicenseWindow : Window
{
    /// <summary>
    /// Each coordinator call gets its own token, which RunAsync cancels 20 seconds after the call
    /// starts.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private readonly LicenseActivationCoordinator _coordinator;
    private readonly Action<bool> _onClosed;
    private readonly ILocalLogger? _logger;
    /// <summary>
    /// Decides where a transfer answer leads in HandleActivationResult, so it is set before any
    /// call on either path.
    /// </summary>
    private ActivationEntryPath _entryPath;
    /// <summary>
    /// True while the e-mail and code panels serve the owner check of a transfer. It picks which
    /// coordinator calls Send and Confirm make.
    /// </summary>
    private bool _transferOwnerStep;
    /// <summary>
    /// Holds the last challenge the server gave. LoadDevicesAsync overwrites it, and the confirm
    /// step uses it.
    /// </summary>
    private Guid _challengeId;
    /// <summary>
    /// Set only on the key path. The transfer owner e-mail step sends it again.
    /// </summary>
    private string _licenseKey = string.Empty;
    /// <summary>
    /// Becomes true only when the success message is shown. OnClosed reports it.
    /// </summary>
    private bool _activated;

    public ActivateLicenseWindow(LicenseActivationCoordinator coordinator, Action<bool> onClosed, ILocalLogger? logger)
    {
        InitializeComponent();
        _coordinator = coordinator;
        _onClosed = onClosed;
        _logger = logger;

        Title = AppResources.Get("Activation.Title");
        TitleTextBlock.Text = Title;
        MethodPromptTextBlock.Text = AppResources.Get("Activation.Method.Prompt");
        MethodEmailButton.Content = AppResources.Get("Activation.Method.Email");
        MethodKeyButton.Content = AppResources.Get("Activation.Method.LicenseKey");
        EmailSendButton.Content = AppResources.Get("Purchase.Owner.SendCode");
        KeyLabelTextBlock.Text = AppResources.Get("Activation.LicenseKey.Label");
        KeyActivateButton.Content = AppResources.Get("Activation.LicenseKey.Activate");
        DevicesPromptTextBlock.Text = AppResources.Get("Activation.Transfer.Prompt");
        TransferButton.Content = AppResources.Get("Activation.Transfer.Confirm");
        MessageCloseButton.Content = AppResources.Get("Common.Ok");
        EmailBackButton.Content = KeyBackButton.Content = DevicesBackButton.Content = MessageBackButton.Content = AppResources.Get("Otp.Back");
        // Both handlers are removed again in OnClosed.
        CodeInputPanel.ConfirmRequested += CodeInputPanel_ConfirmRequested;
        CodeInputPanel.BackRequested += BackToMethod_Click;
        ShowPanel(MethodPanel);
    }

    protected override void OnClosed(EventArgs e)
    {
        CodeInputPanel.ConfirmRequested -= CodeInputPanel_ConfirmRequested;
        CodeInputPanel.BackRequested -= BackToMethod_Click;
        // Any close reports false unless activation succeeded, including a close from the title
        // bar.
        _onClosed(_activated);
        base.OnClosed(e);
    }

    private void MethodEmailButton_Click(object sender, RoutedEventArgs e)
    {
        _entryPath = ActivationEntryPath.Email;
        ShowEmailInput(transferOwner: false);
    }

    private void MethodKeyButton_Click(object sender, RoutedEventArgs e)
    {
        _entryPath = ActivationEntryPath.LicenseKey;
        KeyTextBox.Text = string.Empty;
        ShowPanel(KeyPanel);
        KeyTextBox.Focus();
    }

    /// <summary>
    /// The EventArgs signature lets this handler serve both the button clicks and the panel's
    /// BackRequested. Back always returns to the method choice, not to the previous step.
    /// </summary>
    private void BackToMethod_Click(object? sender, EventArgs e) => ShowPanel(MethodPanel);

    /// <summary>
    /// The same trimmed text that enables the button is the text that is sent.
    /// </summary>
    private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        EmailSendButton.IsEnabled = PurchaseEmailValidator.IsValid(EmailTextBox.Text.Trim());

    /// <summary>
    /// A key made only of spaces keeps the button disabled.
    /// </summary>
    private void KeyTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        KeyActivateButton.IsEnabled = KeyTextBox.Text.Trim().Length > 0;

    private async void EmailSendButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailTextBox.Text.Trim();
        // One panel starts either a plain activation or the owner check of a transfer, depending
        // on _transferOwnerStep.
        var started = await RunAsync(token => _transferOwnerStep
            ? _coordinator.StartTransferOwnerEmailAsync(_licenseKey, email, token)
            : _coordinator.StartEmailActivationAsync(email, token));
        // OtpSent without a challenge id counts as a failure, because the code step needs that id.
        if (started.Outcome != EmailActivationStartOutcome.OtpSent || started.ChallengeId is not { } challengeId)
        {
            ShowMessage(ReasonText(started.ReasonCode), canGoBack: true);
            return;
        }

        _challengeId = challengeId;
        CodeInputPanel.ApplyOtpMode(_transferOwnerStep ? OtpInputMode.TransferOwner : OtpInputMode.Activation);
        // Clears the old code and inline error. With the box empty, Confirm stays off until
        // something is typed.
        CodeInputPanel.ClearOtp();
        CodeInputPanel.SetInputEnabled(true);
        ShowPanel(CodeInputPanel);
    }

    private async void KeyActivateButton_Click(object sender, RoutedEventArgs e)
    {
        _licenseKey = KeyTextBox.Text.Trim();
        HandleActivationResult(await RunAsync(token => _coordinator.ActivateByLicenseKeyAsync(_licenseKey, token)));
    }

    private async void CodeInputPanel_ConfirmRequested(object? sender, EventArgs e)
    {
        // The code is read before input is disabled, so Enter cannot send a second confirm while
        // the call runs.
        var otp = CodeInputPanel.OtpValue;
        CodeInputPanel.SetInputEnabled(false);
        if (_transferOwnerStep)
        {
            var verified = await RunAsync(token => _coordinator.VerifyTransferOwnerOtpAsync(_challengeId, otp, token));
            CodeInputPanel.SetInputEnabled(true);
            // An inline error keeps the code panel open for another try. Any other failure moves
            // to the message panel.
            if (ActivateLicenseFlowState.IsInlineOtpError(verified.ReasonCode))
                CodeInputPanel.SetInlineError(ReasonText(verified.ReasonCode));
            else if (ActivateLicenseFlowState.IsTransferDeviceLoadReady(verified))
                await LoadDevicesAsync(ActivateLicenseFlowState.ResolveTransferChallengeIdForDeviceLoad(verified, _challengeId));
            else
                ShowMessage(ReasonText(verified.ReasonCode), canGoBack: true);
            return;
        }

        var result = await RunAsync(token => _coordinator.VerifyEmailActivationOtpAsync(_challengeId, otp, token));
        CodeInputPanel.SetInputEnabled(true);
        // Only a non-null reason that counts as an inline error stays here. Everything else,
        // success included, goes to HandleActivationResult.
        if (result.ReasonCode is { } reason && ActivateLicenseFlowState.IsInlineOtpError(reason))
        {
            CodeInputPanel.SetInlineError(ReasonText(reason));
            return;
        }

        HandleActivationResult(result);
    }

    private void DevicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        TransferButton.IsEnabled = DevicesListBox.SelectedItem is TransferDeviceItem;

    private async void TransferButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-checked because the click reads the selection after the button was enabled.
        if (DevicesListBox.SelectedItem is not TransferDeviceItem device)
            return;

        HandleActivationResult(await RunAsync(token => _coordinator.ConfirmTransferAsync(_challengeId, device.PublicDeviceId, token)));
    }

    private void MessageCloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A transfer answer goes to the step the entry path allows; every other answer shows the
    /// panel that <see cref="ActivateLicenseFlowState.ResolvePanel"/> chooses.
    /// </summary>
    private async void HandleActivationResult(ActivationResult result)
    {
        // A transfer action returns early. Any other value falls through to the success or failure
        // message.
        _logger?.LogInformation($"license_activation_window_result outcome={result.Outcome}");
        switch (ActivateLicenseFlowState.ResolveRequiresTransferAction(result, _entryPath))
        {
            case RequiresTransferAction.LoadTransferDevices:
                // A result without its own transfer challenge falls back to the current one.
                await LoadDevicesAsync(result.TransferChallengeId ?? _challengeId);
                return;
            case RequiresTransferAction.ShowTransferOwnerEmail:
                ShowEmailInput(transferOwner: true);
                return;
        }

        if (ActivateLicenseFlowState.ResolvePanel(result) == ActivateLicensePanel.Success)
        {
            _activated = true;
            // Success offers no way back, only closing.
            ShowMessage(AppResources.Get("Activation.Success"), canGoBack: false);
            return;
        }

        ShowMessage(ReasonText(result.ReasonCode), canGoBack: true);
    }

    private async Task LoadDevicesAsync(Guid challengeId)
    {
        // Stored before the load, so the confirm step uses this id.
        _challengeId = challengeId;
        var loaded = await RunAsync(token => _coordinator.LoadTransferDevicesAsync(challengeId, token));
        // An empty device list counts as a failure, because there is nothing to pick.
        if (loaded.Outcome != TransferDevicesLoadOutcome.Success || loaded.Devices is not { Count: > 0 } devices)
        {
            ShowMessage(ReasonText(loaded.ReasonCode), canGoBack: true);
            return;
        }

        DevicesListBox.ItemsSource = devices;
        // Transfer stays off until the user picks a device in the new list.
        TransferButton.IsEnabled = false;
        ShowPanel(DevicesPanel);
    }

    private void ShowEmailInput(bool transferOwner)
    {
        // Set here so the next Send and Confirm use the transfer calls.
        _transferOwnerStep = transferOwner;
        EmailLabelTextBlock.Text = AppResources.Get(transferOwner ? "Activation.Transfer.OwnerEmail" : "Activation.Email.Label");
        EmailTextBox.Text = string.Empty;
        ShowPanel(EmailPanel);
        EmailTextBox.Focus();
    }

    private void ShowMessage(string message, bool canGoBack)
    {
        MessageTextBlock.Text = message;
        MessageBackButton.Visibility = canGoBack ? Visibility.Visible : Visibility.Collapsed;
        ShowPanel(MessagePanel);
    }

    private void ShowPanel(FrameworkElement panel)
    {
        // Exactly one listed panel is visible afterwards.
        foreach (var candidate in new FrameworkElement[] { MethodPanel, EmailPanel, KeyPanel, CodeInputPanel, DevicesPanel, MessagePanel })
            candidate.Visibility = candidate == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string ReasonText(string? reasonCode) =>
        AppResources.Get(ActivationReasonCodeMapper.MapToResourceKey(reasonCode ?? string.Empty));

    /// <summary>Runs one coordinator call with the window locked and a busy line shown.</summary>
    private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> call)
    {
        // Disabling the window blocks every control, so a second call cannot start while one is
        // running.
        IsEnabled = false;
        BusyTextBlock.Text = AppResources.Get("Activation.Busy");
        BusyTextBlock.Visibility = Visibility.Visible;
        using var cts = new CancellationTokenSource(RequestTimeout);
        try
        {
            return await call(cts.Token);
        }
        finally
        {
            BusyTextBlock.Visibility = Visibility.Collapsed;
            IsEnabled = true;
        }
    }
}
