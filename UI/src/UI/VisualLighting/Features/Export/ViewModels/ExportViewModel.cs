/*
 * Holds the fields behind the export page's view model: references to the Revit, navigation,
 * dialog, licensing and coordination services it uses, lifecycle and licensing flags, cancellation
 * sources for the session and the stall watchdog, and the observable state that bindings read. The
 * CommunityToolkit source generator turns each [ObservableProperty] field into a public property.
 * Setting that property raises change notifications for itself and for every property named in its
 * NotifyPropertyChangedFor attributes, which keeps the dependent computed properties current. The
 * class also implements a set of page, document and export context interfaces, so other components
 * can reach this shared state through them.
 */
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
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;
using Warp.BridgeCore.Models;
using Wpf.Ui;
using UI.TalvoTo.Features.Export.Application;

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
    private const string DesignWithVisualTitle = "Design with Visual®";

    private bool _welcomeGateSubscribed;
    private readonly RevitEventPump viewDataPump = revit;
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
    private IWin32IconExtractor _iconExtractor;
    private ProjectDataCache _projectDataCache;
    private AccountService _accountService;
    private ActiveSceneTracker _activeSceneTracker;
    private ViewPresentationService _viewPresentationService;
    private LicenseCardViewModel _licenseCardViewModel;
    private IImportUiNotifications _importUiNotifications;
    /// <summary>
    /// Lazy defers creating the project context until the first read of Value, so building the view
    /// model does not require it to exist yet.
    /// </summary>
    private Lazy<IExportProjectContext> _exportProjectContext;
    private IExportCloudDiagnosticsReporter _cloudDiagnosticsReporter;
    /// <summary>
    /// Also lazy, so the reset coordinator is only resolved when a reset first needs it.
    /// </summary>
    private Lazy<IUiDocumentStateResetCoordinator> _uiDocumentStateResetCoordinator;
    private readonly ExportSessionCoordinator _sessionCoordinator = sessionCoordinator;
    /// <summary>
    /// Readonly and created inline, so each view model instance keeps one load gate for its whole
    /// lifetime.
    /// </summary>
    private readonly ExportPageLoadGate _pageLoadGate = new();

    // -- Lifecycle flags --
    private bool _isInitializingPageData;
    /// <summary>
    /// Like the other flags in this block it starts false, so the first page load is treated as not
    /// yet completed.
    /// </summary>
    private bool _hasCompletedInitialLoad;
    private bool _inAnalysisViewReplacement;

    /// <summary>
    /// Null until a session starts; code that reads it must allow for null.
    /// </summary>
    private CancellationTokenSource _sessionCts;

    private bool _sendToDesignerInFlight;

    // -- Licensing --
    private bool _designerDisconnectObserved;
    /// <summary>
    /// Null until a verification result supplies text.
    /// </summary>
    private string _licenseVerificationDetail;

    // -- Export Cards --
    private CardVisibilityState _exportCards;

    // -- Results pump throttle --
    private const int ProgressThrottleMs = 100;
    /// <summary>
    /// Volatile makes each read see the latest write from any thread without a lock, but it does
    /// not make an increment atomic.
    /// </summary>
    private volatile int _progressGeneration;
    private ObservableCollection<SceneCheckItem> _exportSceneItems;

    private string _lastAppliedTitle = "";

    /// <summary>
    /// A long counter, so long runs of view switches will not overflow it.
    /// </summary>
    private long _viewSwitchVersion;

    private string _activeProjectDocumentKey;
    private bool _isExportPageVisible;
    private bool _pendingHiddenProjectReload;
    private bool _promptBeforeNextWorkingViewActivation;

    // -- Stall watchdog state --
    private CancellationTokenSource _stallWatchdogCts;
    /// <summary>
    /// Before anything is armed, this holds StallKind's zero-valued member.
    /// </summary>
    private StallKind _armedStall;

    /// <summary>
    /// Revit's ElementId is a reference type, so this stays null until a temporary import view id
    /// is recorded.
    /// </summary>
    private ElementId _pendingTemporaryImportViewId;
    /// <summary>
    /// Null until initialisation starts; awaiting it before assignment would throw.
    /// </summary>
    private Task _initTask;
    /// <summary>
    /// Volatile so that a teardown request set on one thread is seen by work running on another.
    /// </summary>
    private volatile bool _teardownPending;

    private bool _guidedSummaryProjectSubscriptionAttached;
    /// <summary>
    /// Starts as the shared empty array rather than null, so readers can enumerate or count before
    /// any cards are built.
    /// </summary>
    private IReadOnlyList<GuidedExportSummaryCard> _guidedExportSummaryCards = Array.Empty<GuidedExportSummaryCard>();
    /// <summary>
    /// Defaults to 0, which is the first card when the list is not empty.
    /// </summary>
    private int _guidedExportSummaryInfoIndex;

    private long _savedExportViewId;
    private string _savedExportDetailLevel;

    private const string ExportingTitle = "Exporting to Visual® Lighting";
    private const string ClosedUnexpectedlyTitle = "Visual® Lighting Closed Unexpectedly";
    private const int MaxStatusLineCount = 2;

    /// <summary>
    /// The generated IsExportProgress setter raises notifications only when the value changes, and
    /// then also refreshes ShowProgressBar and ProgressBarIsIndeterminate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgressBar))]
    [NotifyPropertyChangedFor(nameof(ProgressBarIsIndeterminate))]
    private bool _isExportProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    private bool _isLaunchInProgress;

    /// <summary>
    /// A change here re-notifies every property listed above. A new computed property that reads
    /// IsRevitProjectAvailable must be added to this list, or bound controls will keep showing its
    /// stale value.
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
    /// Starts at UIState.Initializing. A change to CurrentState refreshes the listed status, import
    /// and action-panel properties.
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


    /// <summary>
    /// The generated IsVisualLauncher property refreshes the card, action-button and guided-export
    /// properties that read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusCard))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    private bool _isVisualLauncher;

    /// <summary>
    /// The generated CanForceSignInFromInitializing refreshes the action button's text, visibility,
    /// icon and enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    private bool _canForceSignInFromInitializing;
    /// <summary>
    /// A plain field, not an observable property, so assigning it raises no change notification by
    /// itself.
    /// </summary>
    private WorkflowFailure _currentFailure;
}
