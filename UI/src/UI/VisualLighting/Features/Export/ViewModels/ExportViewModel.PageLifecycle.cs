/*
 * Manages the export page's lifecycle: status text, page show and hide, session teardown and
 * resets, and responses to Revit host events, along with the computed properties the view binds
 * to. Host events and navigation calls go through ResetSessionCore or TearDownSessionCore, then
 * RefreshUI, then usually InitializePageDataAsync, which reloads data on the UI dispatcher. These
 * paths share the view id fields (_workingViewId, _returnToViewId, _preLaunchViewId,
 * _savedAnalysisViewId), _lastAppliedTitle, _initCts and the visibility flags. Order matters for
 * one pair of calls: when a project arrives while the page is hidden, OnHostProjectAvailable sets
 * _pendingHiddenProjectReload, and the next OnPageNavigatedTo uses it up and runs the reload.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using static System.Windows.MessageBoxImage;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Features.Settings;
using UI.VisualLighting.Features.Settings.Interfaces;
using VisualRevitAddin.Core.Visual;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Lighting;
using TaskExtensions = UI.VisualLighting.Helpers.TaskExtensions;
using Visibility = System.Windows.Visibility;

namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
{
    /// <summary>
    /// Builds a status of at most two non-empty lines. New text is appended when append is true, or
    /// when TitleText has not changed since the last call; otherwise it replaces the status. For
    /// example, with StatusText "A\nB", the same title and text "C", the lines become [A, B, C],
    /// and keeping the last two gives "B\nC".
    /// </summary>
    private void SetStatusText(string? text, bool append = false)
    {
        // Null is treated as an empty string so that the comparisons and joins below never see
        // null.
        text ??= string.Empty;
        
        // An empty current status is always replaced outright, even when append was requested.
        if (!string.IsNullOrEmpty(StatusText))
        {
            // Append if explicitly requested or if we are still in the same title group
            if (append || (_lastAppliedTitle != null && _lastAppliedTitle == TitleText))
            {
                // Empty entries are dropped, so blank lines do not count toward the two-line
                // limit.
                var lines = StatusText.Split('\n').Where(l => !string.IsNullOrEmpty(l)).ToList();
                // When the new text repeats the last line it is not added again, but the title is
                // still recorded so later calls under the same title keep appending.
                if (lines.LastOrDefault() == text) 
                {
                    _lastAppliedTitle = TitleText; // Sync even if skip
                    return;
                }
                
                lines.Add(text);
                // Math.Max keeps the Skip count from going negative when there are fewer than two
                // lines. With one old line plus the new one, Count is 2 and nothing is skipped.
                StatusText = string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 2)));
            }
            else
            {
                StatusText = text;
            }
        }
        else
        {
            StatusText = text;
        }
        
        // Recording the title here makes the next call under the same TitleText append instead of
        // replace.
        _lastAppliedTitle = TitleText;
    }

    /// <summary>
    /// Clears the status and the title marker so the next SetStatusText replaces the text instead
    /// of appending to it, then re-renders the page for the current state.
    /// </summary>
    public void RefreshUI()
    {
        _lastAppliedTitle = null; // Reset smart append on refresh
        StatusText = null;
        UpdateUIForState(CurrentState);
    }

    /// <summary>
    /// Resets transient state and rebuilds the design list for page reloads.
    /// Does NOT call SoftResetToLaunchPage.
    /// </summary>
    private async Task InitializePageDataAsync(bool loadDesignerDocument = true)
    {
        // InvokeAsync with an async lambda yields a task of a task. Unwrap makes the returned task
        // finish only when all the awaited loads finish, not when the lambda first yields.
        await UIThread.GetDispatcher().InvokeAsync(async () =>
            {
                // Cancelling the previous source stops an earlier initialization that is still
                // running. Only the newest token is passed to the loads below.
                _initCts?.Cancel();
                _initCts = new CancellationTokenSource();
                var initToken = _initCts.Token;

                // This reset keeps the selected view, and the reference view is navigated away
                // from.
                ResetForPageReload();

                // Callers pass false to reload the export settings and session without loading the
                // designer document again.
                if (loadDesignerDocument)
                    await LoadDesignerDocumentAsync(initToken);

                await LoadExportSettingsAsync(initToken);

                // The reset above clears BridgeManager and sets CurrentState to Reset, so this
                // restore runs only if one of the loads in between set them again.
                if (BridgeManager != null || CurrentState == UIState.WaitingForCompletion)
                {
                    await RestoreSessionFromDocumentAsync(initToken);
                }
            }, DispatcherPriority.Normal, CancellationToken.None).Task.Unwrap();
    }

    /// <summary>
    /// Called when the host view hides; clears the transient sign-in messages.
    /// </summary>
    public void OnPageNavigatedFrom()
    {
        // While this flag is false, OnHostProjectAvailable defers the data reload until the page
        // is shown again.
        _isExportPageVisible = false;
        ShowSignInSuccessInfoBar = false;
        _authViewModel.HasAuthError = false;
        _authViewModel.AuthErrorMessage = null;
    }

    /// <summary>
    /// Called when the host view becomes visible. Resets the page according to the current state.
    /// </summary>
    public void OnPageNavigatedTo()
    {
        // The flags are set before the bindings are refreshed, because the guided-export
        // properties raised there read them.
        _isExportPageVisible = true;
        _guidedExportTipDismissed = false;
        RefreshGuidedExportFlagBindings();
        RefreshGuidedExportSummaryIfComplete();
        EnsureWelcomeGateSubscription();
        _authViewModel.RefreshSignedInState();

        // Without an open project there is nothing to load, so the page is only re-rendered for
        // its current state.
        if (!IsRevitProjectAvailable)
        {
            RefreshUI();
            return;
        }
        
        // The sign-in gate is entered only from the Initial stage. It moves to NeedsSignIn, shows
        // the welcome text and disables the export cards.
        if (!_authViewModel.IsSignedIn || _authViewModel.IsExpiredActivation)
        {
            if (WelcomeStage == WelcomeGateStage.Initial)
            {
                WelcomeStage = WelcomeGateStage.NeedsSignIn;
                TitleText = "Design with Visual®";
                StatusText = WelcomeGateStatusText;
                IsVisualLauncher = false;
                ExportCards = CardVisibilityState.Disabled;
                return;
            }
        }

        // The page stays on the sign-in gate, without reloading, for as long as the stage remains
        // NeedsSignIn.
        if (WelcomeStage == WelcomeGateStage.NeedsSignIn)
        {
            TitleText = "Design with Visual®";
            StatusText = WelcomeGateStatusText;
            return;
        }
        
        // Runs the reload that OnHostProjectAvailable deferred while the page was hidden, and
        // clears the flag so it runs only once.
        if (_pendingHiddenProjectReload)
        {
            _pendingHiddenProjectReload = false;

            RefreshUI();
            _initTask = InitializePageDataAsync();
            return;
        }

        // Returning from the Visual editor: close the bridge, discard the stale session
        // and reset to a clean state.
        if (CurrentState == UIState.ImportingDesignerDoc)
        {
            // The bridge's handlers are detached before it is closed and the reference is dropped.
            if (BridgeManager != null)
            {
                DetachBridgeManagerHandlers(BridgeManager);
                _orchestration.CloseBridgeManager();
                BridgeManager = null;
            }
            HasSessionDocument    = false;
            SendToDesignerYet     = false;
            _sendToDesignerInFlight = false;
            AuthMessage           = null;
            StatusText            = null;
            _lastAppliedTitle     = null;
            ImportState           = ImportState.None;
            CurrentState          = UIState.Reset;
        }
        else if (CurrentState != UIState.Reset)
        {
            // A completed session goes back to the launcher. Any other non-Reset state keeps its
            // session and is only re-rendered.
            if (CurrentState == UIState.Completed)
            {
                // Return straight to the Visual® launcher.
                SoftResetToLaunchPage();
            }
            else if (CurrentState != UIState.Reset)
            {
                RefreshUI();
            }
        }
        else if (HasSavedDesignerDocument)
        {
            // Saved Visual® design — reload the export settings.
            RefreshUI();
            // Only the export settings are reloaded here, not the designer document. _initTask
            // keeps a reference to the running load.
            _initTask = LoadExportSettingsAsync(CancellationToken.None);
        }
        else if (_workingViewId >= 0)
        {
            // Reference view is still open — close it in the background.
            RefreshUI();
            // CloseReferenceView runs on the thread pool, and FireAndForget logs any failure under
            // the "session refresh" label.
            TaskExtensions.FireAndForget(Task.Run(() => _referenceViewNavigationService.CloseReferenceView()), _logger, "session refresh");
        }
        else
        {
            // Fresh Visual® session — no saved design, no reference view.
            ImportState = ImportState.None;

            // Reset session transients while keeping the selected view.
            ResetForPageReload();
            // Clears the status and the title marker before the asynchronous reload starts filling
            // the page.
            RefreshUI();
            _initTask = InitializePageDataAsync();
            // Runs after InitializePageDataAsync has been started. That call runs its reset inside
            // a dispatcher callback, so the reset may happen after this line.
            ClearStaleBridgeManagerIfNeeded();

            // Only probe the running bridge if it's genuinely alive.
            if (IsWarpBridgeRunning())
            {
                // Only touches the bridge if it is reported as running.
                TaskExtensions.FireAndForget(RunPassiveGateAsync(), _logger, "RunPassiveGateAsync");
            }
        }
    }

    /// <summary>
    /// Sets the launcher status text only while the page is in the idle launcher state. It then
    /// raises change notifications for the guided-export properties, which depend on fields such as
    /// _guidedExportTipDismissed that do not raise notifications themselves.
    /// </summary>
    private void RefreshGuidedExportFlagBindings()
    {
        if (CurrentState == UIState.Reset &&
            WelcomeStage == WelcomeGateStage.Initial &&
            IsVisualLauncher)
        {
            StatusText = LaunchCardStatusText;
        }

        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(ShowGuidedExportTip));
        OnPropertyChanged(nameof(ShowExportPreparationSection));
        OnPropertyChanged(nameof(ShowGuidedExportPreparationCard));
        OnPropertyChanged(nameof(IsGuidedExportActionEnabled));
    }

    private async Task RunPassiveGateAsync()
    {
        // Awaits an empty callback at Background priority, so the task completes only after the
        // dispatcher has worked through its higher-priority queued work.
        await UIThread.InvokeAsync(() => Task.CompletedTask, DispatcherPriority.Background);
    }


    /// <summary>
    /// Hard teardown: shuts down the bridge and discards the session.
    /// The selected view is cleared and the reference view is cleaned up.
    /// </summary>
    public void TearDownSession(bool preserveActiveView = false) => TearDownSessionCore(
        preserveSelectedView: false,
        cleanupReferenceView: true,
        preserveActiveView: preserveActiveView);

    /// <summary>
    /// Teardown for window close/hide — keeps the selected view and also navigates
    /// away from working views that are not tracked.
    /// </summary>
    public void TearDownForWindowClose(bool preserveActiveView = false)
    {
        // Clears _hasCompletedInitialLoad before the teardown, which keeps the selected view.
        _hasCompletedInitialLoad = false;
        TearDownSessionCore(
            preserveSelectedView: true,
            cleanupReferenceView: true,
            includeUntrackedWorkingViewNavigation: true,
            preserveActiveView: preserveActiveView);
    }

    /// <summary>
    /// Does nothing and returns a task that has already completed.
    /// </summary>
    public Task PersistWorkingViewSceneStateForWindowCloseAsync()
        => Task.CompletedTask;

    // preserveSelectedView: true  = keep the current SelectedView
    // preserveSelectedView: false = full close — return to Start state
    // cleanupReferenceView: false = skip reference-view navigation
    private void TearDownSessionCore(bool preserveSelectedView, bool cleanupReferenceView, bool includeUntrackedWorkingViewNavigation = false, bool preserveActiveView = false)
    {
        // The window-close flag is cleared on every teardown, whichever variant called it.
        PreserveActiveViewOnWindowClose = false;
        // Logs the view ids before they are reset to -1 below.
        if (_logger?.IsEnabled(LogLevel.Debug) == true)
            _logger.LogDebug(
                "[TearDownSession] refViewId={Ref} savedId={Saved} preLaunch={PreLaunch} returnTo={ReturnTo}",
                _workingViewId, _savedAnalysisViewId, _preLaunchViewId, _returnToViewId);

        if (BridgeManager != null)
        {
            DetachBridgeManagerHandlers(BridgeManager);
            _orchestration.CloseBridgeManager();
        }
        // The bridge fields are cleared even when no bridge existed, so the session always ends
        // with no bridge.
        BridgeManager = null;
        WarpDocument = null;
        HasSessionDocument = false;
        SendToDesignerYet = false;
        _sendToDesignerInFlight = false;
        AuthMessage = null;
        StatusText = null;
        _lastAppliedTitle = null;
        IsGuidedExportActive = false;
        ExportCards = CardVisibilityState.Visible;
        IsVisualLauncher = true;
        CurrentState = UIState.Reset;


        // Closes the active launch session without waiting for it. Failures are logged under the
        // label given.
        TaskExtensions.FireAndForget(_bridgeLaunchService.CloseActiveSessionAsync(), _logger, "ResetSessionAsync");

        if (!preserveSelectedView)
            SelectedView = null;

        _teardownPending = true;

        // Capture before clearing so we can navigate when reference view is closed.
        var returnToId  = _returnToViewId;
        // These ids are captured before the fields are reset, so the background navigation below
        // still receives them.
        var preLaunchId = _preLaunchViewId;

        _sourceViewId = -1;
        SetActiveVisualViewId(-1);
        _preLaunchViewId = -1;
        _returnToViewId = -1;

        // Navigate away from the reference view only when explicitly requested.
        var navigationCandidateIds = new List<long>();

        // Without reference-view cleanup, the working view id is forgotten and no navigation is
        // queued.
        if (!cleanupReferenceView)
        {
            _workingViewId = -1;
        }
        else if (_workingViewId >= 0)
        {
            var refviewId = _workingViewId;
            _workingViewId = -1;
            // The saved analysis view is not treated as a working view to navigate away from, so
            // it is compared before _savedAnalysisViewId is cleared below.
            if (refviewId != _savedAnalysisViewId)
                navigationCandidateIds.Add(refviewId);
        }

        // RestoreActiveViewToReferenceView skips when active view already matches return target.
        if (!preserveActiveView & cleanupReferenceView && (navigationCandidateIds.Count > 0 || includeUntrackedWorkingViewNavigation))
            _sessionCoordinator.TrackCleanup(
                Task.Run(() => _referenceViewNavigationService.RestoreActiveViewToReferenceView(
                    candidateWorkingViewIds: navigationCandidateIds,
                    returnToId: returnToId > 0 ? returnToId : null,
                    explicitRestoreViewId: null,
                    preLaunchId: preLaunchId > 0 ? preLaunchId : null)),
                "[REFVIEW] Teardown navigation failed");

        // Cleared last, after its comparison above has used it.
        _savedAnalysisViewId = -1;
    }

    /// <summary>
    /// Tears down the session and clears all loaded design data.
    /// </summary>
    private void ResetSession()
    {
        // The full reset: the selected view is cleared and the reference view is cleaned up.
        ResetSessionCore(preserveSelectedView: false, cleanupReferenceView: true);
    }

    private void ResetForPageReload()
    {
        // Keeps the selected view but still navigates away from the reference view.
        ResetSessionCore(preserveSelectedView: true, cleanupReferenceView: true);
    }

    private void ResetForProjectReload()
    {
        // Leaves the reference view untouched and only forgets its id.
        ResetSessionCore(preserveSelectedView: false, cleanupReferenceView: false);
    }

    /// <summary>
    /// Runs the teardown first, then clears the loaded design data and returns the export options
    /// to their defaults, with fixture export set back to true.
    /// </summary>
    private void ResetSessionCore(bool preserveSelectedView, bool cleanupReferenceView)
    {
        TearDownSessionCore(preserveSelectedView, cleanupReferenceView);

        DesignerDocument = null;
        HasSavedDesignerDocument = false;
        MarkDemolished = false;
        ExportRevitLightingFixturesToVisualLighting = true;
        SavedDesignDateDisplay = null;
        _savedExportViewId = -1;
        _savedExportDetailLevel = null;
        _savedAnalysisViewId = -1;
        ResetGuidedExportWalkthrough();
    }


    /// <summary>
    /// Returns to the Visual® launcher state without closing the Revit document.
    /// </summary>
    public void SoftResetToLaunchPage()
    {
        // Unlike TearDownSessionCore, this leaves the view ids, SelectedView and ExportCards as
        // they are, and does not close the launch session.
        if (BridgeManager != null)
        {
            DetachBridgeManagerHandlers(BridgeManager);
            _orchestration.CloseBridgeManager();
            BridgeManager = null;
        }
        WarpDocument = null;
        HasSessionDocument = false;
        SendToDesignerYet = false;
        _sendToDesignerInFlight = false;
        AuthMessage = null;
        StatusText = null;
        _lastAppliedTitle = null;
        IsGuidedExportActive = false;
        IsVisualLauncher = true;
        CurrentState = UIState.Reset;
    }

    // ------------------------------------------------------------------ //
    //  Revit event handlers                                              //
    // ------------------------------------------------------------------ //
    public void OnHostFailuresProcessing(FailuresProcessingEventArgs e)
    {
        // While waiting for completion, failures in a transaction named exactly "Print" are
        // allowed to continue, and any other failing transaction is rolled back. Outside that
        // state, every failure continues.
        if (CurrentState == UIState.WaitingForCompletion)
        {
            var txName = e.GetFailuresAccessor().GetTransactionName();
            if (txName == "Print")
            {
                e.SetProcessingResult(FailureProcessingResult.Continue);
            }
            else
            {
                e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
            }
        }
        else
        {
            e.SetProcessingResult(FailureProcessingResult.Continue);
        }
    }

    public void OnHostDocumentClosing(Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
    {
        // Invoke is synchronous, so the state is reset on the UI thread before the closing handler
        // returns.
        UIThread.GetDispatcher().Invoke(() =>
        {
            IsRevitProjectAvailable = false;
            SessionCompletedFromStorage = false;
            ImportState = ImportState.None;
            ResetForDocumentUnavailable();
        });
    }

    public void OnHostProjectAvailable(Autodesk.Revit.DB.Document document)
    {
        // Null documents and family documents do not change the project state.
        if (document is null || document.IsFamilyDocument)
        {
            return;
        }

        // The key is computed on the calling thread, before the switch to the dispatcher.
        var documentKey = ProjectDocumentIdentity.GetKey(document);
        UIThread.GetDispatcher().Invoke(() =>
        {
            // The same project reported again while it is available is ignored, so repeated events
            // do not wipe the session.
            if (IsRevitProjectAvailable && ProjectDocumentIdentity.KeysEqual(_activeProjectDocumentKey, documentKey))
            {
                return;
            }

            _activeProjectDocumentKey = documentKey;
            IsRevitProjectAvailable = true;
            SessionCompletedFromStorage = false;
            ImportState = ImportState.None;
            ResetForProjectReload();

            // When the page is hidden, the data load is deferred to OnPageNavigatedTo, but the
            // page is still re-rendered.
            if (!_isExportPageVisible)
            {
                _pendingHiddenProjectReload = true;
                RefreshUI();
                return;
            }

            _pendingHiddenProjectReload = false;
            RefreshUI();
            _initTask = InitializePageDataAsync();
        });
    }

    private void ResetForDocumentUnavailable()
    {
        // Cancels the running session work before the state is cleared.
        _sessionCts?.Cancel();
        _activeProjectDocumentKey = null;
        _pendingHiddenProjectReload = false;
        // The reference view is not cleaned up here; only the stored view ids are cleared.
        ResetSessionCore(preserveSelectedView: false, cleanupReferenceView: false);

        // New empty collections replace the lists, so the bound controls show nothing to choose.
        AvailableViews = new ObservableCollection<ViewItem>();
        AvailableDetailLevels = new ObservableCollection<string>();
        AvailablePhases = new ObservableCollection<PhaseItem>();
        AvailableFinalPhases = new ObservableCollection<PhaseItem>();
        SelectedView = null;
        SelectedDetailLevel = null;
        SelectedPhase = null;
        SelectedFinalPhase = null;
        IsDetailLevelEnabled = false;
        DetailLevelDisabledReason = "Open a Revit project to choose an export view";
        IsPhaseEnabled = false;
        PhaseDisabledReason = "Open a Revit project to choose a phase";
        RefreshUI();
    }

    public void OnHostApplicationClosing(Autodesk.Revit.UI.Events.ApplicationClosingEventArgs e)
    {
        // If WARP is running its end-of-cycle and Revit is closing, reset
        // the session so the next Revit open starts at READY, not WAITING.
        if (CurrentState == UIState.WaitingForCompletion)
            ResetSession();
    }

    // --- Computed properties ---

    public double ProgressBarMinHeight => 2;

    /// <summary>
    /// The action panel is shown when any one of its three buttons is visible.
    /// </summary>
    public bool ActionPanelVisible => ButtonVisible || DiscardVisible || ShowEmailSupportButton;

    public bool HasSelectedExportView => SelectedView != null;

    /// <summary>
    /// The progress bar needs the glow to be active as well as export progress to be present.
    /// </summary>
    public bool ShowProgressBar => IsGlowActive && IsExportProgress;

    /// <summary>
    /// Without determinate export progress, the bar runs as an indeterminate animation.
    /// </summary>
    public bool ProgressBarIsIndeterminate => !IsExportProgress;

    public double ProgressBarValue => ExportProgressValue;

    private string NoProjectStatusText =>
        "Experience fast, precise, and intuitive lighting design\n" +
        "Open your Revit project to get started";

    /// <summary>
    /// The second line of this text depends on whether the guided walkthrough has been completed.
    /// </summary>
    private string ProjectReadyStatusText
    {
        get
        {
            if (!IsGuidedExportWalkthroughComplete)
            {
                return "Open Visual® to start your lighting design\n" +
                       "Need a walkthrough? Try our step-by-step guide";
            }

            return "Open Visual® to start your lighting design\n" +
                   "Review your design walkthrough summary";
        }
    }

    private string LaunchCardStatusText =>
        !IsRevitProjectAvailable
            ? NoProjectStatusText
            : ProjectReadyStatusText;

    /// <summary>
    /// While a cached sign-in is being checked, the gate shows the workspace-preparing text instead
    /// of the sign-in prompt.
    /// </summary>
    private string WelcomeGateStatusText =>
        !_authViewModel.IsCheckingCachedSignIn
            ? "Welcome to Visual® Lighting\nSign in or create an account to get started"
            : "Welcome to Visual® Lighting\nGetting your lighting workspace ready";

    /// <summary>
    /// Text shown on the card: the preparing text while the workspace is being prepared,
    /// otherwise the current status text.
    /// </summary>
    public string? DisplayStatusText =>
        IsPreparingWorkspace ? PreparingStatusText : StatusText;

    /// <summary>Text shown while the workspace is being prepared.</summary>
    private string PreparingStatusText =>
        "Welcome to Visual® Lighting\nGetting your lighting workspace ready";

    /// <summary>
    /// The generated property also raises change notifications for the sign-in card and the
    /// guided-export tip, which depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportTip))]
    private bool _showSignInSuccessInfoBar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportTip))]
    private bool _signInCardDismissed;

    /// <summary>
    /// Changing the welcome stage raises every gate, action-button and guided-export property
    /// listed here, because each one reads WelcomeStage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWelcomeGate))]
    [NotifyPropertyChangedFor(nameof(IsWelcomeNeedsSignIn))]
    [NotifyPropertyChangedFor(nameof(IsPreparingWorkspace))]
    [NotifyPropertyChangedFor(nameof(IsExpiredOrWelcomeGate))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowGlobeIcon))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(ShowAuthInfoBar))]
    [NotifyPropertyChangedFor(nameof(ShowWelcomeAuthErrorBar))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportTip))]
    [NotifyPropertyChangedFor(nameof(ShowExportPreparationSection))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportPreparationCard))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    [NotifyPropertyChangedFor(nameof(RequiresWelcomeGate))]
    private WelcomeGateStage _welcomeStage = WelcomeGateStage.Initial;

    /// <summary>
    /// Dependent properties are raised only when SetProperty reports that the value actually
    /// changed.
    /// </summary>
    private ExportViewModel.CardVisibilityState ExportCards
    {
        get => _exportCards;
        set
        {
            if (SetProperty(ref _exportCards, value))
            {
                OnPropertyChanged(nameof(ExportCardsVisibility));
                OnPropertyChanged(nameof(ExportCardsEnabled));
                OnPropertyChanged(nameof(PhasingOptionsEnabled));
                OnPropertyChanged(nameof(IsDemolishedEnabled));
                OnPropertyChanged(nameof(ExportViewEnabled));
                OnPropertyChanged(nameof(SavedDataGroupEnabled));
                OnPropertyChanged(nameof(AreNavPagesSafe));
            }
        }
    }

    /// <summary>
    /// Always Visible, whatever value ExportCards holds.
    /// </summary>
    public Visibility ExportCardsVisibility => Visibility.Visible;
    public bool IsStatusCard => !IsVisualLauncher;
    /// <summary>
    /// Raises the nav-page safety binding again so it picks up the current state.
    /// </summary>
    private void UpdateNavPagesEnabled()
    {
        OnPropertyChanged(nameof(AreNavPagesSafe));
    }


    /// <summary>
    /// Hides the action, cancel and discard buttons and puts the discard label back to its default.
    /// </summary>
    private void ResetButtons()
    {
        
        ButtonVisible = false;
        CancelVisible = false;
        DiscardVisible = false;
        DiscardText = "Discard";
    }
}
