using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;
using Warp.BridgeCore.Models;
using Wpf.Ui;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// ViewModel for the Export Page.
/// </summary>
public sealed partial class ExportViewModel :
    ObservableObject,
    IRequiresExternalEventInit,
    IExportReferenceViewStateSync,
    IPhasingPolicyContext,
    IVisualLightingDataReset,
    IHostDocumentClosingHandler,
    IProjectViewExportContext,
    IExportSceneDocumentContext,
    IExportShellFacts,
    IGuidedExportShellContext
{
    /// <summary>
    /// Contains a non-ASCII registered-trademark sign, so the source file encoding must preserve
    /// it.
    /// </summary>
    private const string DesignWithVisualTitle = "Design with Visual®";

    private bool _welcomeGateSubscribed;
    private readonly RevitEventPump viewDataPump;

    // -- Services --
    private ObservableLogger _logger;
    private BridgeManagerService _bridgeManagerService;
    private IContentDialogService _contentDialogService;
    private IAppearanceService _appearanceService;
    private INavigationService _navigationService;
    private IExportVisibilityContext _exportVisibilityContext;
    private ExportDocumentExecutionCoordinator _documentExecutionCoordinator;
    private ExportImportExecutionCoordinator _importExecutionCoordinator;
    private ExportReferenceViewCoordinator _referenceViewCoordinator;
    private IActiveViewManagementService _activeViewManagementService;
    private WorkingViewSwitchPrompt _workingViewSwitchPrompt;
    private ViewStateSyncService _viewStateSyncService;
    private ActiveViewLifecycleService _activeViewLifecycleService;
    private WorkingViewProvisioningService _workingViewProvisioningService;
    private IDocumentSessionService _documentSessionService;
    private RevitHelper _revitHelper;
    private Win32IconExtractor _iconExtractor;
    private ProjectDataCache _projectDataCache;
    private AccountService _accountService;
    private ActiveSceneTracker _activeSceneTracker;
    private ViewPresentationService _viewPresentationService;
    private LicenseCardViewModel _licenseCardViewModel;
    private IImportUiNotifications _importUiNotifications;
    /// <summary>
    /// Lazy defers resolving the context until the first Value read, so constructing this view
    /// model does not require it yet.
    /// </summary>
    private Lazy<IExportProjectContext> _exportProjectContext;
    private IExportCloudDiagnosticsReporter _cloudDiagnosticsReporter;
    /// <summary>
    /// Resolved on first Value read, like _exportProjectContext.
    /// </summary>
    private Lazy<IUiDocumentStateResetCoordinator> _uiDocumentStateResetCoordinator;
    /// <summary>
    /// Readonly, so it is assigned once at construction and never swapped for the life of the view
    /// model.
    /// </summary>
    private readonly ExportSessionCoordinator _sessionCoordinator;
    private readonly ExportPageLoadGate _pageLoadGate;

    // -- Lifecycle flags --
    private bool _isInitializingPageData;
    private bool _hasCompletedInitialLoad;
    private bool _suppressViewChangedCallback;
    private bool _inAnalysisViewReplacement;

    /// <summary>
    /// A CancellationTokenSource holds resources. When replacing it, cancel and dispose the old
    /// instance before dropping it.
    /// </summary>
    private CancellationTokenSource _sessionCts;

    private bool _sendToDesignerInFlight;

    // -- Licensing --
    private bool _designerDisconnectObserved;
    private string _licenseVerificationDetail;

    // -- Export Cards --
    private CardVisibilityState _exportCards;
    [ObservableProperty]
    private ImageSource _revitIconSource;
    [ObservableProperty]
    private ImageSource _revitLargeIconSource;

    // -- Results pump throttle --
    private const int ProgressThrottleMs = 100;
    /// <summary>
    /// Volatile, so a read on another thread sees the latest write. This does not make increments
    /// atomic, so two threads bumping it at once can lose a step.
    /// </summary>
    private volatile int _progressGeneration;

    // -- Scene item handling --
    private bool _suppressExportSceneChange;
    /// <summary>
    /// A plain field with no change notification. The view is not told when the whole collection is
    /// replaced.
    /// </summary>
    private ObservableCollection<SceneCheckItem> _exportSceneItems;

    /// <summary>
    /// Change notification fires only when the collection instance is replaced. Adding or removing
    /// items raises only the collection's own events.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ViewItem> _availableViews;

    [ObservableProperty]
    private bool _isViewSwitching;

    private string _lastAppliedTitle = "";

    private long _viewSwitchVersion;

    private string _activeProjectDocumentKey;
    private bool _isExportPageVisible;
    private bool _pendingHiddenProjectReload;
    private bool _promptBeforeNextWorkingViewActivation;

    // -- Stall watchdog state --
    private CancellationTokenSource _stallWatchdogCts;
    private StallKind _armedStall;

    private ElementId _pendingTemporaryImportViewId;
    private Task _initTask;
    /// <summary>
    /// Volatile for the same cross-thread visibility as _progressGeneration. The other lifecycle
    /// and suppress flags are plain bools and rely on being used from a single thread.
    /// </summary>
    private volatile bool _teardownPending;

    /// <summary>
    /// Together with SignInCardDismissed below, it raises the change for ShowSignInAccountCard.
    /// License changes do not raise it from here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    private bool _showSignInSuccessInfoBar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    private bool _signInCardDismissed;

    [ObservableProperty]
    private bool _isShowingLoggedInMessage;

    /// <summary>
    /// Visibility for the sign-in success card. Shows when the user successfully signs in,
    /// hides when dismissed or when license expires.
    /// </summary>
    public bool ShowSignInAccountCard => ShowSignInSuccessInfoBar && !SignInCardDismissed && _accountService.License.Info != null && !_accountService.License.IsExpiredActivation;

    /// <summary>
    /// Reads the license directly, and no attribute here raises a change for it. It is the exact
    /// opposite of the expiry test in ShowSignInAccountCard, so the renew card and the sign-in
    /// account card are never shown together.
    /// </summary>
    public bool ShowRenewCard => _accountService.License.IsExpiredActivation;

    /// <summary>
    /// Visibility for launch card.
    /// </summary>
    public bool ShowLaunchCard => !IsLicenseGate || IsExpiredLicense;

    public LicenseCardViewModel LicenseCard => _licenseCardViewModel;

    /// <summary>
    /// Clears both flags. Either one alone hides the sign-in account card. Because
    /// SignInCardDismissed stays true, setting ShowSignInSuccessInfoBar true again later still
    /// leaves the card hidden.
    /// </summary>
    [RelayCommand]
    private void DismissSignInCard()
    {
        SignInCardDismissed = true;
        ShowSignInSuccessInfoBar = false;
    }

    /// <summary>
    /// Only turns the logged-in message on.
    /// </summary>
    private void StartLoggedInAnimation()
    {
        IsShowingLoggedInMessage = true;
    }


    // -- Export Scene Values --
    [ObservableProperty]
    private ObservableCollection<string> _availableDetailLevels;
    [ObservableProperty]
    private string _selectedDetailLevel;
    [ObservableProperty]
    private bool _isDetailLevelEnabled;
    [ObservableProperty]
    private string _detailLevelDisabledReason;

    // -- View Selection --
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedExportView))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    [NotifyPropertyChangedFor(nameof(IsPreparingWorkspace))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(ShowGlobeIcon))]
    private ViewItem _selectedView;

    [ObservableProperty]
    private ObservableCollection<PhaseItem> _availablePhases;

    /// <summary>
    /// Dependent phase ids must stay listed here, or bindings keep the old phase after a selection
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPhaseId))]
    [NotifyPropertyChangedFor(nameof(EffectiveSessionPhaseId))]
    private PhaseItem _selectedPhase;

    [ObservableProperty]
    private bool _isPhaseEnabled;

    [ObservableProperty]
    private string _phaseDisabledReason;

    // -- Phase Filter --

    [ObservableProperty]
    private ObservableCollection<string> _availablePhaseFilters;

    [ObservableProperty]
    private string _selectedPhaseFilter;

    [ObservableProperty]
    private bool _isPhaseFilterEnabled;

    private bool _guidedSummaryProjectSubscriptionAttached;
    /// <summary>
    /// Starts as a shared empty array, so readers need no null check. The index below starts at 0,
    /// which is out of range while the list is empty, so test the count before indexing.
    /// </summary>
    private IReadOnlyList<GuidedExportSummaryCard> _guidedExportSummaryCards = Array.Empty<GuidedExportSummaryCard>();
    private int _guidedExportSummaryInfoIndex;

    // -- Saved Export Data state --
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExportViewEnabled))]
    [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
    [NotifyPropertyChangedFor(nameof(PhasingOptionsEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDemolishedEnabled))]
    [NotifyPropertyChangedFor(nameof(DemolishedDescription))]
    private bool _hasSavedDesignerDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImportAvailable))]
    [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
    [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
    [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
    private bool _hasSessionDocument;

    [ObservableProperty]
    private bool _markDemolished;

    [ObservableProperty]
    private bool _exportRevitLightingFixturesToVisualLighting;

    /// <summary>
    /// Replacing the collection refreshes IsDemolishedEnabled and DemolishedDescription. Editing
    /// items in place does not, so swap in a new collection when the phase list changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDemolishedEnabled))]
    [NotifyPropertyChangedFor(nameof(DemolishedDescription))]
    private ObservableCollection<PhaseItem> _availableFinalPhases;

    [ObservableProperty]
    private PhaseItem _selectedFinalPhase;
    private bool _suppressFinalPhaseChange;

    /// <summary>
    /// Raw 64-bit id, the same width as ElementId.Value, kept as a number rather than an ElementId.
    /// </summary>
    private long _savedExportViewId;
    private string _savedExportDetailLevel;
    /// <summary>
    /// Starts Idle. Eight dependents read this state, so a new computed property that reads it must
    /// also be listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SavedDataSectionTitle))]
    [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
    [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
    [NotifyPropertyChangedFor(nameof(ShowLightsButton))]
    [NotifyPropertyChangedFor(nameof(ShowResultsButton))]
    [NotifyPropertyChangedFor(nameof(IsImportPageActive))]
    [NotifyPropertyChangedFor(nameof(IsImportAvailable))]
    [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
    private ImportState _importState = ImportState.Idle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
    [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
    [NotifyPropertyChangedFor(nameof(HasSavedDesignDate))]
    private string _savedDesignDateDisplay;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
    [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
    private bool _sessionCompletedFromStorage;

    private const string ExportingTitle = "Exporting to Visual® Lighting";
    private const string ClosedUnexpectedlyTitle = "Visual® Lighting Closed Unexpectedly";
    private const int MaxStatusLineCount = 2;

    // -- Observable Properties --
    [ObservableProperty]
    private BridgeManager _bridgeManager;
    /// <summary>
    /// ShowLightsButton and ShowResultsButton also depend on ImportState, so both sources raise
    /// changes for them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLightsButton))]
    [NotifyPropertyChangedFor(nameof(ShowResultsButton))]
    private WarpDesignerDocument _designerDocument;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayStatusText))]
    private string _statusText;
    [ObservableProperty]
    private string _titleText;
    /// <summary>
    /// ActionPanelVisible is also raised by DiscardVisible and CurrentState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPanelVisible))]
    private bool _buttonVisible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionPanelVisible))]
    private bool _discardVisible;
    [ObservableProperty]
    private string _discardText;
    [ObservableProperty]
    private string _buttonText;
    [ObservableProperty]
    private bool _cancelVisible;

    // ------------------------------------------------------------------
    // Guided Export state
    // ------------------------------------------------------------------
    [ObservableProperty]
    private bool _isGuidedExportActive;
    [ObservableProperty]
    private bool _isGuidedExportWalkthroughComplete;
    [ObservableProperty]
    private bool _isGuidedExportSummaryMinimized;

    /// <summary>
    /// Both this flag and IsExportProgress feed ShowProgressBar. Only IsExportProgress also decides
    /// whether the bar is indeterminate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgressBar))]
    private bool _isGlowActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgressBar))]
    [NotifyPropertyChangedFor(nameof(ProgressBarIsIndeterminate))]
    private bool _isExportProgress;

    /// <summary>
    /// ProgressBarValue is derived from this, so it refreshes on every assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressBarValue))]
    private double _exportProgressValue;

    [ObservableProperty]
    private bool _sendToDesignerYet;

    /// <summary>
    /// Changing the launch flag refreshes card clickability and action-button enablement.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    private bool _isLaunchInProgress;

    /// <summary>
    /// Most card and action enablement depends on this flag. A new property that reads it needs its
    /// own NotifyPropertyChangedFor entry.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusNotice))]
    [NotifyPropertyChangedFor(nameof(ShowAuthInfoBar))]
    [NotifyPropertyChangedFor(nameof(ExportCardsEnabled))]
    [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
    [NotifyPropertyChangedFor(nameof(PhasingOptionsEnabled))]
    [NotifyPropertyChangedFor(nameof(IsDemolishedEnabled))]
    [NotifyPropertyChangedFor(nameof(ExportViewEnabled))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(IsBrowserOpen))]
    [NotifyPropertyChangedFor(nameof(ShowExportPreparationSection))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportPreparationCard))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    private bool _isRevitProjectAvailable;

    /// <summary>
    /// Starts as Initializing rather than the enum's first value. Every property derived from the
    /// state must be listed above, or the view keeps stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImportAvailable))]
    [NotifyPropertyChangedFor(nameof(IsImportPageActive))]
    [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
    [NotifyPropertyChangedFor(nameof(StatusNotice))]
    [NotifyPropertyChangedFor(nameof(ShowAuthInfoBar))]
    [NotifyPropertyChangedFor(nameof(ShowEmailSupportButton))]
    [NotifyPropertyChangedFor(nameof(ActionPanelVisible))]
    [NotifyPropertyChangedFor(nameof(ShowExportPreparationSection))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportPreparationCard))]
    private UIState _currentState = UIState.Initializing;


    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusCard))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    private bool _isVisualLauncher;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    private bool _canForceSignInFromInitializing;

    /// <summary>
    /// Drives the welcome and expired gate as well as most action-button properties. Keep this list
    /// in step with every getter that reads it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreparingWorkspace))]
    [NotifyPropertyChangedFor(nameof(IsExpiredOrWelcomeGate))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowGlobeIcon))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(StatusNotice))]
    [NotifyPropertyChangedFor(nameof(ShowAuthInfoBar))]
    [NotifyPropertyChangedFor(nameof(WelcomeNotice))]
    [NotifyPropertyChangedFor(nameof(ShowWelcomeAuthErrorBar))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowExportPreparationSection))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportPreparationCard))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    private bool _requiresWelcomeGate;
    private WorkflowFailure _currentFailure;
}
