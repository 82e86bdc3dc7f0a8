/*
 * Turns a requested runtime mode into Windows power requests held on a single handle. Three flags
 * record which of the system, execution and display requests have been set, and the current mode
 * is derived from those flags. ApplyTargetMode compares that derived mode with the target and
 * makes native calls only for the difference. When a native step fails during a mode change,
 * everything is cleared and Passive is reported. ForceReapply drops the handle and flags before
 * reapplying. Cleanup and Dispose clear the requests in display, execution, system order and
 * release the handle.
 */
using System;

namespace AlwaysAwake.App.Infrastructure.Power;

/// <summary>
/// Adapter for managing Windows Power Requests to prevent sleep or keep the display on.
/// Implements state tracking to ensure accurate reporting to the policy layer.
/// </summary>
public sealed class WindowsPowerRequestAdapter : IPowerRequestAdapter, IDisposable
{
    /// <summary>
    /// Wrapped into a reason context each time a new power request handle is created.
    /// </summary>
    private const string ApplicationReason = "Always Awake";

    private readonly INativePowerApi _native;
    private SafePowerRequestHandle? _handle;

    /// <summary>
    /// These flags reflect only calls made through _handle, not queried OS state, so each must be
    /// set right after its native call succeeds and cleared whenever the handle is released.
    /// </summary>
    private bool _systemSet;
    private bool _executionSet;
    private bool _displaySet;

    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsPowerRequestAdapter"/> class.
    /// </summary>
    /// <param name="native">The native power API implementation to use.</param>
    public WindowsPowerRequestAdapter(INativePowerApi native)
    {
        _native = native;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsPowerRequestAdapter"/> class using the default native implementation.
    /// </summary>
    public WindowsPowerRequestAdapter() : this(NativePowerApi.Instance)
    {
    }

    /// <inheritdoc />
    public PowerAdapterResult ApplyTargetMode(Domain.RuntimeMode targetMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var actual = GetActualMode();

        // Idempotency: if actual state already matches target, succeed without native calls.
        if (actual == targetMode)
            return PowerAdapterResult.Succeeded(actual);

        // An unrecognised mode makes no native call and reports a failed Passive result with error
        // 0, leaving any held requests untouched.
        return targetMode switch
        {
            Domain.RuntimeMode.Passive => TransitionToPassive(),
            Domain.RuntimeMode.PreventSleep => ApplyPreventSleep(),
            Domain.RuntimeMode.PreventSleepAndKeepDisplayOn => ApplyPreventSleepAndKeepDisplayOn(),
            _ => PowerAdapterResult.Failed(Domain.RuntimeMode.Passive, 0, "UnknownMode", isFallbackAttempt: true)
        };
    }

    /// <inheritdoc />
    public PowerAdapterResult ForceReapply(Domain.RuntimeMode targetMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Drop any local ownership without attempting to clear requests on the potentially dead handle.
        AbandonLocalHandle();

        // With all flags now false, GetActualMode is Passive, so a Passive target returns at once,
        // and any other target creates a fresh handle and sets every request again.
        return ApplyTargetMode(targetMode);
    }

    /// <inheritdoc />
    public PowerAdapterResult Cleanup()
    {
        if (_disposed)
            return PowerAdapterResult.Succeeded(Domain.RuntimeMode.Passive);

        return TransitionToPassive();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;

        // Always attempt to release any held requests before the adapter is discarded.
        TransitionToPassive();

        // The result of TransitionToPassive is ignored, so a failed clear still marks the adapter
        // disposed and later Cleanup calls return success.
        _disposed = true;
    }

    private PowerAdapterResult ApplyPreventSleep()
    {
        // Downgrading from display-on only clears the display request and keeps the system and
        // execution requests on the existing handle.
        if (GetActualMode() == Domain.RuntimeMode.PreventSleepAndKeepDisplayOn)
        {
            return ClearDisplayRequest();
        }

        if (!EnsureHandle(out int win32Error, out string failedOp))
        {
            return PerformFailureCleanup(win32Error, failedOp);
        }

        // Each request is set only if its flag is false, so a partially set handle receives only
        // the missing calls.
        if (!_systemSet)
        {
            // GetLastError is read immediately, before cleanup makes further native calls that
            // could overwrite it.
            if (!_native.SetRequest(_handle!, PowerRequestType.SystemRequired))
            {
                return PerformFailureCleanup(NativePowerApi.GetLastError(), "PowerSetRequest:System");
            }
            _systemSet = true;
        }

        if (!_executionSet)
        {
            if (!_native.SetRequest(_handle!, PowerRequestType.ExecutionRequired))
            {
                return PerformFailureCleanup(NativePowerApi.GetLastError(), "PowerSetRequest:Execution");
            }
            _executionSet = true;
        }

        return PowerAdapterResult.Succeeded(Domain.RuntimeMode.PreventSleep);
    }

    private PowerAdapterResult ApplyPreventSleepAndKeepDisplayOn()
    {
        // From Passive this creates the handle and makes three SetRequest calls: system,
        // execution, then display.
        var sleepResult = ApplyPreventSleep();
        if (!sleepResult.Success)
            return sleepResult;

        if (_displaySet)
            return PowerAdapterResult.Succeeded(Domain.RuntimeMode.PreventSleepAndKeepDisplayOn);

        // The handle is non-null here because ApplyPreventSleep succeeded through EnsureHandle.
        if (!_native.SetRequest(_handle!, PowerRequestType.DisplayRequired))
        {
            return PerformFailureCleanup(NativePowerApi.GetLastError(), "PowerSetRequest:Display");
        }

        _displaySet = true;
        return PowerAdapterResult.Succeeded(Domain.RuntimeMode.PreventSleepAndKeepDisplayOn);
    }

    private PowerAdapterResult ClearDisplayRequest()
    {
        // Without a display request the state is already PreventSleep, so no native call is
        // needed.
        if (!_displaySet)
            return PowerAdapterResult.Succeeded(Domain.RuntimeMode.PreventSleep);

        if (!_native.ClearRequest(_handle!, PowerRequestType.DisplayRequired))
        {
            return PerformFailureCleanup(NativePowerApi.GetLastError(), "PowerClearRequest:Display");
        }

        _displaySet = false;
        return PowerAdapterResult.Succeeded(Domain.RuntimeMode.PreventSleep);
    }

    private PowerAdapterResult TransitionToPassive()
    {
        // Every held request gets a clear attempt even after an earlier one fails; lastError and
        // failedOp keep the last failure, and each flag is reset whether or not its clear
        // succeeded.
        bool success = true;
        int lastError = 0;
        string? failedOp = null;

        // Order Convention: Display -> Execution -> System (if present locally)
        if (_displaySet && _handle != null && !_handle.IsInvalid)
        {
            if (!_native.ClearRequest(_handle, PowerRequestType.DisplayRequired))
            {
                success = false;
                lastError = NativePowerApi.GetLastError();
                failedOp = "PowerClearRequest:Display";
            }
            _displaySet = false;
        }

        if (_executionSet && _handle != null && !_handle.IsInvalid)
        {
            if (!_native.ClearRequest(_handle, PowerRequestType.ExecutionRequired))
            {
                success = false;
                lastError = NativePowerApi.GetLastError();
                failedOp = "PowerClearRequest:Execution";
            }
            _executionSet = false;
        }

        if (_systemSet && _handle != null && !_handle.IsInvalid)
        {
            if (!_native.ClearRequest(_handle, PowerRequestType.SystemRequired))
            {
                success = false;
                lastError = NativePowerApi.GetLastError();
                failedOp = "PowerClearRequest:System";
            }
            _systemSet = false;
        }

        // The handle is released even when clears failed; an invalid handle is not disposed, but
        // the reference is still dropped.
        if (_handle != null)
        {
            if (!_handle.IsInvalid)
            {
                _handle.Dispose();
            }
            _handle = null;
        }

        if (!success)
        {
            return PowerAdapterResult.Failed(Domain.RuntimeMode.Passive, lastError, failedOp, isFallbackAttempt: false);
        }

        return PowerAdapterResult.Succeeded(Domain.RuntimeMode.Passive);
    }

    /// <summary>
    /// Makes no ClearRequest calls. Disposing a valid handle is the only native effect, and the
    /// flags are reset so the next apply starts from Passive.
    /// </summary>
    private void AbandonLocalHandle()
    {
        if (_handle != null)
        {
            if (!_handle.IsInvalid)
            {
                _handle.Dispose();
            }
            _handle = null;
        }

        _systemSet = false;
        _executionSet = false;
        _displaySet = false;
    }

    private bool EnsureHandle(out int win32Error, out string failedOperation)
    {
        if (_handle != null && !_handle.IsInvalid)
        {
            win32Error = 0;
            failedOperation = string.Empty;
            return true;
        }

        // The reason context is freed in the finally block whether creation succeeds, returns an
        // invalid handle, or throws.
        var reason = ReasonContextFactory.CreateApplicationReason(ApplicationReason);
        try
        {
            _handle = _native.CreatePowerRequest(ref reason);
            if (_handle.IsInvalid)
            {
                win32Error = NativePowerApi.GetLastError();
                failedOperation = "PowerCreateRequest";
                // An invalid handle is dropped without Dispose so the next call tries to create a
                // new one.
                _handle = null;
                return false;
            }

            win32Error = 0;
            failedOperation = string.Empty;
            return true;
        }
        finally
        {
            ReasonContextFactory.Free(ref reason);
        }
    }

    private PowerAdapterResult PerformFailureCleanup(int win32Error, string? failedOperation)
    {
        // The reported error and operation are those of the original failure, not of the cleanup.
        // isFallbackAttempt is true only when the cleanup result has a known state.
        var cleanup = TransitionToPassive();
        if (!cleanup.IsStateKnown)
        {
            return PowerAdapterResult.Failed(Domain.RuntimeMode.Passive, win32Error, failedOperation, isFallbackAttempt: false);
        }

        return PowerAdapterResult.Failed(Domain.RuntimeMode.Passive, win32Error, failedOperation, isFallbackAttempt: true);
    }

    private Domain.RuntimeMode GetActualMode()
    {
        // Both system and execution are needed for any non-Passive mode. For example, system set
        // without execution, or display set alone, both count as Passive.
        if (_systemSet && _executionSet && _displaySet)
            return Domain.RuntimeMode.PreventSleepAndKeepDisplayOn;
        if (_systemSet && _executionSet)
            return Domain.RuntimeMode.PreventSleep;
        return Domain.RuntimeMode.Passive;
    }
}
