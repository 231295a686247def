/*
 * Holds the sign-in and license state the UI binds to and gets it by running bridge sessions. At
 * startup, activation calls RefreshLicenseAsync, which asks a short-lived silent bridge session
 * for the license, while LogInAsync starts an interactive sign-in bridge. Both paths pass their
 * result to ApplyBridgeLicenseResultIfCurrent, which drops a result when _authStateVersion has
 * moved on since the caller took its snapshot, so a late refresh cannot undo a sign-out or a newer
 * login. A login first cancels any transient refresh and waits for it, then waits for a retiring
 * login bridge, then checks for an ownership conflict, and only then starts its own bridge.
 * _loginBridgePhase (idle, cancellable, closing) decides which of LogInAsync, CancelLogin and the
 * background monitor closes or waits for a login bridge. Sign-out bumps the version first and
 * clears the cache and license state after any awaited bridge call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Warp.BridgeCore.Models;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Services;

/// <summary>
/// Authentication state associated with the current bridge client.
/// </summary>
public sealed partial class AccountService : ObservableObject
{
    /// <summary>
    /// Given to the refresh gate as its automatic refresh interval; the skip message in
    /// RefreshLicenseAsync reports a cooldown for automatic reprobes.
    /// </summary>
    private static readonly TimeSpan DefaultAutomaticRefreshInterval = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Folder under the per-user local application data folder that ClearAuthCache deletes
    /// recursively, both on sign-out and after an unsuccessful interactive login.
    /// </summary>
    private static readonly string AuthCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lumenor Works", "Visual Lighting", "3.0",
        "Visual Project Manager", "AuthCache");
    /// <summary>
    /// Poll period while a new login waits for a cancelled login bridge to exit; with 40 attempts
    /// the wait lasts about 5 s.
    /// </summary>
    private static readonly TimeSpan LoginBridgeDrainInterval = TimeSpan.FromMilliseconds(125);
    /// <summary>
    /// Poll period of the background monitor started by CancelLogin; with 40 attempts it waits
    /// about 10 s before leaving the closing phase anyway.
    /// </summary>
    private static readonly TimeSpan LoginBridgeMonitorInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Held while a license result is applied and while sign-out clears state, so IsSignedIn and
    /// the license service never get out of step.
    /// </summary>
    private readonly Object _licenseStateLock = new();
    /// <summary>
    /// Guards _transientBridgeCts, _transientBridgeCompletion and _isWindowClosing, so a session
    /// registers and the window-closing check happen as one step.
    /// </summary>
    private readonly Object _transientBridgeLock = new();
    /// <summary>
    /// Allows one refresh in flight; TryEnter hands out a lease that RefreshLicenseAsync must
    /// dispose, and Abandon releases it from outside.
    /// </summary>
    private readonly LicenseRefreshGate _licenseRefreshGate =
        new(DefaultAutomaticRefreshInterval);

    /// <summary>
    /// Written only by ApplyBridgeLicenseResultIfCurrent and the two sign-out steps.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogIn))]
    [NotifyPropertyChangedFor(nameof(IsLicenseBlocked))]
    [NotifyPropertyChangedFor(nameof(HasLicenseError))]
    private bool _isSignedIn;

    /// <summary>
    /// True for the whole of LogInAsync. While set, new transient sessions are refused, an
    /// acquiring session is superseded, and protected-launch and user refreshes return false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogIn))]
    [NotifyPropertyChangedFor(nameof(SignInDescription))]
    private bool _isLoggingIn;

    /// <summary>
    /// Set by activation when no license result is loaded yet. Only the call that set it clears it,
    /// and login, abort and window close also reset it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogIn))]
    [NotifyPropertyChangedFor(nameof(SignInDescription))]
    private bool _isCheckingCachedSignIn;

    /// <summary>
    /// True only when the latest applied result authenticated and came from an interactive login.
    /// </summary>
    [ObservableProperty]
    private bool _lastSignInWasInteractive;

    /// <summary>
    /// Set when another bridge holds or blocks the bridge, for example after an ownership conflict;
    /// while true, CanLogIn is false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLogIn))]
    private bool _isBridgeActive;

    /// <summary>
    /// Set together with AuthErrorMessage, and sometimes AuthWorkflowFailure, by the login and
    /// ownership paths; DismissAuthError clears all three.
    /// </summary>
    [ObservableProperty]
    private bool _hasAuthError;

    [ObservableProperty]
    private string? _authErrorMessage;

    /// <summary>
    /// Forwards straight to the gate, so a change takes effect on the gate's next automatic check.
    /// </summary>
    internal TimeSpan AutomaticRefreshInterval
    {
        get => _licenseRefreshGate.AutomaticRefreshInterval;
        set => _licenseRefreshGate.AutomaticRefreshInterval = value;
    }

    /// <summary>
    /// All three flags raise change notifications for this property, so bindings update whenever
    /// any of them changes.
    /// </summary>
    public bool CanLogIn => !IsSignedIn && !IsLoggingIn && !IsBridgeActive;

    /// <summary>
    /// True while a cancelled login's bridge process is still shutting down.
    /// </summary>
    public bool IsLoginBridgeRetiring => IsLoginBridgeClosing && IsWarpBridgeProcessRunning();

    public string SignInDescription
    {
        get
        {
            // The cached-check text wins over the login text when both flags happen to be set.
            if (IsCheckingCachedSignIn)
            {
                return "Getting your lighting workspace ready";
            }

            return IsLoggingIn
                ? "Continue in your browser to sign in or sign up"
                : "Visual® account required to get started";
        }
    }

    /// <summary>
    /// Current license state from the license service.
    /// </summary>
    public LicenseState License => _licenseService.State;

    /// <summary>True if the license status indicates a hard block (used for logging/diagnostics).</summary>
    public bool HasLicenseError => IsSignedIn && License.HasResult &&
                                   !License.HasActiveValidLicense &&
                                   !License.IsExpiredActivation;

    /// <summary>
    /// True when the user's license blocks the app.
    /// </summary>
    public bool IsLicenseBlocked => License.HasResult && !License.HasActiveValidLicense &&
                                    (IsSignedIn || License.IsExpiredActivation);

    /// <summary>
    /// The public constructor never starts activation; callers start it through
    /// RefreshSignedInState or RefreshAuthState.
    /// </summary>
    public AccountService(
        BridgeManagerService bridgeService,
        IAppearanceService appearanceService,
        ILogger<AccountService> logger,
        LicensingService licenseService)
        : this(bridgeService, appearanceService, logger, licenseService, activateOnStartup: false)
    {
    }

    internal AccountService(
        BridgeManagerService bridgeService,
        IAppearanceService appearanceService,
        ILogger<AccountService> logger,
        LicensingService licenseService,
        bool activateOnStartup)
    {
        _bridgeService = bridgeService;
        _appearanceService = appearanceService;
        _logger = logger;
        _licenseService = licenseService;
        // Subscribes for the service's lifetime, so every change to the license state is re-raised
        // as this object's derived properties.
        _licenseService.PropertyChanged += OnLicenseServicePropertyChanged;
        // When true, activation starts at once without being awaited; its failures go to the
        // logger.
        if (activateOnStartup)
        {
            ActivateAndRefreshLicenseAsync().FireAndForget(_logger, nameof(ActivateAndRefreshLicenseAsync));
        }
    }

    private void OnLicenseServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so those cases are handled
        // the same as a State change.
        if (e.PropertyName is null or "" or nameof(LicensingService.State))
        {
            OnPropertyChanged(nameof(License));
            OnPropertyChanged(nameof(IsLicenseBlocked));
            OnPropertyChanged(nameof(HasLicenseError));
            RaiseLicenseFacts();
        }
    }

    /// <summary>
    /// Marks that a purchase flow was opened.
    /// </summary>
    public void NotifyPurchaseInitiated()
    {
        // Sets the flag that RefreshLicenseAfterPurchaseAsync checks; calling this twice has the
        // same effect as calling it once.
        Interlocked.Exchange(ref _purchaseRefreshPending, 1);
    }

    /// <summary>
    /// If a purchase was recently triggered, asks the bridge to re-validate the license.
    /// </summary>
    public async Task RefreshLicenseAfterPurchaseAsync()
    {
        // Returns at once unless a purchase was marked since the last successful refresh or
        // sign-out.
        if (Volatile.Read(ref _purchaseRefreshPending) == 0)
        {
            return;
        }

        // A failed refresh leaves the purchase refresh pending so the next request tries again.
        var refresh = RefreshLicenseAsyncOverride;
        // When RefreshLicenseAsyncOverride is set, it replaces the bridge refresh, and its return
        // value decides whether the pending flag is cleared.
        var refreshed = refresh is not null
            ? await refresh()
            : await RefreshLicenseAsync(LicenseRefreshReason.AfterPurchase);
        if (refreshed)
        {
            Interlocked.Exchange(ref _purchaseRefreshPending, 0);
        }
    }

    /// <summary>
    /// Re-validates the cached token by running a transient bridge session and
    /// asking it for the current license. Returns true when the bridge was reached.
    /// </summary>
    public async Task<bool> RefreshLicenseAsync(LicenseRefreshReason reason)
    {
        // Focus and diagnostics probes re-check a session that is already established. They are
        // subject to the gate's cooldown, and their result is applied only while the user is still
        // signed in.
        var isEstablishedSessionReprobe = reason is LicenseRefreshReason.HostFocusGained
            or LicenseRefreshReason.Diagnostics;
        // Only activation accepts the bridge's cached answer; every other reason forces the bridge
        // to re-validate.
        var forceRefresh = reason != LicenseRefreshReason.Activation;
        // Only user-requested refreshes report a bridge conflict to the UI; the other reasons go
        // on to the gate and the session, which may fail quietly.
        if (reason == LicenseRefreshReason.UserRequested && ReportIfVisualLightingHoldsTheBridge())
        {
            // The bridge belongs to Visual Lighting. A host refresh cannot
            // perform a license request here; this is not authorization evidence.
            return false;
        }

        // Refused when a refresh is already in flight or, for reprobes, while the cooldown is
        // active. An acquired lease is always disposed in the finally block.
        if (_licenseRefreshGate.TryEnter(
                isEstablishedSessionReprobe,
                out var refreshLease) is false)
        {
            _logger.LogDebug(isEstablishedSessionReprobe
                ? "[Account] Automatic license refresh skipped — one is in flight or the cooldown is active"
                : "[Account] License refresh skipped — one is already in flight");
            return false;
        }

        // Raised after entry because IsRefreshingLicense reads the gate's in-flight state.
        OnPropertyChanged(nameof(IsRefreshingLicense));
        // A login or sign-out during this refresh increments the version, so the results below are
        // then discarded instead of applied.
        var refreshVersion = Volatile.Read(ref _authStateVersion);

        try
        {
            // Returns false without running the callback when a login is in progress, the window
            // is closing, no session is acquired, or the two-minute timeout or a cancellation
            // fires.
            var refreshCompleted = await RunTransientBridgeSessionAsync(async bridge =>
            {
                var appVersion = Turbolift.Utilities.InstallerVersion().ToString();
                var result = await bridge.GetLicenseAsync(
                    appVersion,
                    forceRefresh);

                // On activation, an expired trial or license is applied first (it counts as
                // authenticated, so the user shows as signed in with the expiry) and then asked
                // for again with a forced refresh, so a renewal shows up.
                if (reason == LicenseRefreshReason.Activation &&
                    IsRefreshableExpiry(result))
                {
                    ApplyBridgeLicenseResultIfCurrent(
                        refreshVersion,
                        result,
                        authWasInteractive: false,
                        requireSignedIn: false);
                    result = await bridge.GetLicenseAsync(appVersion, forceRefresh: true);
                }

                // For reprobes, requireSignedIn keeps a background probe from signing back in a
                // user who signed out meanwhile.
                ApplyBridgeLicenseResultIfCurrent(
                    refreshVersion,
                    result,
                    authWasInteractive: false,
                    requireSignedIn: isEstablishedSessionReprobe);
            });

            // Only a callback that completed counts as reaching the bridge for the gate.
            if (refreshCompleted)
            {
                refreshLease.MarkBridgeReached();
            }

            return refreshCompleted;
        }
        catch (Exception exception)
        {
            // Any exception, including one rethrown from the session callback, becomes false, so
            // the purchase refresh and the bootstrap stay pending.
            _logger.LogWarning(exception, "Background license refresh failed");
            return false;
        }
        finally
        {
            // Releases the gate before the notification, so listeners read IsRefreshingLicense as
            // false.
            refreshLease.Dispose();
            OnPropertyChanged(nameof(IsRefreshingLicense));
        }
    }

    /// <summary>
    /// True if a license refresh is currently in flight.
    /// </summary>
    public bool IsRefreshingLicense => _licenseRefreshGate.IsRefreshInFlight;

    /// <summary>
    /// Releases the gate whatever lease is outstanding; used on abort and window close, where the
    /// running refresh may not reach its own finally block in time.
    /// </summary>
    private void EndLicenseRefresh()
    {
        _licenseRefreshGate.Abandon();
        OnPropertyChanged(nameof(IsRefreshingLicense));
    }

    public Task<bool> RefreshLicenseForProtectedLaunchAsync()
    {
        // While a login owns the bridge, returns false without touching the gate.
        return IsLoggingIn
            ? Task.FromResult(false)
            : RefreshLicenseAsync(LicenseRefreshReason.ProtectedLaunch);
    }

    public Task<bool> RefreshLicenseRequestedByUserAsync()
    {
        // Same guard as the protected-launch refresh; a user request made during login does
        // nothing.
        return IsLoggingIn
            ? Task.FromResult(false)
            : RefreshLicenseAsync(LicenseRefreshReason.UserRequested);
    }

    /// <summary>
    /// Expiries that a renewal could clear; activation always sends these back to the bridge
    /// instead of keeping the cached result.
    /// </summary>
    private bool IsBackgroundRefreshableBlock =>
        License.IsTrialExpired || License.IsLicenseExpired;

    /// <summary>
    /// Has two modes. An expiry block refreshes on every call, whatever the bootstrap flag says.
    /// Otherwise a one-time bootstrap runs only while the flag is clear and no license result is
    /// loaded; when a result is already loaded, nothing runs and refreshRan stays false.
    /// </summary>
    internal async Task ActivateAndRefreshLicenseAsync()
    {
        // An expired-license block always goes back to the bridge instead of
        // replaying the cached result.
        if (IsBackgroundRefreshableBlock)
        {
            var refresh = RefreshLicenseAsyncOverride;
            if (refresh is not null)
            {
                await refresh();
            }
            else
            {
                await RefreshLicenseAsync(LicenseRefreshReason.ExpiredLicense);
            }

            return;
        }

        // Set once a bootstrap refresh reaches the bridge, and also by LogInAsync and
        // BeginSignOut, so automatic activation stops once the user has acted.
        if (Volatile.Read(ref _automaticLicenseBootstrapCompleted) != 0)
        {
            return;
        }

        var refreshRan = false;
        var ownsCachedSignInCheck = false;
        try
        {
            // Whenever no license has been loaded yet, attempt an activation.
            if (!License.HasResult)
            {
                // A concurrent call that finds the flag already set does not take ownership, so it
                // cannot clear the flag while the first check is still running.
                if (!IsCheckingCachedSignIn)
                {
                    IsCheckingCachedSignIn = true;
                    ownsCachedSignInCheck = true;
                }

                var scheduled = RefreshLicenseAsyncOverride is not null
                    ? await RefreshLicenseAsyncOverride()
                    : await RefreshLicenseAsync(LicenseRefreshReason.Activation);
                // When the bridge was not reached, the bootstrap flag stays clear, so a later
                // RefreshSignedInState tries again.
                refreshRan = scheduled;
                if (scheduled)
                {
                    Interlocked.Exchange(ref _automaticLicenseBootstrapCompleted, 1);
                }

                if (!scheduled)
                {
                    _logger.LogDebug("[Account] License refresh did not reach the bridge");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Account] License refresh threw during status check");
        }
        finally
        {
            if (ownsCachedSignInCheck)
            {
                IsCheckingCachedSignIn = false;
            }
        }

        // Bridge refreshed but has no license info. Sign the user out so the UI
        // shows a clean signed-out state with the licensing page, rather than a
        // half-stale logged-in state.
        if (refreshRan && IsSignedIn && License.Info is null)
        {
            _logger.LogInformation("[Account] Bridge reached but no license info returned — signing out to restore clean state");
            EnsureSignedOut();
        }
        // If the bridge wasn't reachable, leave IsSignedIn alone so a transient
        // bridge failure doesn't sign the user out.
        else if (!refreshRan && IsSignedIn && License.Info is null)
        {
            _logger.LogDebug("[Account] No license info after refresh (bridge not reached) — keeping auth state; license will be checked on next bridge session");
        }
    }

    /// <summary>
    /// Invalidates every version snapshot taken earlier; called at the start of a login and by
    /// BeginSignOut.
    /// </summary>
    private int NextAuthStateVersion()
    {
        return Interlocked.Increment(ref _authStateVersion);
    }

    /// <summary>
    /// Example: a refresh takes version 7, the user signs out and the version becomes 8, and the
    /// refresh's result checked against 7 is rejected. With requireSignedIn, the user must also
    /// still be signed in.
    /// </summary>
    private bool IsCurrentAuthState(int version, bool requireSignedIn)
    {
        return Volatile.Read(ref _authStateVersion) == version &&
               (!requireSignedIn || IsSignedIn);
    }

    /// <summary>
    /// Uses the current version, so no staleness is checked; only the requireSignedIn rule can
    /// reject the result.
    /// </summary>
    internal bool ApplyBridgeLicenseResult(
        WarpLicenseResult? result,
        bool authWasInteractive,
        bool requireSignedIn = false)
    {
        return ApplyBridgeLicenseResultIfCurrent(
            Volatile.Read(ref _authStateVersion),
            result,
            authWasInteractive,
            requireSignedIn);
    }

    /// <summary>
    /// Under the lock, a stale version returns false and changes nothing. A failed, non-interactive
    /// result while signed in is also ignored, so a background failure never signs the user out.
    /// Otherwise IsSignedIn follows the result. The license service gets the result when it
    /// authenticates or is a displayable rejection, and is cleared otherwise. The return value is
    /// whether the result authenticated.
    /// </summary>
    private bool ApplyBridgeLicenseResultIfCurrent(
        int version,
        WarpLicenseResult? result,
        bool authWasInteractive,
        bool requireSignedIn)
    {
        lock (_licenseStateLock)
        {
            if (!IsCurrentAuthState(version, requireSignedIn))
            {
                return false;
            }

            var authenticated = IsAuthenticatedLicenseResult(result);
            if (!authenticated && !authWasInteractive && IsSignedIn)
            {
                return false;
            }

            // Set before IsSignedIn, so by the time listeners see IsSignedIn change, they can
            // already read how the sign-in happened.
            LastSignInWasInteractive = authenticated && authWasInteractive;
            IsSignedIn = authenticated;
            if (authenticated || IsDisplayableRejectedLicenseResult(result))
            {
                _licenseService.ApplyLicenseResult(result);
            }
            else
            {
                _licenseService.ClearLicense();
            }

            return authenticated;
        }
    }

    internal void AbortCachedSignInCheck()
    {
        CancelTransientBridgeRefresh();
        EndLicenseRefresh();
        IsCheckingCachedSignIn = false;
    }

    internal static string GetLicenseResultMessage(WarpLicenseResult? result)
    {
        // Prefers ErrorMessage, then Message, then the status. For example, both blank with status
        // TrialExpired gives "License status: TrialExpired.".
        if (result is null)
        {
            return "The bridge did not return a license result.";
        }

        var message = string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? result.Message
            : result.ErrorMessage;

        return string.IsNullOrWhiteSpace(message)
            ? $"License status: {result.Status}."
            : message;
    }

    private static bool IsRefreshableExpiry(WarpLicenseResult? result)
    {
        // A null result gives false.
        return result?.Status is LicenseStatus.TrialExpired or
                                 LicenseStatus.LicenseExpired;
    }

    /// <summary>
    /// Confirms the account identity even when the license is expired or over its seat limit;
    /// whether the engine may run is checked separately by IsEngineAuthorizedLicenseResult.
    /// </summary>
    internal static bool IsAuthenticatedLicenseResult(WarpLicenseResult? result)
    {
        if (result is null)
        {
            return false;
        }

        return result.Status is LicenseStatus.Active or
                                LicenseStatus.Trial or
                                LicenseStatus.TrialExpired or
                                LicenseStatus.LicenseExpired or
                                LicenseStatus.SeatLimitExceeded or
                                LicenseStatus.OfflineGrace;
    }

    internal static bool IsEngineAuthorizedLicenseResult(WarpLicenseResult? result)
    {
        if (result is null)
        {
            return false;
        }

        // The pattern binds tighter than &&, so the status must be Active, Trial or OfflineGrace
        // and IsSuccess must also be true.
        return result.Status is LicenseStatus.Active or
                                LicenseStatus.Trial or
                                LicenseStatus.OfflineGrace
            && result.IsSuccess;
    }

    /// <summary>
    /// Statuses that can be reported to an end user without bypassing the
    /// host-side hard block.
    /// </summary>
    internal static bool IsDisplayableRejectedLicenseResult(WarpLicenseResult? result)
    {
        // Only failed results qualify; the license service classifies them, and only expiry or
        // seat-limit failures are shown.
        if (result is null || result.IsSuccess)
        {
            return false;
        }

        var failure = LicensingService.ClassifyActivationFailure(result);
        return failure.IsTrialExpired ||
               failure.IsLicenseExpired ||
               failure.IsSeatLimitExceeded;
    }

    public void RefreshSignedInState()
    {
        // Skipped during login, because the login's own result will set the state.
        if (IsLoggingIn)
        {
            return;
        }

        ActivateAndRefreshLicenseAsync().FireAndForget(_logger, nameof(ActivateAndRefreshLicenseAsync));
    }

    public void RefreshAuthState()
    {
        // Exit any stuck Connecting/Loading state before running activation.
        // Without this, a login that never resolved leaves IsLoggingIn = true
        // and the activation would be skipped.
        CancelLogin();
        // Also recomputes IsBridgeActive, ignoring a bridge that is only retiring from a cancelled
        // login.
        DismissAuthError();
        ActivateAndRefreshLicenseAsync().FireAndForget(_logger, nameof(ActivateAndRefreshLicenseAsync));
    }

    public void DismissAuthError()
    {
        HasAuthError = false;
        AuthErrorMessage = null;
        AuthWorkflowFailure = null;
        IsBridgeActive = !IsLoginBridgeClosing && _bridgeService.HasActiveBridge;
    }

    public async Task LogInAsync()
    {
        // Marks the bootstrap done, so a later automatic activation cannot replace the interactive
        // result.
        Interlocked.Exchange(ref _automaticLicenseBootstrapCompleted, 1);

        // Tear down an expired activation before opening sign-in.
        if (License.IsExpiredActivation)
        {
            _logger.LogInformation(
                "[Account] Clearing expired auth result before starting interactive sign-in");
            // Sign-out increments the version, which is why the login's snapshot is taken only
            // after it.
            await LogOutAsync();
        }

        // Any refresh still holding an older version now has its result discarded.
        var authStateVersion = NextAuthStateVersion();
        // Cancels and replaces the token of an earlier login; CancelLogin cancels this one.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();
        var token = _sessionCts.Token;

        // Set before the transient session is cancelled, so a session being acquired is superseded
        // and no new one can register.
        IsLoggingIn = true;

        // A login owns bridge startup while this operation is active; reset any
        // previous startup state.
        IsCheckingCachedSignIn = false;
        HasAuthError = false;
        AuthErrorMessage = null;
        AuthWorkflowFailure = null;

        try
        {
            CancelTransientBridgeRefresh();

            // Only a transient bridge has to be closed for the login to own it.
            await CloseActiveTransientBridgeForLoginAsync();

            // Give a previously cancelled login bridge time to finish retiring
            // before checking ownership.
            await DrainCancelledLoginBridgeAsync();

            // A Visual Lighting export can take the bridge in the gap between
            // releasing the refresh and acquiring login ownership. Report that
            // ownership rather than showing a sign-in window.
            if (ReportIfVisualLightingHoldsTheBridge())
            {
                return;
            }

            // Phase cancellable marks the coming bridge as belonging to this login, so CancelLogin
            // and the finally block know to close it.
            IsBridgeActive = false;
            Volatile.Write(ref _loginBridgePhase, LoginBridgePhaseCancellable);
            var bridge = _bridgeService.EnsureBridgeManager(
                _appearanceService.IsConsoleVisible,
                UIThread.GetBridgeCallbackDispatcher(),
                debugMode: false,
                startupMode: BridgeStartupMode.SignIn);

            // Polls every 100 ms. A cancelled token makes Task.Delay throw
            // OperationCanceledException, which ends the login with no error shown.
            while (!bridge.IsBridgeConnected)
            {
                await Task.Delay(100, token);
            }

            token.ThrowIfCancellationRequested();

            var appVersion = Turbolift.Utilities.InstallerVersion().ToString();
            var result = await bridge.GetLicenseAsync(
                appVersion,
                forceRefresh: false,
                token);

            // Interactive results apply even when they fail, so a refused sign-in leaves the user
            // signed out.
            var authenticated = ApplyBridgeLicenseResultIfCurrent(
                authStateVersion,
                result,
                authWasInteractive: true,
                requireSignedIn: false);

            // The authentication/license result is known; release the
            // interactive bridge.
            _bridgeService.CloseBridgeManager();
            // Phase idle tells the finally block that the bridge is already closed.
            Volatile.Write(ref _loginBridgePhase, LoginBridgePhaseIdle);

            if (!authenticated)
            {
                // Do not make the failed interactive auth durable.
                ClearAuthCache("Failed to clear partial auth cache after unsuccessful login");

                // A non-displayable failure leaves no license result; applying null then sets the
                // signed-out state and clears the license under the same version check.
                if (!License.HasResult)
                {
                    ApplyBridgeLicenseResultIfCurrent(
                        authStateVersion,
                        null,
                        authWasInteractive: true,
                        requireSignedIn: false);
                }

                AuthErrorMessage = string.Concat(
                    "Unable to verify your Visual® Lighting license. ",
                    GetLicenseResultMessage(result)).TrimEnd();
                HasAuthError = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Interactive sign-in was cancelled. Do not display an authentication failure.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start interactive sign-in bridge");
            // Applying null signs out and clears the license unless a newer login or sign-out has
            // already moved the version.
            ApplyBridgeLicenseResultIfCurrent(
                authStateVersion,
                null,
                authWasInteractive: true,
                requireSignedIn: false);
            // A bridge installation failure supplies its own message, which wins over the
            // exit-code messages.
            AuthWorkflowFailure = ex is BridgeInstallationException
                ? WorkflowFailure.Describe(WorkflowOperation.Export, ex)
                : null;
            // A bridge that refused ends with its reason as exit code (WarpBridge ProcessExitCodes):
            // 4 sign-in refused, 2 licence refused; these read as the sign-in and licence failures do.
            AuthErrorMessage = AuthWorkflowFailure?.Message ?? (_bridgeService.BridgeManager?.OwnedBridgeExitCode) switch
            {
                4 => "We couldn't verify your user credentials. Please try again.",
                2 => "Unable to verify your Visual® Lighting license.",
                _ => "Unable to open Visual® Lighting sign in. Close Visual® Lighting and try again.",
            };
            HasAuthError = true;
        }
        finally
        {
            // Closes the bridge only when the phase is still cancellable. The normal path has
            // already set it to idle, and CancelLogin has moved it to closing, so the bridge is
            // never closed twice.
            if (Interlocked.CompareExchange(
                    ref _loginBridgePhase,
                    LoginBridgePhaseIdle,
                    LoginBridgePhaseCancellable) == LoginBridgePhaseCancellable &&
                _bridgeService.HasActiveBridge)
            {
                try
                {
                    _bridgeService.CloseBridgeManager();
                }
                catch (Exception closeException)
                {
                    _logger.LogWarning(closeException, "Failed to close login bridge during login cleanup");
                }
            }

            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// Reports a Visual Lighting ownership conflict when it owns the bridge, or
    /// when a bridge process is still running.
    /// </summary>
    private bool ReportIfVisualLightingHoldsTheBridge()
    {
        // Any running bridge process counts, including a login bridge that is still retiring; this
        // is why the drain runs before this check during login.
        if (!_bridgeService.HasActiveBridge && !IsWarpBridgeProcessRunning())
        {
            return false;
        }

        IsBridgeActive = true;
        AuthWorkflowFailure = WorkflowFailure.Describe(
            WorkflowOperation.Export,
            VisualLightingAlreadyRunningException.For(_bridgeService.IsDesignerProcessRunning));
        AuthErrorMessage = AuthWorkflowFailure.Message;
        HasAuthError = true;
        return true;
    }

    /// <summary>
    /// Ends Visual® Lighting so a blocked sign-in can proceed.
    /// </summary>
    public async Task<bool> ForceCloseVisualLightingAsync()
    {
        _logger.LogWarning("[Account] Force-closing Visual Lighting to clear a blocked sign-in");
        var stopped = await _bridgeService.ForceCloseVisualLightingAsync();
        IsBridgeActive = _bridgeService.HasActiveBridge || IsWarpBridgeProcessRunning();

        // The error is cleared only when the stop succeeded and the current failure is the
        // already-running conflict; other errors stay.
        if (stopped && (AuthWorkflowFailure?.IsVisualAlreadyRunning ?? false))
        {
            HasAuthError = false;
            AuthErrorMessage = null;
            AuthWorkflowFailure = null;
        }

        return stopped;
    }

    public void CancelLogin()
    {
        var isLoggingIn = IsLoggingIn;
        // The login bridge is cancellable while a login runs, or while the phase is still
        // cancellable after IsLoggingIn was reset.
        var loginBridgeCancellable = isLoggingIn ||
            Volatile.Read(ref _loginBridgePhase) == LoginBridgePhaseCancellable;
        // Cancelling the token wakes LogInAsync's connection wait, which ends without an error.
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = null;
        IsLoggingIn = false;

        // With no login bridge there is nothing to close or monitor.
        if (!loginBridgeCancellable)
        {
            return;
        }

        // Cancellation releases the login at once; the closing phase stays set
        // until the cancelled bridge's process has exited
        // (MonitorLoginBridgeCloseAsync).
        if (_bridgeService.HasActiveBridge)
        {
            _bridgeService.CloseBridgeManager();
        }

        // Because the phase becomes closing, LogInAsync's finally block skips its own close, and
        // IsLoginBridgeRetiring can stay true until the process exits.
        EnterLoginBridgeClosing();
    }

    /// <summary>
    /// Waits for a cancelled login's bridge process to exit. Bounded at 5s
    /// (40 × 125 ms).
    /// </summary>
    private async Task DrainCancelledLoginBridgeAsync()
    {
        // With a live bridge there is no retiring process to wait for; the ownership check that
        // follows reports it.
        if (_bridgeService.HasActiveBridge)
        {
            return;
        }

        await WaitForLoginBridgeExitAsync(LoginBridgeDrainInterval, attempts: 40);
        // Leaves the closing phase even when the process outlived the wait; the ownership check
        // then reports that process as a conflict.
        if (LeaveLoginBridgeClosing())
        {
            NotifyLoginBridgeRetiringChangedFromAnyThread();
        }
    }

    /// <summary>
    /// Polls until the bridge process is gone, the closing phase ends, or the
    /// attempts are exhausted.
    /// </summary>
    private async Task WaitForLoginBridgeExitAsync(TimeSpan interval, int attempts)
    {
        // Stops early once another path has left the closing phase. Example: the process exits
        // between the third and fourth polls, so the method returns after about 375 ms.
        for (var i = 0; i < attempts && IsLoginBridgeClosing; i++)
        {
            if (!IsWarpBridgeProcessRunning())
            {
                return;
            }

            await Task.Delay(interval);
        }
    }

    private bool IsLoginBridgeClosing =>
        Volatile.Read(ref _loginBridgePhase) == LoginBridgePhaseClosing;

    private void EnterLoginBridgeClosing()
    {
        // Only the first change to closing notifies and starts the monitor, so repeated cancels
        // start only one monitor.
        var previousPhase = Interlocked.Exchange(ref _loginBridgePhase, LoginBridgePhaseClosing);
        IsBridgeActive = false;
        if (previousPhase != LoginBridgePhaseClosing)
        {
            NotifyLoginBridgeRetiringChangedFromAnyThread();
            MonitorLoginBridgeCloseAsync().FireAndForget(_logger, nameof(MonitorLoginBridgeCloseAsync));
        }
    }

    private bool LeaveLoginBridgeClosing()
    {
        // The atomic compare lets just one of the drain and the monitor win the change to idle and
        // send the notification.
        return Interlocked.CompareExchange(
            ref _loginBridgePhase,
            LoginBridgePhaseIdle,
            LoginBridgePhaseClosing) == LoginBridgePhaseClosing;
    }

    private async Task MonitorLoginBridgeCloseAsync()
    {
        try
        {
            // The finally block leaves the closing phase even if the wait throws.
            await WaitForLoginBridgeExitAsync(
                    LoginBridgeMonitorInterval,
                    attempts: 40);
        }
        finally
        {
            if (LeaveLoginBridgeClosing())
            {
                // IsBridgeActive then reflects whether a bridge process is still running, so one
                // that outlived the wait disables login.
                SetBridgeActiveFromAnyThread(IsWarpBridgeProcessRunning());
                NotifyLoginBridgeRetiringChangedFromAnyThread();
            }
        }
    }

    private void NotifyLoginBridgeRetiringChangedFromAnyThread()
    {
        // After awaits this may run off the UI thread, so the notification is posted to the
        // dispatcher; with no dispatcher it is raised directly.
        var dispatcher = UIThread.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(IsLoginBridgeRetiring)));
            return;
        }

        OnPropertyChanged(nameof(IsLoginBridgeRetiring));
    }

    private void SetBridgeActiveFromAnyThread(bool value)
    {
        // The same dispatcher check as the retiring notification, applied to the bindable
        // IsBridgeActive.
        var dispatcher = UIThread.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => IsBridgeActive = value);
            return;
        }

        IsBridgeActive = value;
    }

    public void LogOut()
    {
        // Errors from the sign-out go to the logger; callers get no result back.
        LogOutAsync().FireAndForget(_logger, nameof(LogOutAsync));
    }

    /// <summary>
    /// Sign-out is an explicit user action: the bridge is asked to sign out
    /// when connected, then the local auth cache and license state are cleared.
    /// </summary>
    public async Task LogOutAsync()
    {
        // Runs before the awaited sign-out call, so refresh results that arrive during it are
        // already rejected.
        BeginSignOut();

        var bridgeManager = _bridgeService.BridgeManager;
        // A failed or skipped bridge sign-out is not fatal; the local state is cleared either way.
        if (bridgeManager is not null && bridgeManager.IsBridgeConnected)
        {
            try
            {
                await bridgeManager.SignOutAsync();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "Bridge sign-out RPC failed during logout; clearing local auth state");
            }
        }

        CompleteSignOut("Failed to delete auth cache during logout");
    }

    /// <summary>
    /// Moves the UI to a signed-out state, cancels any login and clears the
    /// local auth state.
    /// </summary>
    public void EnsureSignedOut()
    {
        // The version is bumped before CancelLogin, so a login result that lands during
        // cancellation is discarded. No bridge sign-out call is made here.
        BeginSignOut();
        CancelLogin();

        // Idempotent: the cancelled login's ownership cleanup may have released
        // the bridge already. The file and mirror clear is likewise idempotent.
        CompleteSignOut("Failed to delete auth cache while ensuring signed-out state");
    }

    /// <summary>
    /// Makes sign-out observable at once: the signed-in surface leaves and an
    /// outstanding licensing refresh is superseded.
    /// </summary>
    private void BeginSignOut()
    {
        // Invalidates in-flight results before any flag changes.
        NextAuthStateVersion();
        // Stops automatic activation from signing the user back in; only the expiry-block path
        // still refreshes.
        Interlocked.Exchange(ref _automaticLicenseBootstrapCompleted, 1);
        IsSignedIn = false;
        LastSignInWasInteractive = false;
        // A purchase refresh left pending from before sign-out is dropped.
        Interlocked.Exchange(ref _purchaseRefreshPending, 0);
    }

    private void CompleteSignOut(string cacheFailureMessage)
    {
        // The cache is deleted outside the lock; the license clear and flag resets happen under
        // it, so they cannot interleave with an apply.
        ClearAuthCache(cacheFailureMessage);

        lock (_licenseStateLock)
        {
            _licenseService.ClearLicense();
            IsSignedIn = false;
            LastSignInWasInteractive = false;
        }
    }

    private void ClearAuthCache(string failureMessage)
    {
        // A missing directory is a no-op; delete failures are only logged, so sign-out still
        // completes.
        if (!Directory.Exists(AuthCachePath))
        {
            return;
        }

        try
        {
            Directory.Delete(AuthCachePath, true);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, failureMessage);
        }
    }

    /// <summary>
    /// Runs a short-lived authentication bridge session.
    /// </summary>
    private async Task<bool> RunTransientBridgeSessionAsync(Func<BridgeManager, Task> onAuthorized)
    {
        // A two-minute timeout is linked with an external source that CancelTransientBridgeRefresh
        // cancels.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        using var externalCts = new CancellationTokenSource();
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, externalCts.Token);
        // Completed in the finally block so CancelAndWaitForTransientBridgeAsync can wait for full
        // teardown; continuations run asynchronously rather than inline on this thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_transientBridgeLock)
        {
            // Checking and registering under one lock means window close either sees this
            // registration or this session is refused.
            if (IsLoggingIn || _isWindowClosing)
            {
                return false;
            }

            // A newer session overwrites these fields; the finally block clears them only while
            // they still refer to this session.
            _transientBridgeCts = externalCts;
            _transientBridgeCompletion = completion;
        }

        var cancellationToken = linkedCts.Token;

        try
        {
            var session = await _bridgeService.AcquireSessionAsync(new BridgeSessionOptions
            {
                ShowConsole = _appearanceService.IsConsoleVisible,
                UIDispatcher = UIThread.GetBridgeCallbackDispatcher(),
                DebugMode = false,
                StartupMode = BridgeStartupMode.Silent,
                // A login supersedes a refresh: take priority over an in-flight
                // refresh-triggered startup instead of waiting out its timeout.
                IsSuperseded = () => IsLoggingIn
            }, cancellationToken);

            // No session means the bridge was not reached, so the method returns false.
            if (session is null)
            {
                return false;
            }

            Exception? callbackException = null;
            var bridgeStartedSuccessfully = false;
            try
            {
                var callback = onAuthorized(session.Bridge);
                // The delay finishes only on cancellation. Cancellation throws inside the try, is
                // captured, and after the session is disposed is rethrown and turned into false by
                // the outer catch.
                await Task.WhenAny(callback, Task.Delay(Timeout.Infinite, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                await callback;
                bridgeStartedSuccessfully = true;
            }
            catch (Exception exception)
            {
                callbackException = exception;
            }

            // The session is disposed on both the success and failure paths before any exception
            // is rethrown.
            await session.DisposeAsync();
            if (callbackException is not null)
            {
                // Rethrows with the callback's original stack trace.
                ExceptionDispatchInfo.Capture(callbackException).Throw();
            }

            return bridgeStartedSuccessfully;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // Signals waiters on every exit path, including early returns after registration.
            completion.TrySetResult(true);
            lock (_transientBridgeLock)
            {
                if (_transientBridgeCts == externalCts)
                {
                    _transientBridgeCts = null;
                }

                if (_transientBridgeCompletion == completion)
                {
                    _transientBridgeCompletion = null;
                }
            }
        }
    }

    /// <summary>
    /// Closes a transient refresh and waits for it to finish before interactive
    /// login starts a bridge.
    /// </summary>
    private async Task CloseActiveTransientBridgeForLoginAsync()
    {
        // Waits for the running session to finish disposing, not only for it to be cancelled.
        await CancelAndWaitForTransientBridgeAsync();
    }

    internal void OnWindowOpened()
    {
        lock (_transientBridgeLock)
        {
            // Re-enables transient sessions after an earlier close preparation.
            _isWindowClosing = false;
        }
    }

    /// <summary>
    /// Retires login ownership and any transient refresh before the window closes.
    /// </summary>
    internal async Task PrepareForWindowCloseAsync()
    {
        lock (_transientBridgeLock)
        {
            // Set first, so no new transient session can register while the close proceeds.
            _isWindowClosing = true;
        }

        CancelLogin();
        try
        {
            await CancelAndWaitForTransientBridgeAsync();
        }
        finally
        {
            // Runs even if waiting throws, so the gate and the cached-check flag never stay set
            // after close.
            EndLicenseRefresh();
            IsCheckingCachedSignIn = false;
        }
    }

    private async Task CancelAndWaitForTransientBridgeAsync()
    {
        Task<bool>? completion;
        lock (_transientBridgeLock)
        {
            // Snapshots the completion before cancelling, so the wait covers the session running
            // now.
            completion = _transientBridgeCompletion?.Task;
        }

        CancelTransientBridgeRefresh();
        // Also asks the bridge service to close its active session before waiting.
        await _bridgeService.CloseActiveSessionAsync();
        if (completion is not null)
        {
            await completion;
        }
    }

    private void CancelTransientBridgeRefresh()
    {
        CancellationTokenSource? cts;
        lock (_transientBridgeLock)
        {
            // Reads the source under the lock and cancels outside it, because the session's using
            // block may dispose it at any time.
            cts = _transientBridgeCts;
        }

        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The refresh reached its terminal cleanup while ownership was being snapshotted.
        }
    }

    private bool IsWarpBridgeProcessRunning()
    {
        // Checks for a running bridge process, which covers a retiring login bridge as well as an
        // active one.
        return _bridgeService.IsBridgeProcessRunning;
    }

}
