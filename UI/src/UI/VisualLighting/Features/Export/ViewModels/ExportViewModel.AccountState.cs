/*
 * Drives the export page's account, licence and designer-bridge state. Changes on the account
 * service arrive in OnAccountServicePropertyChanged. That handler moves WelcomeStage between
 * NeedsSignIn and None, rewrites the title, status and card fields, and raises change
 * notifications for the computed properties here, which read the service flags directly. Getters
 * such as ActionButtonText and AuthInfoBarTitle choose their text by testing states in a fixed
 * priority order. Bridge events flow through OnDesignerStateChanged, which either starts
 * SendWarpDocumentToDesignerAsync once the designer connects or maps the returned scenario to an
 * error state or the import page. SendToDesignerYet and _sendToDesignerInFlight together keep one
 * document from being sent twice, and the clear and close helpers detach handlers before dropping
 * BridgeManager.
 */
#nullable enable
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Import.Views.Pages;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Settings.ViewModels;
using UI.VisualLighting.Features.Settings.Views.Pages;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;
using VisualRevitAddin.Core.Warp;
using Warp.BridgeCore.Models;
using RevitView = Autodesk.Revit.DB.View;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using WinMessageBox = System.Windows.MessageBox;
using Turbolift;
using Turbolift.WarpClasses;
using IVisualAccountService = UI.VisualLighting.Services.AccountService;
namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel : ObservableObject,
        IRequiresExternalEventInit,
        IExportReferenceViewStateSync,
        IPhasingPolicyContext,
        IVisualLightingDataReset,
        IHostDocumentClosingHandler
    {
        /// <summary>True when authenticated and NOT in a licence-expired state.</summary>
        public bool ShowSignInAccountCard
        {
            get
            {
                // All four conditions must hold. Dismissing the card or clearing the success flag
                // hides it, and so does an expired activation, even when LicenseInfo is present.
                return ShowSignInSuccessInfoBar
                    && !SignInCardDismissed
                    && _accountService.LicenseInfo != null
                    && !_accountService.IsExpiredActivation;
            }
        }

        /// <summary>
        /// Seat limit is tested before trial expiry, and trial expiry before plain renewal. If both
        /// the seat limit and trial expiry are true, the seat-limit title wins.
        /// RenewCardDescription uses the same order, so the title and description always describe
        /// the same case.
        /// </summary>
        public string RenewCardTitle =>
            _accountService.IsSeatLimitExceeded
                ? "License Seats In Use"
                : _accountService.IsTrialExpired
                    ? "Purchase a License"
                    : "Renew Your License";

        /// <summary>
        /// In the seat-limit case the service's own LicenseErrorMessage is shown, and the fixed
        /// text is used only when that message is null. An empty string is passed through as it is.
        /// </summary>
        public string RenewCardDescription =>
            _accountService.IsSeatLimitExceeded
                ? _accountService.LicenseErrorMessage ?? "All license seats are currently in use. Sign in to your Visual account to manage active sessions."
                : _accountService.IsTrialExpired
                    ? "Your trial has expired. Purchase a full cloud license to continue using Visual Lighting with complete feature access."
                    : "Your license has expired. Renew your subscription to restore full access and continue your lighting designs.";

        public LicenseCardViewModel LicenseCard => _licenseCardViewModel;

        [RelayCommand]
        private void DismissSignInCard()
        {
            // Either assignment alone would hide ShowSignInAccountCard. SignInCardDismissed stays
            // true until a new interactive sign-in or a browser login start resets it in
            // OnAccountServicePropertyChanged.
            SignInCardDismissed = true;
            ShowSignInSuccessInfoBar = false;
        }

        [RelayCommand]
        private void LogOut() => _accountService.LogOut();

        /// <summary>
        /// Triggers the logged-in message.
        /// </summary>
        private void StartLoggedInAnimation()
        {
            IsShowingLoggedInMessage = true;
        }

        public void CancelLoggedInAnimation()
        {
            IsShowingLoggedInMessage = false;
        }

        /// <summary>
        /// Every stage other than None counts as a gate, NeedsSignIn included.
        /// </summary>
        public bool IsWelcomeGate => WelcomeStage != WelcomeGateStage.None;

        /// <summary>
        /// True only when the welcome gate is showing the sign-in option.
        /// Used to control visibility of the sign-in specific guidance text.
        /// </summary>
        public bool IsWelcomeNeedsSignIn => WelcomeStage == WelcomeGateStage.NeedsSignIn;

        /// <summary>
        /// True while we are waiting for the initial settings load and license validation to complete.
        /// We hold off showing the Sign In / Launch page until this finishes so the user never
        /// sees the sign-in page for a process that is already licensed.
        /// </summary>
        public bool IsPreparingWorkspace =>
            (CurrentState == UIState.Reset)
            && ((IsWelcomeNeedsSignIn
                    ? _accountService.IsCheckingCachedSignIn
                    : (_isInitializingPageData || _loadSettingsInFlight > 0)));

        /// <summary>
        /// Call this to push updated preparing-workspace properties to the UI.
        /// </summary>
        public void NotifyPreparingWorkspaceChanged()
        {
            // IsPreparingWorkspace is true only in the Reset state. On the sign-in gate it follows
            // the cached sign-in check, and otherwise it follows _isInitializingPageData or a
            // positive _loadSettingsInFlight count. Those fields raise no notifications of their
            // own, so code that changes them must call this method for the bound properties to
            // refresh.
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
            UpdatePreparingWorkspaceFallback();
        }

        public bool ShowActionButton
        {
            get
            {
                // With no Revit project available the button is hidden whatever the state.
                // Otherwise any one of the five conditions is enough to show it.
                return IsRevitProjectAvailable &&
                        (CurrentState is UIState.CancelRequested
                                              || IsPreparingWorkspace
                                              || CanForceSignInFromInitializing
                                              || CanSignInFromHeader
                                              || CanLaunchFromHeader);
            }
        }

        public string ActionButtonText
        {
            get
            {
                // Order decides the label: cancelling first, then a forced sign-in from
                // initializing, then preparing, then the sign-in gate, then launch. For example,
                // while preparing on the sign-in gate the label is "Initializing" unless
                // CanForceSignInFromInitializing is true, in which case it is "Sign in", or
                // "Retry" after an auth error.
                if (CurrentState == UIState.CancelRequested) return "Cancelling…";
                // On the initialization screen, show "Sign in" when auth is required (or not yet known to be established)
                // so the user always has a direct path to sign in, including while we are eagerly initializing the UI.
                if (CanForceSignInFromInitializing)
                    return _accountService.HasAuthError
                        ? "Retry"
                        : "Sign in";
                // On the sign-in gate this is always "Initializing". Elsewhere it becomes
                // "Loading" once _hasCompletedInitialLoad is set, so reloads read differently from
                // the first start.
                if (IsPreparingWorkspace)
                    return IsWelcomeNeedsSignIn
                        ? "Initializing"
                        : (_hasCompletedInitialLoad ? "Loading" : "Initializing");
                // While a browser login is running, the same button acts as cancel, so its label
                // changes to match.
                if (IsWelcomeNeedsSignIn)
                    return _accountService.IsLoggingIn
                        ? "Cancel"
                        : (_accountService.HasAuthError
                            ? "Retry"
                            : "Sign in");
                return "Open Visual®";
            }
        }

        public bool ShowWelcomeAuthErrorBar => WelcomeStage == WelcomeGateStage.NeedsSignIn && _accountService.HasAuthError;
        public string WelcomeAuthErrorTitle => "Unable to Sign In";
        /// <summary>
        /// A null, empty or whitespace-only service message all fall back to the fixed text.
        /// </summary>
        public string WelcomeAuthErrorMessage => !string.IsNullOrWhiteSpace(_accountService.AuthErrorMessage)
                                                  ? _accountService.AuthErrorMessage
                                                  : "We couldn't verify your user credentials. Please try again.";

        /// <summary>Title shown on the inline sign-in success InfoBar.</summary>
        public string SignInSuccessTitle => "Visual® Account";

        /// <summary>Message shown on the inline sign-in success InfoBar — includes the user's name.</summary>
        public string SignInSuccessMessage =>
            "Signed in — " + (_accountService.LicenseInfo?.Name ?? "Visual® Account");

        /// <summary>
        /// A closed project shows the bar in any state. WaitingForAuth shows it only while still
        /// signed out, so the bar disappears as soon as sign-in completes, even before CurrentState
        /// moves on.
        /// </summary>
        public bool ShowAuthInfoBar =>
            !IsRevitProjectAvailable ||
            ((CurrentState == UIState.WaitingForAuth && !_accountService.IsSignedIn) ||
             CurrentState == UIState.AuthErrorConnection ||
             CurrentState == UIState.PreviousSessionActiveGate ||
             CurrentState == UIState.ErrorRecoverable ||
             CurrentState == UIState.ErrorUnrecoverable ||
             CurrentState == UIState.ErrorWhileImporting ||
             CurrentState == UIState.ErrorGeneral);

        public InfoBarSeverity AuthInfoBarSeverity
        {
            get
            {
                if (!IsRevitProjectAvailable)
                    return InfoBarSeverity.Warning;
                // A closed project gives Warning before the state is looked at. Every state
                // without its own arm, including AuthErrorConnection and the unrecoverable,
                // general and importing errors, maps to Error.
                return CurrentState switch
                {
                    UIState.WaitingForAuth => InfoBarSeverity.Informational,
                    UIState.PreviousSessionActiveGate => InfoBarSeverity.Warning,
                    UIState.ErrorRecoverable => InfoBarSeverity.Warning,
                    _ => InfoBarSeverity.Error,
                };
            }
        }

        public string AuthInfoBarTitle
        {
            get
            {
                // Each state for which ShowAuthInfoBar is true has its own title below, so the
                // last fallback is reached only when the title is read while the bar is hidden.
                if (!IsRevitProjectAvailable)
                    return "Revit Project Closed";
                if (CurrentState == UIState.WaitingForAuth)
                    return "Sign-In Required";
                if (CurrentState == UIState.AuthErrorConnection)
                    return "License Verification Failed";
                if (CurrentState == UIState.PreviousSessionActiveGate)
                    return "Session Already Active";
                if (CurrentState == UIState.ErrorRecoverable ||
                    CurrentState == UIState.ErrorUnrecoverable ||
                    CurrentState == UIState.ErrorGeneral)
                    return "Visual Lighting Closed Unexpectedly";
                if (CurrentState == UIState.ErrorWhileImporting)
                    return "Error Applying Changes";
                return "Unable to Sign In";
            }
        }

        public string AuthInfoBarMessage
        {
            get
            {
                if (!IsRevitProjectAvailable)
                    return "The active Revit project was closed. Open or activate a Revit project to continue exporting to Visual Lighting.";
                if (CurrentState == UIState.WaitingForAuth)
                    return "Continue in your browser to sign in to Visual Lighting.";
                // AuthMessage is joined after a space, and TrimEnd strips trailing whitespace from
                // the joined text. For example, an AuthMessage of "Timeout. " yields "Unable to
                // verify your Visual Lighting license. Timeout."
                if (CurrentState == UIState.AuthErrorConnection)
                    return !string.IsNullOrEmpty(AuthMessage)
                        ? ("Unable to verify your Visual Lighting license. " + AuthMessage).TrimEnd()
                        : "Unable to verify your Visual Lighting license.";
                if (CurrentState == UIState.PreviousSessionActiveGate)
                    return "Close the previous Visual Lighting session before starting a new one.";
                if (CurrentState == UIState.ErrorRecoverable)
                    return "An error occurred while Visual Lighting was running. Click Recover to restore from the last autosave.";
                // A non-empty AuthMessage replaces the default text entirely rather than being
                // appended to it.
                if (CurrentState == UIState.ErrorUnrecoverable)
                    return !string.IsNullOrEmpty(AuthMessage) ? AuthMessage : "No recovery data is available. Any unsaved changes have been lost. Reopen Visual Lighting to start again.";
                if (CurrentState == UIState.ErrorWhileImporting)
                    return "An error occurred while applying changes from Visual Lighting to your Revit project. Please contact support for assistance.";
                if (CurrentState == UIState.ErrorGeneral)
                    return !string.IsNullOrEmpty(AuthMessage) ? AuthMessage : " Please contact support for assistance. Close this panel to return to Revit.";
                // Used for states without their own branch. A null service message becomes an
                // empty string, so the binding never receives null.
                return _accountService.AuthErrorMessage ?? string.Empty;
            }
        }

        /// <summary>
        /// Shown only in the two error states where no recover action is offered.
        /// </summary>
        public bool ShowEmailSupportButton =>
            CurrentState is UIState.ErrorUnrecoverable or UIState.ErrorGeneral;

        [RelayCommand]
        private void EmailLogsToSupport()
        {
            var logText = _observableLogger.LogEntriesString ?? string.Empty;
            // Truncate to 1500 chars to stay under Outlook's 2048-char mailto URL limit
            var truncated = logText.Length > 1500 ? logText.Substring(logText.Length - 1500) : logText;
            // The truncation above keeps the tail of the log, so a 4000-character log keeps the
            // characters from index 2500 on. The exception text is appended afterwards at full
            // length and is not cut.
            var exceptionText = _lastException != null ? $"\n\n--- Exception ---\n{_lastException}" : string.Empty;
            // The subject and body are escaped separately, so spaces, newlines, "&" and "=" inside
            // them cannot break the mailto query parameters.
            var subject = Uri.EscapeDataString("Visual(R) Lighting - Error Report");
            var bodyText = $"An error occurred in Visual(R) Lighting.\n\nPlease describe what you were doing:\n\n\n\n--- Logs ---\n{truncated}{exceptionText}";
            var body = Uri.EscapeDataString(bodyText);
            // The escaped subject and body become the query of a mailto URL, which is handed to
            // the shell below.
            var url = $"mailto:support@lighting-support.example?subject={subject}&body={body}";
            try
            {
                // UseShellExecute must be true so the operating system passes the mailto URL to
                // the default mail handler. Without it, Process.Start would try to run the URL as
                // an executable file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the user sees no message.
                _logger.LogWarning(ex, "Failed to open email client for support");
            }
        }

        private void EnsureWelcomeGateSubscription()
        {
            // The flag makes repeated calls attach the handler once. Without it, each call would
            // add another subscription, and every service change would be handled several times.
            if (_welcomeGateSubscribed) return;
            _welcomeGateSubscribed = true;
            _accountService.PropertyChanged += OnAccountServicePropertyChanged;
        }

        /// <summary>
        /// Handles each account-service property change. The getters in this class read the service
        /// directly and raise nothing themselves, so every dependent property must be notified
        /// here. Property names not listed are ignored.
        /// </summary>
        private void OnAccountServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IVisualAccountService.IsSignedIn):
                    // A sign-in seen while already past the gate changes nothing except the
                    // ShowLaunchCard notification at the end.
                    if (_accountService.IsSignedIn && WelcomeStage == WelcomeGateStage.NeedsSignIn)
                    {
                        // With an expired activation, WelcomeStage stays NeedsSignIn, so the gate
                        // remains in place while the launch card and info bars show the licence
                        // problem.
                        if (_accountService.IsExpiredActivation)
                        {
                            // Expired license — stay on launcher page, InfoBars handle messaging.
                            // ShowLaunchCard returns true because IsExpiredLicense is true.
                            TitleText = "Design with Visual®";
                            StatusText = WelcomeGateStatusText;
                            IsVisualLauncher = false;
                            ExportCards = CardVisibilityState.Disabled;
                        }
                        else
                        {
                            // A valid sign-in leaves the gate and turns the page into the launcher
                            // with export cards enabled.
                            WelcomeStage = WelcomeGateStage.None;
                            TitleText = "Design with Visual®";
                            StatusText = LaunchCardStatusText;
                            IsVisualLauncher = true;
                            ExportCards = CardVisibilityState.Visible;
                            CancelVisible = false;
                            // Show the inline sign-in account card on the Export page after an interactive sign-in.
                            SignInCardDismissed = false;
                            // The success bar appears only after an interactive sign-in. A silent
                            // cached sign-in leaves it false.
                            ShowSignInSuccessInfoBar = _accountService.LastSignInWasInteractive;
                            // Show the "logged in successfully" message.
                            if (_accountService.LastSignInWasInteractive && !_accountService.IsExpiredActivation)
                            {
                                // The logged-in message is shown only for interactive sign-ins.
                                // Cached sign-ins do not show it.
                                StartLoggedInAnimation();
                            }
                            // Proceed to load Revit view data — only if the licence is valid.
                            // Expired-license sign-ins must NOT trigger launch.
                            if (IsRevitProjectAvailable)
                            {
                                // The hidden-project reload flag is cleared before page data
                                // loads. The task is kept in _initTask so other code can observe
                                // or await the same load.
                                _pendingHiddenProjectReload = false;
                                _initTask = InitializePageDataAsync(loadDesignerDocument: true);
                            }
                        }
                    }
                    else if (!_accountService.IsSignedIn)
                    {
                        // Signed out of Jalrotra Live — return to the welcome gate so the user cannot continue.
                        WelcomeStage = WelcomeGateStage.NeedsSignIn;
                        // Sign-out returns the page to the gate from any stage, not only from
                        // None.
                        TitleText = "Design with Visual®";
                        StatusText = WelcomeGateStatusText;
                        IsVisualLauncher = false;
                        ExportCards = CardVisibilityState.Disabled;
                        CancelVisible = false;
                        // Clear the inline success InfoBar and logged-in message after sign-out.
                        ShowSignInSuccessInfoBar = false;
                        IsShowingLoggedInMessage = false;
                    }
                    // Raised for every IsSignedIn change, because ShowLaunchCard depends on it
                    // whichever branch ran.
                    OnPropertyChanged(nameof(ShowLaunchCard));
                    break;

                case nameof(IVisualAccountService.IsLoggingIn):
                    // Outside the sign-in gate, a login state change only raises the notifications
                    // below.
                    if (WelcomeStage == WelcomeGateStage.NeedsSignIn)
                    {
                        // Update status text without leaving NeedsSignIn.
                        if (_accountService.IsLoggingIn)
                        {
                            // User just opened the browser — hide the inline success InfoBar
                            // if it was showing from a recent earlier sign-in.
                            ShowSignInSuccessInfoBar = false;
                            // Cleared so the account card can appear again after this new sign-in
                            // completes.
                            SignInCardDismissed = false;
                        }
                        // The status text switches between the browser prompt and the normal gate
                        // text as the login starts and ends.
                        StatusText = _accountService.IsLoggingIn
                            ? "You are not signed in yet\nGo back to the browser to complete the sign in process"
                            : WelcomeGateStatusText;
                        // Cancel button is gone — keep CancelVisible false
                        CancelVisible = false;
                    }
                    // These notifications run in every stage, because the button and browser state
                    // depend on IsLoggingIn directly.
                    OnPropertyChanged(nameof(IsCardClickable));
                    OnPropertyChanged(nameof(ShowActionButton));
                    OnPropertyChanged(nameof(ActionButtonText));
                    OnPropertyChanged(nameof(IsBrowserOpen));
                    OnPropertyChanged(nameof(ShowGuidedExportTip));
                    break;

                case nameof(IVisualAccountService.IsCheckingCachedSignIn):
                    // Sign-in check finished — if unsigned, update the welcome gate status text.
                    if (WelcomeStage == WelcomeGateStage.NeedsSignIn && !_accountService.IsLoggingIn)
                    {
                        // The status is refreshed only when no browser login is running, so the
                        // "go back to the browser" prompt is not overwritten.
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
                    OnPropertyChanged(nameof(ShowGuidedExportTip));
                    // Also update from the fallback monitor while waiting
                    UpdatePreparingWorkspaceFallback();
                    break;

                case nameof(IVisualAccountService.HasAuthError):
                    // HasAuthError feeds both info bars, their texts and severity, and the "Retry"
                    // label in ActionButtonText.
                    OnPropertyChanged(nameof(ShowAuthInfoBar));
                    OnPropertyChanged(nameof(ShowWelcomeAuthErrorBar));
                    OnPropertyChanged(nameof(AuthInfoBarTitle));
                    OnPropertyChanged(nameof(AuthInfoBarMessage));
                    OnPropertyChanged(nameof(WelcomeAuthErrorMessage));
                    OnPropertyChanged(nameof(AuthInfoBarSeverity));
                    OnPropertyChanged(nameof(ActionButtonText));
                    break;

                case nameof(IVisualAccountService.LicenseInfo):
                    // LicenseInfo supplies the trial banner, the user name in the success message,
                    // and the account, renew and launch cards.
                    OnPropertyChanged(nameof(IsTrialLicense));
                    OnPropertyChanged(nameof(ShowTrialBanner));
                    OnPropertyChanged(nameof(TrialBannerMessage));
                    OnPropertyChanged(nameof(TrialBannerPrimaryMessage));
                    OnPropertyChanged(nameof(TrialBannerSecondaryMessage));
                    OnPropertyChanged(nameof(SignInSuccessMessage));
                    OnPropertyChanged(nameof(ShowSignInAccountCard));
                    OnPropertyChanged(nameof(ShowRenewCard));
                    OnPropertyChanged(nameof(ShowLaunchCard));
                    break;

                case nameof(IVisualAccountService.IsExpiredActivation):
                case nameof(IVisualAccountService.IsSeatLimitExceeded):
                case nameof(IVisualAccountService.IsTrialExpired):
                case nameof(IVisualAccountService.IsLicenseExpired):
                    // All four licence flags share one path. Notifications go out first, and then
                    // the gate transition runs.
                    OnPropertyChanged(nameof(IsTrialLicense));
                    OnPropertyChanged(nameof(IsExpiredLicense));
                    OnPropertyChanged(nameof(IsTrialExpired));
                    OnPropertyChanged(nameof(IsSeatLimitExceeded));
                    OnPropertyChanged(nameof(IsLicenseGate));
                    OnPropertyChanged(nameof(IsExpiredOrWelcomeGate));
                    OnPropertyChanged(nameof(IsLicenseErrorGate));
                    OnPropertyChanged(nameof(ShowLicenseErrorBar));
                    OnPropertyChanged(nameof(IsCardClickable));
                    OnPropertyChanged(nameof(IsActionButtonEnabled));
                    OnPropertyChanged(nameof(ShowActionButton));
                    OnPropertyChanged(nameof(ActionButtonText));
                    OnPropertyChanged(nameof(ShowSignInAccountCard));
                    OnPropertyChanged(nameof(ShowGuidedExportTip));
                    OnPropertyChanged(nameof(ShowExportPreparationSection));
                    OnPropertyChanged(nameof(ShowGuidedExportPreparationCard));
                    OnPropertyChanged(nameof(IsGuidedExportActionEnabled));
                    OnPropertyChanged(nameof(ShowRenewCard));
                    OnPropertyChanged(nameof(ShowLaunchCard));
                    OnPropertyChanged(nameof(RenewCardTitle));
                    OnPropertyChanged(nameof(RenewCardDescription));
                    // Handle runtime expiry — user is signed in but their subscription/trial
                    // has expired.  Send them back to the welcome gate and check again.
                    if (_accountService.IsExpiredActivation)
                    {
                        // Runs on every change of any of the four flags while the activation is
                        // expired, even if the gate is already showing. Reassigning the same
                        // values is harmless.
                        WelcomeStage = WelcomeGateStage.NeedsSignIn;
                        TitleText = "Design with Visual®";
                        StatusText = WelcomeGateStatusText;
                        IsVisualLauncher = false;
                        ExportCards = CardVisibilityState.Disabled;
                    }
                    else if (WelcomeStage == WelcomeGateStage.NeedsSignIn && _accountService.IsSignedIn)
                    {
                        // License is valid again — leave the welcome gate.
                        WelcomeStage = WelcomeGateStage.None;
                        // The gate is left only when signed in. A valid but signed-out state stays
                        // on NeedsSignIn.
                        TitleText = "Design with Visual®";
                        StatusText = LaunchCardStatusText;
                        IsVisualLauncher = true;
                        ExportCards = CardVisibilityState.Visible;
                    }
                    break;

                case nameof(IVisualAccountService.IsLicenseBlocked):
                case nameof(IVisualAccountService.HasLicenseError):
                    // Blocked or errored licences only refresh the dependent bindings, and no
                    // stage transition happens here.
                    OnPropertyChanged(nameof(IsLicenseErrorGate));
                    OnPropertyChanged(nameof(IsLicenseGate));
                    OnPropertyChanged(nameof(IsExpiredOrWelcomeGate));
                    OnPropertyChanged(nameof(ShowLicenseErrorBar));
                    OnPropertyChanged(nameof(IsExpiredLicense));
                    OnPropertyChanged(nameof(IsCardClickable));
                    OnPropertyChanged(nameof(IsActionButtonEnabled));
                    OnPropertyChanged(nameof(ShowActionButton));
                    OnPropertyChanged(nameof(ShowGuidedExportTip));
                    OnPropertyChanged(nameof(ShowExportPreparationSection));
                    OnPropertyChanged(nameof(ShowGuidedExportPreparationCard));
                    OnPropertyChanged(nameof(IsGuidedExportActionEnabled));
                    OnPropertyChanged(nameof(ShowLaunchCard));
                    break;

                case nameof(IVisualAccountService.LicenseErrorMessage):
                    // Both texts can embed licence or auth messages, so they are refreshed when
                    // the service message changes.
                    OnPropertyChanged(nameof(RenewCardDescription));
                    OnPropertyChanged(nameof(AuthInfoBarMessage));
                    break;
            }
        }

        private void BridgeManager_DesignerDocumentReceived(object? sender, DesignerDocumentReceivedEventArgs e)
        {
            // Events from any manager other than the current BridgeManager are ignored, for
            // example a manager that was replaced after a retry.
            if (sender != BridgeManager || BridgeManager == null)
            {
                return;
            }
            OnDesignerStateChanged();
        }

        /// <summary>
        /// Interprets a bridge event. In Reset, Completed and CancelRequested it returns at once,
        /// so events arriving after a session has finished or been cancelled change nothing.
        /// </summary>
        private void OnDesignerStateChanged()
        {
            var bridge = BridgeManager;
            if (bridge is null) return;
            if (CurrentState == UIState.Reset) return;
            if (CurrentState is UIState.Completed or UIState.CancelRequested) return;

            // The send branch takes precedence over the scenario checks. SendToDesignerYet blocks
            // a resend after a successful send, and _sendToDesignerInFlight blocks one while the
            // launch wait is still running.
            if (bridge.IsDesignerConnected && !SendToDesignerYet && !_sendToDesignerInFlight)
            {
                var document = WarpDocument;
                if (document is null)
                {
                    _logger.LogError("[BRIDGE] Designer connected before a WarpRevitDocument was available; aborting send.");
                    // AuthInfoBarMessage shows AuthMessage for ErrorGeneral, so this text replaces
                    // the generic support message.
                    AuthMessage = "Visual Lighting opened before Revit finished preparing the project. Close this panel and try again.";
                    CurrentState = UIState.ErrorGeneral;
                    return;
                }
                // Not awaited, so the event handler returns immediately, and failures are logged
                // through FireAndForget. The return skips the scenario checks for this event.
                SendWarpDocumentToDesignerAsync(bridge, document).FireAndForget(_logger, nameof(SendWarpDocumentToDesignerAsync));
                return;
            }

            // Unrecoverable is tested before recoverable, and both are tested before a returned
            // document is accepted.
            if (bridge.DesignerDocScenario == DesignerDocScenario.Error_Unrecoverable)
            {
                CurrentState = UIState.ErrorUnrecoverable;
            }
            else if (bridge.DesignerDocScenario == DesignerDocScenario.Error_Recoverable)
            {
                CurrentState = UIState.ErrorRecoverable;
            }
            else if (bridge.DesignerDocument != null)
            {
                // Fallback catalogs are filled from the returned luminaire definitions before the
                // document is published to DesignerDocument.
                LuminaireDefinitionRules.PopulateFallbackCatalogs(bridge.DesignerDocument.LuminaireDefinitions);
                DesignerDocument = bridge.DesignerDocument;
                HasSessionDocument = true;
                ImportState = ImportState.Ready;
                // Set Completed so the Export page shows "Visual is Open" while the
                // InfoBar and sign-in card suppression takes effect on the Import page.
                CurrentState = UIState.Completed;
                // Load material swatches from the Designer DB in the background — non-blocking.
                _importMaterialService.LoadFromRevitWithDesignerAsync(DesignerDocument).FireAndForget(_logger, nameof(_importMaterialService.LoadFromRevitWithDesignerAsync));
                // Navigation happens after CurrentState is Completed, so later bridge events are
                // ignored by the early returns above.
                _navigationService.Navigate(typeof(ImportPage));
            }
            else if (!bridge.IsDesignerConnected && CurrentState == UIState.WaitingForCompletion)
            {
                // A designer closing without a document counts as cancellation only in
                // WaitingForCompletion. In other states, such as WaitingForResponse, this event is
                // ignored.
                _logger.LogWarning("[BRIDGE] Designer closed without returning a WarpDesignerDocument; treating session as canceled.");
                // The session is torn down first, then page data reloads without a designer
                // document so the user can start again.
                TearDownSession(false);
                // Refresh to IDLE so user can try again
                _initTask = InitializePageDataAsync(loadDesignerDocument: false);
            }
        }

        private void RegisterBridgeRpcHandlers(BridgeManager bridge)
        {
            // Requests under this RPC name are passed to RevitViewDataRpcHandler.HandleAsync, with
            // viewDataHandler.RaiseAsync as the data source and "BRIDGE RPC" as the log tag.
            bridge.RegisterRpcHandler(
                "VisualLighting.GetRevitViewData",
                RpcMethods.GetRevitViewData,
                async (GetRevitViewDataRequest request) => await RevitViewDataRpcHandler.HandleAsync(
                    request,
                    viewDataHandler.RaiseAsync,
                    _logger,
                    "BRIDGE RPC"));
        }

        /// <summary>
        /// Reports whether the bridge process is alive. ClearStaleBridgeManagerIfNeeded keeps the
        /// current manager whenever this is true.
        /// </summary>
        private bool IsWarpBridgeRunning() => _bridgeLaunchService.IsBridgeProcessRunning;

        /// <summary>
        /// Waits for WarpDesigner to signal it is ready (or detects it is already running),
        /// explains to the user what is about to happen, then sends the WarpRevitDocument
        /// to WarpBridge.  Shows a friendly tip that WarpDesigner takes 30–40 seconds to load.
        /// </summary>
        private async Task SendWarpDocumentToDesignerAsync(BridgeManager bridge, WarpRevitDocument document)
        {
            // Show a modal dialog explaining what is about to happen, and wait until:
            //   a) WarpDesigner is already running (no launch needed), OR
            //   b) WarpDesigner sends MSG_WARP_DESIGNER_READY (fires OnDesignerConnected in the background), OR
            //   c) 75-second timeout expires (whichever comes first)
            //
            // The dialog itself is the primary loading indicator — it tells the user
            // Visual is opening and typically takes 30–40 seconds.
            _sendToDesignerInFlight = true;
            // The flag is set before awaiting, so bridge events during the wait do not start a
            // second send. ConfigureAwait(true) resumes on the captured UI context, which the
            // dialog close and the bound state changes after this line need.
            bool dialogWasShown = await _visualLaunchDialog.ShowAndWaitAsync(TimeSpan.FromSeconds(75)).ConfigureAwait(true);

            // When ShowAndWaitAsync reports that no dialog was shown, there is nothing to close.
            if (dialogWasShown)
            {
                // Always close the dialog after the wait completes — designer connected or timed out.
                _visualLaunchDialog.Close();
            }

            // Guard against a race: the user may have cancelled while we waited.
            if (CurrentState is UIState.Reset or UIState.CancelRequested)
            {
                // Every early exit clears the in-flight flag, so a later connect event can start
                // the send again.
                _sendToDesignerInFlight = false;
                return;
            }

            // If the bridge connection failed while we were waiting, don't send — just abort.
            if (!bridge.IsDesignerConnected && BridgeManager?.IsConnected != true)
            {
                // Reached only when the designer is not connected and the current BridgeManager is
                // null or not connected. If the bridge itself is connected, the send goes ahead
                // even before the designer reports in.
                _logger.LogWarning("[BRIDGE] WarpDesigner not connected after wait; aborting send.");
                _sendToDesignerInFlight = false;
                return;
            }

            _sendToDesignerInFlight = true;
            // WaitingForResponse covers the synchronous send call, and success moves it on to
            // WaitingForCompletion.
            CurrentState = UIState.WaitingForResponse;

            _logger.LogDebug("[BRIDGE] Sending WarpRevitDocument to WarpDesigner (designerConnected={Connected}).", bridge.IsDesignerConnected);
            bool sent = bridge.SendWarpRevitDocument(document);

            if (sent)
            {
                // SendToDesignerYet now blocks the send branch in OnDesignerStateChanged.
                // _sendToDesignerInFlight is left true on success and is not cleared here.
                SendToDesignerYet = true;
                CurrentState = UIState.WaitingForCompletion;
                _logger.LogDebug("[BRIDGE] Send completed; waiting for WarpDesignerDocument.");
            }
            else
            {
                // On failure, both flags and HasSessionDocument are reset and the state returns to
                // Initialized, so a later attempt starts from scratch.
                _sendToDesignerInFlight = false;
                _logger.LogError("[BRIDGE] SendWarpRevitDocument returned false. Resetting for another attempt.");
                HasSessionDocument = false;
                SendToDesignerYet = false;
                CurrentState = UIState.Initialized;
            }
        }

        private void ClearStaleBridgeManagerIfNeeded()
        {
            // While the bridge process runs, its manager is kept even if it looks idle.
            if (IsWarpBridgeRunning())
            {
                return;
            }
            // Clears when either the launch service still holds a bridge or this view model still
            // references one.
            if (_bridgeLaunchService.HasActiveBridge || BridgeManager != null)
            {
                _logger?.LogDebug("[BRIDGE] Clearing stale BridgeManager; no WarpBridge process is running.");
                // Handlers are detached before closing, so events raised by the closing manager no
                // longer reach this view model.
                DetachBridgeManagerHandlers(BridgeManager);
                // A close failure is logged at debug level and clearing continues, so
                // BridgeManager is set to null even if closing throws.
                try { if (_bridgeLaunchService.HasActiveBridge) _bridgeLaunchService.CloseBridgeManager(); } catch (Exception ex) { _logger?.LogDebug(ex, "[BRIDGE] Failed while clearing stale BridgeManager."); }
                BridgeManager = null;
            }
        }

        /// <summary>
        /// Closes a failed launch attempt's BridgeManager so the next button click starts from a clean bridge state.
        /// </summary>
        private void CloseLaunchBridgeForRetry()
        {
            // Without a manager there is nothing to close, and the send flags are left as they
            // are.
            if (BridgeManager == null) return;
            _logger?.LogDebug("[BRIDGE] Closing failed launch bridge so the next attempt starts cleanly.");
            DetachBridgeManagerHandlers(BridgeManager);
            // A close failure is only logged, and the reset below still runs.
            try { _bridgeLaunchService.CloseBridgeManager(); } catch (Exception ex) { _logger?.LogWarning(ex, "[BRIDGE] Failed while closing failed launch bridge."); }
            BridgeManager = null;
            // Both send flags are cleared so the next launch's connect event can send the document
            // again.
            SendToDesignerYet = false;
            _sendToDesignerInFlight = false;
        }
    }
}
#nullable restore
