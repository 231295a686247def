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
using UI.VisualLighting.Features.Import.Views.Pages;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Settings.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Services;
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
    // ── Account / launcher card visibility ──

    /// <summary>Sign in card — shows only after interactive sign in with valid license.</summary>
    public bool ShowSignInAccountCard => ShowSignInSuccessInfoBar && !SignInCardDismissed && _accountService.License.Info != null && !_accountService.License.IsExpiredActivation;
    /// <summary>Renew license card — shows when license is expired.</summary>
    public bool ShowRenewCard => _accountService.License.IsExpiredActivation;
    /// <summary>
    /// The launch card is hidden behind the license gate, except when the gate is caused by an
    /// expired license.
    /// </summary>
    public bool ShowLaunchCard => !IsLicenseGate || IsExpiredLicense;

    /// <summary>Active license card display state.</summary>
    public LicenseCardViewModel LicenseCard => _licenseCard;

    [RelayCommand] private void DismissSignInCard() { SignInCardDismissed = true; ShowSignInSuccessInfoBar = false; }

    private void StartLoggedInAnimation()
    {
        IsShowingLoggedInMessage = true;
    }

    public void CancelLoggedInAnimation()
    {
        IsShowingLoggedInMessage = false;
    }

    // ── Home card: "preparing workspace" (initialising / signing in) ──

    /// <summary>True when the workspace is being prepared (initialising or signing in).</summary>
    public bool IsPreparingWorkspace
        => CurrentState == UIState.Reset && (RequiresWelcomeGate ? _accountService.IsCheckingCachedSignIn : (_isInitializingPageData || _pageLoadGate.IsSettingsLoadInFlight));

    /// <summary>Re-evaluates preparing workspace and card clickability after background checks finish.</summary>
    public void NotifyPreparingWorkspaceChanged()
    {
        // These derived properties raise no change events of their own, so each one is raised
        // here, and the stall watchdog is re-evaluated.
        OnPropertyChanged(nameof(IsPreparingWorkspace));
        OnPropertyChanged(nameof(DisplayStatusText));
        OnPropertyChanged(nameof(ShowGuidedExportPreparationCard));
        OnPropertyChanged(nameof(IsCardClickable));
        OnPropertyChanged(nameof(IsActionButtonEnabled));
        OnPropertyChanged(nameof(ShowActionButton));
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(ShowActionButtonSpinner));
        OnPropertyChanged(nameof(ShowActionButtonIcon));
        OnPropertyChanged(nameof(ShowGlobeIcon));
        UpdateStallWatchdog();
    }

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

    /// <summary>True when the action button is shown.</summary>
    public bool ShowActionButton
    {
        get
        {
            if (!IsRevitProjectAvailable)
            {
                return false;
            }

            return CurrentState == UIState.CancelRequested
                || _accountService.IsLoginBridgeRetiring
                || IsPreparingWorkspace
                || CanForceSignInFromInitializing
                || CanSignInFromHeader
                || CanLaunchFromHeader;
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

    /// <summary>Label inside the action button (Open Visual® / Sign in / Initializing / Cancelling).</summary>
    public string ActionButtonText
    {
        get
        {
            // "Cancelling" takes priority over every other label, including the forced sign-in.
            if (CurrentState == UIState.CancelRequested || _accountService.IsLoginBridgeRetiring)
            {
                return "Cancelling";
            }

            if (CanForceSignInFromInitializing)
            {
                // Stalled catch-up: let the user ask for a fresh sign-in.
                return "Sign in";
            }

            // For example: preparing on the gate gives "Initializing"; preparing after the first
            // load gives "Loading"; idle on the gate during a browser sign-in gives "Cancel".
            return IsPreparingWorkspace
                ? (RequiresWelcomeGate
                    ? "Initializing"
                    : (_hasCompletedInitialLoad ? "Loading" : "Initializing"))
                : (!RequiresWelcomeGate ? "Open Visual®" : (_accountService.IsLoggingIn ? "Cancel" : "Sign in"));
        }
    }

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

    /// <summary>True when the sign-in failure notice is present.</summary>
    public bool ShowWelcomeAuthErrorBar => WelcomeNotice != null;

    /// <summary>"Cancel" label in the action button.</summary>
    public string BrowserCancelButtonText => "Cancel";

    /// <summary>Export inline status (error/warning glyph), when setup cannot proceed.</summary>
    public InfoBarNotice? StatusNotice => ExportStatusNoticeResolver.Resolve(
        IsRevitProjectAvailable, CurrentState, _accountService.IsSignedIn,
        _licenseVerificationDetail, SurfacedFailure, ActionsFor(SurfacedFailure), _visualSessions.UnsupportedVisualFileVersion);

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

    /// <summary>True when a status/error notice is present.</summary>
    public bool ShowAuthInfoBar => StatusNotice != null;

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

    /// <summary>True when the Email-to-Support button should be visible.</summary>
    public bool ShowEmailSupportButton =>
        CurrentState is UIState.ErrorUnrecoverable or UIState.ErrorGeneral;

    [RelayCommand]
    private void EmailLogsToSupport()
        => SupportEmail.Compose(SurfacedFailure, _loggingService.LogEntriesString, _loggingService);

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

    private void EnsureWelcomeGateSubscription()
    {
        // Subscribe only once; a second subscription would run every account change twice.
        if (_welcomeGateSubscribed) return;
        _welcomeGateSubscribed = true;
        _accountService.PropertyChanged += OnAccountServicePropertyChanged;
    }

    private void OnAccountServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.IsSignedIn):
                if (_accountService.IsSignedIn && RequiresWelcomeGate)
                {
                    // An expired activation always keeps its takeover, regardless of how the
                    // account resolved.
                    if (_accountService.License.IsExpiredActivation)
                    {
                        EnterWelcomeGate();
                    }
                    else
                    {
                        LeaveWelcomeGate();
                        CancelVisible = false;
                        SignInCardDismissed = false;
                        ShowSignInSuccessInfoBar = _accountService.LastSignInWasInteractive;
                        if (_accountService.LastSignInWasInteractive)
                            StartLoggedInAnimation();
                        // Page data is only loaded when a Revit project is open.
                        if (IsRevitProjectAvailable)
                        {
                            _pendingHiddenProjectReload = false;
                            _initTask = InitializePageDataAsync(isWelcomeGateDismissal: true);
                        }
                    }
                }
                else if (!_accountService.IsSignedIn)
                {
                    EnterWelcomeGate();
                    CancelVisible = false;
                    ShowSignInSuccessInfoBar = false;
                    IsShowingLoggedInMessage = false;
                }
                OnPropertyChanged(nameof(ShowLaunchCard));
                NotifyStatusNoticeChanged();
                break;

            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.IsLoggingIn):
                if (RequiresWelcomeGate)
                {
                    // Status text is rewritten only while the gate is shown, so it never replaces
                    // launcher text.
                    if (_accountService.IsLoggingIn)
                    {
                        ShowSignInSuccessInfoBar = false;
                        SignInCardDismissed = false;
                        StatusText = "You are not signed in yet\nGo back to the browser to complete the sign in process";
                    }
                    else
                    {
                        StatusText = WelcomeGateStatusText;
                    }
                    CancelVisible = false;
                }
                OnPropertyChanged(nameof(IsCardClickable));
                OnPropertyChanged(nameof(ShowActionButton));
                OnPropertyChanged(nameof(ActionButtonText));
                OnPropertyChanged(nameof(IsActionButtonEnabled));
                OnPropertyChanged(nameof(IsBrowserOpen));
                break;

            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.IsLoginBridgeRetiring):
                OnPropertyChanged(nameof(IsCardClickable));
                OnPropertyChanged(nameof(IsActionButtonEnabled));
                OnPropertyChanged(nameof(ShowActionButton));
                OnPropertyChanged(nameof(ActionButtonText));
                OnPropertyChanged(nameof(ShowActionButtonSpinner));
                OnPropertyChanged(nameof(ShowActionButtonIcon));
                OnPropertyChanged(nameof(ShowGlobeIcon));
                OnPropertyChanged(nameof(IsBrowserOpen));
                break;

            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.IsCheckingCachedSignIn):
                // A cached-sign-in check finishing during a browser sign-in keeps the browser
                // prompt.
                if (RequiresWelcomeGate && !_accountService.IsLoggingIn)
                {
                    StatusText = WelcomeGateStatusText;
                    CancelVisible = false;
                }
                OnPropertyChanged(nameof(IsPreparingWorkspace));
                OnPropertyChanged(nameof(DisplayStatusText));
                OnPropertyChanged(nameof(IsCardClickable));
                OnPropertyChanged(nameof(IsActionButtonEnabled));
                OnPropertyChanged(nameof(ShowActionButton));
                OnPropertyChanged(nameof(ActionButtonText));
                OnPropertyChanged(nameof(ShowActionButtonIcon));
                OnPropertyChanged(nameof(ShowActionButtonSpinner));
                OnPropertyChanged(nameof(ShowGlobeIcon));
                UpdateStallWatchdog();
                break;

            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.HasAuthError):
                NotifyStatusNoticeChanged();
                NotifyWelcomeNoticeChanged();
                OnPropertyChanged(nameof(ActionButtonText));
                break;

            case nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.License)
                or nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.IsLicenseBlocked)
                or nameof(UI.VisualLighting.Services.Interfaces.IVisualLightingAccountService.HasLicenseError):
                // Expired takeover follows the license immediately — this is what removes it when
                // the activation is renewed.
                OnPropertyChanged(nameof(IsTrialLicense));
                OnPropertyChanged(nameof(IsExpiredLicense));
                OnPropertyChanged(nameof(IsLicenseGate));
                OnPropertyChanged(nameof(IsExpiredOrWelcomeGate));
                OnPropertyChanged(nameof(LicenseNotice));
                OnPropertyChanged(nameof(ShowLicenseErrorBar));
                OnPropertyChanged(nameof(ShowTrialBanner));
                OnPropertyChanged(nameof(TrialBannerMessage));
                OnPropertyChanged(nameof(TrialBannerPrimaryMessage));
                OnPropertyChanged(nameof(TrialBannerSecondaryMessage));
                OnPropertyChanged(nameof(IsCardClickable));
                OnPropertyChanged(nameof(IsActionButtonEnabled));
                OnPropertyChanged(nameof(ShowActionButton));
                OnPropertyChanged(nameof(ActionButtonText));
                OnPropertyChanged(nameof(ShowSignInAccountCard));
                OnPropertyChanged(nameof(ShowExportPreparationSection));
                OnPropertyChanged(nameof(ShowGuidedExportPreparationCard));
                OnPropertyChanged(nameof(IsGuidedExportActionEnabled));
                OnPropertyChanged(nameof(ShowRenewCard));
                OnPropertyChanged(nameof(ShowLaunchCard));
                NotifyStatusNoticeChanged();
                // The gate is re-evaluated after the notifications. An expired activation always
                // forces it; otherwise it is lifted only for a signed-in user.
                if (_accountService.License.IsExpiredActivation)
                    EnterWelcomeGate();
                else if (RequiresWelcomeGate && _accountService.IsSignedIn)
                    LeaveWelcomeGate();
                break;
        }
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

    /// <summary>Designer changed its document or scenario: send WarpDocument if needed, then reflect ready or error state.</summary>
    private void BridgeManager_DesignerDocumentReceived(object? sender, DesignerDocumentReceivedEventArgs e)
    {
        if (!ReferenceEquals(sender, BridgeManager) || BridgeManager == null)
            return;

        OnDesignerStateChanged();
    }

    /// <summary>Reconciles export state with the connected Designer — called on designer pipe and document events.</summary>
    private void OnDesignerStateChanged()
    {
        // Reset means no session is running, so designer events are ignored.
        if (BridgeManager == null || CurrentState == UIState.Reset)
            return;

        // Completed and the import/general error states are final for this session; late designer
        // events must not overwrite them.
        if (CurrentState == UIState.Completed || CurrentState == UIState.ErrorWhileImporting || CurrentState == UIState.ErrorGeneral)
            return;

        WarpRevitDocument? document = WarpDocument;

        // Send the project at most once per bridge. The in-flight flag covers events that arrive
        // while a send is still running. Returning here leaves the Designer's answer to the next
        // designer event.
        if (document != null && BridgeManager.IsDesignerConnected && !SendToDesignerYet && !_sendToDesignerInFlight)
        {
            SendWarpDocumentToDesignerAsync(BridgeManager, document)
                .FireAndForget(_loggingService, nameof(SendWarpDocumentToDesignerAsync));
            return;
        }

        // Designer signalled a document failure: recoverable or unrecoverable.
        if (BridgeManager.DesignerDocScenario == DesignerDocScenario.Error_Unrecoverable)
        {
            CurrentState = UIState.ErrorUnrecoverable;
        }
        else if (BridgeManager.DesignerDocScenario == DesignerDocScenario.Error_Recoverable)
        {
            CurrentState = UIState.ErrorRecoverable;
        }
        else if (BridgeManager.DesignerDocument != null)
        {
            // Fill the fallback catalogs before the document is published to DesignerDocument and
            // the Import page.
            LuminaireDefinitionRules.PopulateFallbackCatalogs(BridgeManager.DesignerDocument.LuminaireDefinitions);
            DesignerDocument = BridgeManager.DesignerDocument;
            // Session-dirtiness baseline: the project as the Designer returned it.
            HasSessionDocument = true;
            // Import and page state are set before navigating, so the Import page opens in the
            // completed state.
            ImportState = ImportState.Ready;
            CurrentState = UIState.Completed;
            // Load the material catalog for the Import page.
            _materialCatalog.LoadMaterialsAsync(DesignerDocument)
                .FireAndForget(_loggingService, "LoadMaterialsAsync");
            _navigationService.Navigate(typeof(ImportPage));
        }
        else if (!BridgeManager.IsDesignerConnected && CurrentState == UIState.WaitingForCompletion)
        {
            // Designer window closed without delivering a document.
            ReconcileDesignerDisconnectAsync(BridgeManager)
                .FireAndForget(_loggingService, nameof(ReconcileDesignerDisconnectAsync));
        }
    }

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
        if (_bridgeOwner.IsOwnedBridgeProcessRunning)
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
        if (!_bridgeOwner.HasOwnedBridgeProcessExited)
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

    /// <summary>Registers the read-only Revit view-data RPC.</summary>
    private void RegisterBridgeRpcHandlers(BridgeManager bridge)
    {
        bridge.RegisterRpcHandler<GetRevitViewDataRequest, RevitViewDataResponse>(
            "VisualLighting.GetRevitViewData",
            RpcMethods.GetRevitViewData,
            request => RevitViewDataRpcHandler.HandleAsync(
                request,
                viewDataHandler.RaiseAsync,
                _loggingService,
                "BRIDGE RPC"));
    }

    /// <summary>True when the WarpBridge process is running (independent of pipe state).</summary>
    private bool IsWarpBridgeRunning() => _bridgeOwner.IsBridgeProcessRunning;

    /// <summary>Sends the current WarpDocument over the pipe.</summary>
    private Task SendWarpDocumentToDesignerAsync(BridgeManager bridge, WarpRevitDocument document)
        => _designerSender.SendAsync(bridge, document);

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

    /// <summary>Clears <see cref="BridgeManager"/> when no bridge process and no lease remain (stale reference after crash or close).</summary>
    private void ClearStaleBridgeManagerIfNeeded()
    {
        // A running process keeps the reference, even when the pipe is down.
        if (IsWarpBridgeRunning())
            return;

        // Nothing to clear: the owner holds no bridge and neither does this ViewModel.
        if (!_bridgeOwner.HasActiveBridge && BridgeManager == null)
            return;

        _loggingService?.LogDebug("[BRIDGE] Clearing stale BridgeManager; no WarpBridge process is running.");

        DetachBridgeManagerHandlers(BridgeManager);
        try
        {
            // Close failures are only logged at debug level; BridgeManager is cleared whatever
            // happens.
            if (_bridgeOwner.HasActiveBridge)
                _bridgeOwner.CloseBridgeManager();
        }
        catch (Exception ex)
        {
            _loggingService?.LogDebug(ex, "[BRIDGE] Failed while clearing stale BridgeManager.");
        }

        BridgeManager = null;
    }

    private void CloseLaunchBridgeForRetry()
    {
        CloseBridge("Closing failed launch bridge so the next attempt starts cleanly.");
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
