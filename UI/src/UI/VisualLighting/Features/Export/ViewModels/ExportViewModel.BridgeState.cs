using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Warp.BridgeCore.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Turbolift;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Common.Notices;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;
using VisualRevitAddin.Core.Warp;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Export.ViewModels;
/// <summary>ViewModel for the Export page.</summary>
public sealed partial class ExportViewModel : ObservableObject,
    IRequiresExternalEventInit,
    IExportReferenceViewStateSync,
    IPhasingPolicyContext,
    IVisualLightingDataReset,
    IHostDocumentClosingHandler
{
    /// <summary>Renew license card — shows when license is expired.</summary>
    public bool ShowRenewCard => _accountService.License.IsExpiredActivation;
    /// <summary>
    /// The launch card is hidden behind the license gate, except when the gate is caused by an
    /// expired license.
    /// </summary>
    public bool ShowLaunchCard => !IsLicenseGate || IsExpiredLicense;

    // ── Home card: clickability + action button ──

    /// <summary>True when the primary action card may be clicked.</summary>
    public bool IsCardClickable
    {
        get
        {
            // With no Revit project nothing is clickable, not even the forced sign-in.
            if (!IsRevitProjectAvailable)
            {
                return false;
            }

            // The forced sign-in overrides preparing and launch-in-progress, so a stalled catch-up
            // can still be escaped.
            if (CanForceSignInFromInitializing)
            {
                return true;
            }

            return !IsPreparingWorkspace && !IsLaunchInProgress
                && (CanSignInFromHeader || CanLaunchFromHeader);
        }
    }

    /// <summary>True when the action button may be clicked.</summary>
    public bool IsActionButtonEnabled
    {
        get
        {
            if (!IsRevitProjectAvailable)
            {
                return false;
            }

            // Disabled while cancelling or while the login bridge retires. ShowActionButton still
            // shows the button, with the spinner.
            if (CurrentState == UIState.CancelRequested || _accountService.IsLoginBridgeRetiring)
            {
                return false;
            }

            if (CanForceSignInFromInitializing)
            {
                return true;
            }

            return !IsPreparingWorkspace && !IsLaunchInProgress
                && (CanSignInFromHeader || CanLaunchFromHeader);
        }
    }

    /// <summary>True when the action button shows its icon instead of the spinner.</summary>
    public bool ShowActionButtonIcon => CurrentState != UIState.CancelRequested && !IsPreparingWorkspace
        && !_accountService.IsLoginBridgeRetiring;

    /// <summary>Busy ring under the button when cancelling, preparing, or tearing down WarpBridge.</summary>
    public bool ShowActionButtonSpinner
        => ShouldShowActionButtonSpinner(CurrentState, IsPreparingWorkspace, _accountService.IsLoginBridgeRetiring);

    internal static bool ShouldShowActionButtonSpinner(
        UIState state,
        bool isPreparingWorkspace,
        bool isLoginBridgeRetiring)
    {
        return state == UIState.CancelRequested
            || isPreparingWorkspace
            || isLoginBridgeRetiring;
    }

    /// <summary>
    /// Launching needs every gate cleared, the launcher mode on, and an export view selected.
    /// </summary>
    private bool CanLaunchFromHeader => !RequiresWelcomeGate
        && !IsLicenseGate
        && !IsUnsupportedFileVersionGate
        && IsVisualLauncher
        && HasSelectedExportView;

    /// <summary>
    /// Sign-in from the header is blocked while a sign-in is running or the login bridge is
    /// retiring.
    /// </summary>
    private bool CanSignInFromHeader => RequiresWelcomeGate && !_accountService.IsLoggingIn
        && !_accountService.IsLoginBridgeRetiring;

    /// <summary>True when the globe icon is shown on the sign-in button.</summary>
    public bool ShowGlobeIcon => RequiresWelcomeGate && !IsPreparingWorkspace && !_accountService.IsLoginBridgeRetiring;

    /// <summary>Caption with the browser icon when sign-in is in progress.</summary>
    public bool IsBrowserOpen => RequiresWelcomeGate && _accountService.IsLoggingIn && !_accountService.IsLoginBridgeRetiring;

    /// <summary>Sign-in failure notice shown on the welcome gate (null when none).</summary>
    public InfoBarNotice? WelcomeNotice =>
        AccountNotices.SignInFailed(NoticeSurface.ExportPage,
            RequiresWelcomeGate && _accountService.HasAuthError, _accountService.AuthErrorMessage,
            _accountService.AuthWorkflowFailure, ActionsFor(_accountService.AuthWorkflowFailure));

    private IReadOnlyList<InfoBarAction> ActionsFor(WorkflowFailure? failure)
        => WorkflowFailureActions.For(failure, EndOtherVisualSessionCommand, RetryVisualLaunchCommand);

    /// <summary>"Cancel" label in the action button.</summary>
    public string BrowserCancelButtonText => "Cancel";

    /// <summary>Export inline status (error/warning glyph), when setup cannot proceed.</summary>
    public InfoBarNotice? StatusNotice => ExportStatusNoticeResolver.Resolve(
        IsRevitProjectAvailable, CurrentState, _accountService.IsSignedIn,
        _licenseVerificationDetail, SurfacedFailure, ActionsFor(SurfacedFailure), UnsupportedVisualFileVersion);

    private void NotifyStatusNoticeChanged()
    {
        OnPropertyChanged(nameof(StatusNotice));
        OnPropertyChanged(nameof(ShowAuthInfoBar));
    }

    private void NotifyWelcomeNoticeChanged()
    {
        OnPropertyChanged(nameof(WelcomeNotice));
        OnPropertyChanged(nameof(ShowWelcomeAuthErrorBar));
    }

    /// <summary>The structured failure behind the current error state (null when none).</summary>
    internal WorkflowFailure? CurrentFailure
    {
        get => _currentFailure;
        private set
        {
            // Compared by reference: assigning the same instance raises no notification, but an
            // equal yet distinct failure does.
            if (ReferenceEquals(_currentFailure, value)) { return; }
            _currentFailure = value;
            OnPropertyChanged(nameof(CurrentFailure));
            NotifyStatusNoticeChanged();
        }
    }

    /// <summary>
    /// The failure to show while <see cref="CurrentState"/> is an error state: the stored cause
    /// or, when none was stored, a generic one. Null when the state is not an error.
    /// </summary>
    internal WorkflowFailure? SurfacedFailure => CurrentState switch
    {
        UIState.ErrorGeneral
            => CurrentFailure ?? WorkflowFailure.Describe(WorkflowOperation.Export, exception: null),
        UIState.ErrorWhileImporting
            => CurrentFailure ?? WorkflowFailure.Describe(WorkflowOperation.Import, exception: null),
        _ => null,
    };

    private void EnterFailureState(WorkflowOperation operation, Exception exception)
    {
        // The failure is stored before the state changes, so listeners reacting to CurrentState
        // already see the matching failure.
        CurrentFailure = WorkflowFailure.Describe(operation, exception);
        CurrentState = operation == WorkflowOperation.Import ? UIState.ErrorWhileImporting : UIState.ErrorGeneral;
    }

    internal void EnterImportFailureState(Exception exception) => EnterFailureState(WorkflowOperation.Import, exception);

    private void ClearSurfacedError()
    {
        // StatusNotice reads both the failure and the license verification detail, so both are
        // cleared together.
        CurrentFailure = null;
        _licenseVerificationDetail = null;
    }

    // ── Welcome gate ──

    /// <summary>Enters the welcome/sign-in gate.</summary>
    private void EnterWelcomeGate()
    {
        RequiresWelcomeGate = true;
        TitleText = DesignWithVisualTitle;
        StatusText = WelcomeGateStatusText;
        IsVisualLauncher = false;
        ExportCards = CardVisibilityState.Disabled;
    }

    /// <summary>Dismisses the welcome gate after successful sign-in.</summary>
    private void LeaveWelcomeGate()
    {
        RequiresWelcomeGate = false;
        TitleText = DesignWithVisualTitle;
        StatusText = LaunchCardStatusText;
        IsVisualLauncher = true;
        ExportCards = CardVisibilityState.Visible;
    }

    // ── WarpBridge ──

    /// <summary>Subscribes to connection and designer-document events (unsubscribe in <see cref="DetachBridgeManagerHandlers"/>).</summary>
    private void AttachBridgeManagerHandlers(BridgeManager bridge)
    {
        // Each += adds one more handler invocation, so every attach must be paired with
        // DetachBridgeManagerHandlers on the same bridge.
        bridge.ConnectionChanged += BridgeManager_ConnectionChanged;
        bridge.DesignerDocumentReceived += BridgeManager_DesignerDocumentReceived;
    }

    /// <summary>Unsubscribes handlers from a <see cref="BridgeManager"/> before it is closed (avoids leaks).</summary>
    private void DetachBridgeManagerHandlers(BridgeManager? bridge)
    {
        // Null is accepted, so callers can pass BridgeManager without checking it.
        if (bridge == null)
            return;
        bridge.ConnectionChanged -= BridgeManager_ConnectionChanged;
        bridge.DesignerDocumentReceived -= BridgeManager_DesignerDocumentReceived;
    }

    /// <summary>WarpBridge dropped: reconcile while waiting for the Designer, otherwise enter the connection-lost state.</summary>
    private void BridgeManager_ConnectionChanged(object? sender, ConnectionChangedEventArgs e)
    {
        // Events from a bridge that is no longer current are ignored, so a closing or replaced
        // bridge cannot drive the live session.
        if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null)
            return;

        // A BRIDGE drop only matters in states that depend on the bridge. In any other state it is
        // ignored here.
        if (e.Component == Turbolift.WarpComponent.BRIDGE && !e.IsConnected && IsBridgeRequiredByCurrentState())
        {
            // During a live wait the drop may be brief, so it goes through the grace-period
            // reconcile instead of failing at once.
            if (CurrentState == UIState.WaitingForCompletion)
            {
                // During a live wait the Designer decides whether this was a close or a brief drop.
                ReconcileDesignerDisconnectAsync(BridgeManager)
                    .FireAndForget(_loggingService, nameof(ReconcileDesignerDisconnectAsync));
                return;
            }

            EnterBridgeConnectionLostState("The WarpBridge connection closed during the Visual Lighting session.");
            return;
        }

        // A closed Designer counts as the cancel signal only while the Designer is expected —
        // ready to send or already waiting for it.
        if (e.Component == Turbolift.WarpComponent.DESIGNER)
        {
            // Remember an explicit close only while the Designer is expected. The reconcile and
            // ShouldTreatSessionDisconnectAsCanceled read this flag as the user's cancel signal.
            if (!e.IsConnected && CurrentState is UIState.ReadyToSendToDesigner
                or UIState.WaitingForCompletion)
            {
                _designerDisconnectObserved = true;
                _loggingService.LogInformation(
                    "[BRIDGE] Designer reported CLOSED after the project was sent; treating the session as user-canceled.");
            }
            // The Designer closing after it sent its design back is the session's close request:
            // the design is applied (Apply and Close), discarded, or the session kept.
            if (!e.IsConnected && HasSessionDocument)
            {
                HandleCloseRequestAsync().FireAndForget(_loggingService, nameof(HandleCloseRequestAsync));
                return;
            }
            // Runs on both connect and disconnect: a reconnect may trigger the pending send, and a
            // disconnect may start the reconcile.
            OnDesignerStateChanged();
        }
    }

    /// <summary>
    /// Ready and both Designer error states still depend on the bridge, so losing it there also
    /// leads to the connection-lost state.
    /// </summary>
    private bool IsBridgeRequiredByCurrentState()
        => CurrentState is UIState.ReadyToSendToDesigner
            or UIState.WaitingForCompletion
            or UIState.ErrorRecoverable
            or UIState.ErrorUnrecoverable
            or UIState.Ready;

    /// <summary>
    /// Decides what a Designer disconnect means. A brief bridge-pipe blip while the window
    /// survives is noise. A Designer window that is really gone resolves to cancel or crash.
    /// </summary>
    private async Task ReconcileDesignerDisconnectAsync(BridgeManager bridge)
    {
        // Wait out the grace period before judging a Designer disconnect, so a brief pipe drop
        // that reconnects in time causes no cancel or error. ConfigureAwait(true) resumes on the
        // captured context, so the state checks and changes below run there too.
        await Task.Delay(DesignerDisconnectGracePeriod).ConfigureAwait(true);
        // Anything may have changed during the delay. Stop if the bridge was replaced or closed,
        // the session left WaitingForCompletion, the Designer reconnected, or there is no document
        // to wait for.
        if (BridgeManager == null
            || !ReferenceEquals(BridgeManager, bridge)
            || CurrentState != UIState.WaitingForCompletion
            || bridge.IsDesignerConnected
            || WarpDocument == null)
        {
            return;
        }

        // While the owned bridge process is alive the Designer window may still be open. Only an
        // explicit DESIGNER=CLOSED ends the session here; without it the session keeps waiting for
        // a reconnect.
        if (bridge.IsOwnedBridgeProcessRunning)
        {
            if (_designerDisconnectObserved)
            {
                // An explicit DESIGNER=CLOSED means the user chose to close the window.
                _designerDisconnectObserved = false;
                _loggingService.LogInformation(
                    $"[BRIDGE] Designer window closed while its connection was gone; canceling after {DesignerDisconnectGracePeriod.TotalSeconds:F0}s grace.");
                resetViewModel();
                return;
            }

            _loggingService.LogInformation(
                $"[BRIDGE] Designer pipe disconnected but the process is alive; plugin will send when it reconnects. Waiting up to {WaitingForDesignerWatchdogLimit.TotalMinutes:F0} minutes.");
            return;
        }

        // The process is gone. Let its exit settle so the exit status below is known, then
        // re-check, because the await gives other events a chance to change the session.
        await SettleBridgeExitAsync(bridge).ConfigureAwait(true);
        if (BridgeManager == null || !ReferenceEquals(BridgeManager, bridge) || CurrentState != UIState.WaitingForCompletion)
        {
            return;
        }

        if (_designerDisconnectObserved)
        {
            _designerDisconnectObserved = false;
            _loggingService.LogInformation("[BRIDGE] Session canceled: the Designer window was closed.");
            resetViewModel();
            return;
        }

        // The process is gone but no exit was verified, so treat it as a crash. The error state is
        // entered first; the Designer close is only a fallback.
        if (!bridge.HasOwnedBridgeProcessExited)
        {
            // Unexpected exit without a verified exit event: report the crash, then close the
            // Designer as a fallback.
            EnterGeneralErrorState(
                "The Designer crashed or closed before the exported file changed. The file was not modified.",
                WorkflowOperation.Export);
            bridge.CloseDesignerAsync().FireAndForget(_loggingService, "CloseDesignerAsync");
            return;
        }

        // A verified exit with no close signal is treated as a cancel: close the Designer and
        // reset.
        bridge.CloseDesignerAsync().FireAndForget(_loggingService, "CloseDesignerAsync");
        resetViewModel();
    }

    /// <summary>Moves to <see cref="UIState.ErrorGeneral"/> and tears down the WarpBridge (explicit connection-lost path).</summary>
    private void EnterBridgeConnectionLostState(string detail)
    {
        // Idempotent: repeated drop events while already in ErrorGeneral do not log again or tear
        // down twice.
        if (CurrentState == UIState.ErrorGeneral)
            return;

        var exception = new BridgeConnectionLostException(detail);
        _loggingService.LogError(
            exception,
            "[BRIDGE] WarpBridge connection was lost.");

        // Tear the bridge down before entering the error state, so a retry from the error starts
        // with no bridge.
        CloseLaunchBridgeForRetry();
        EnterFailureState(WorkflowOperation.Export, exception);
    }

    /// <summary>Waits until the pipe is up, with separate reasons for user cancel, pipe death, and timeout.</summary>
    private static async Task WaitForBridgeConnectionAsync(BridgeManager bridge, CancellationToken cancellationToken)
    {
        // Two sources can stop the wait: the caller's token and a BridgeConnectionWaitLimit
        // timeout. The filter below tells them apart.
        using var timeoutCts = new CancellationTokenSource(BridgeConnectionWaitLimit);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            // A false result, or a pipe that is already down again, means the bridge stopped
            // before it connected. This is reported as connection lost, not as a timeout.
            if (!await bridge.WaitForBridgeConnectedAsync(linkedCts.Token) || !bridge.IsBridgeConnected)
            {
                throw new BridgeConnectionLostException("WarpBridge stopped before the connection was established.");
            }
        }
        catch (OperationCanceledException ex) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new BridgeConnectionTimeoutException(BridgeConnectionWaitLimit, ex);
        }
    }

    internal void CloseBridgeAfterImport()
    {
        CloseBridge("Import applied; closing the Visual Lighting bridge.");
    }

    private void CloseBridge(string message)
    {
        if (BridgeManager == null)
            return;

        // Capture the instance, so only this bridge is closed if the owner already holds a newer
        // one.
        var closingBridge = BridgeManager;
        _loggingService?.LogDebug($"[BRIDGE] {message}");

        // Detach first, so the bridge being closed cannot raise events into this ViewModel.
        DetachBridgeManagerHandlers(closingBridge);
        try
        {
            _bridgeOwner.CloseBridgeManagerIfCurrent(closingBridge);
        }
        catch (Exception ex)
        {
            // A failed close is logged and swallowed; the reference and send flags below are still
            // cleared.
            _loggingService?.LogWarning(ex, "[BRIDGE] Failed while closing failed launch bridge.");
        }

        BridgeManager = null;
        // Reset both send flags, so the next bridge sends the project again.
        SendToDesignerYet = false;
        _sendToDesignerInFlight = false;
    }

    /// <summary>True when a WarpBridge process is running and this ViewModel owns it.</summary>
    public bool IsVisualRunning
    {
        get
        {
            var bridge = BridgeManager;
            // Requires that the owner's current bridge is this same instance, so a bridge that was
            // replaced does not count as running.
            return bridge != null
                && bridge.IsOwnedBridgeProcessRunning
                && ReferenceEquals(_bridgeOwner.BridgeManager, bridge);
        }
    }

    /// <summary>
    /// Decides whether a session-relevant disconnect means the user canceled or the Designer died.
    ///
    /// Priority:
    /// - explicit Designer CLOSED → canceled, whatever the exit status.
    /// - crash exit without a close signal → not canceled.
    /// - otherwise canceled only when the owned bridge process has exited.
    /// </summary>
    internal static bool ShouldTreatSessionDisconnectAsCanceled(
        bool designerDisconnectObserved,
        bool hasOwnedBridgeProcessExited,
        bool didOwnedBridgeProcessCrash)
    {
        // Priority example: (designerDisconnectObserved: false, hasOwnedBridgeProcessExited: true,
        // didOwnedBridgeProcessCrash: true) returns false. A crash outranks the exit, and only an
        // explicit close outranks a crash.
        if (designerDisconnectObserved)
        {
            return true;
        }

        if (didOwnedBridgeProcessCrash)
        {
            return false;
        }

        return hasOwnedBridgeProcessExited;
    }
}
