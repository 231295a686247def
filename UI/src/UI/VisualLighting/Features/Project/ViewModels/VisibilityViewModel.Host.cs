using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.Models;
using Wpf.Ui;

namespace UI.VisualLighting.Features.Project.ViewModels;

// The view model's construction, its services and the state the other partial files read.
public sealed partial class VisibilityViewModel : IRequiresExternalEventInit, IProjectVisibilityContext
{
    public VisibilityViewModel(
        IVisibilityRevitService revitService,
        IAppearanceService appearanceService,
        RevitEventPump revitEventPump,
        IContentDialogService dialogService,
        ILogger<VisibilityViewModel> logger)
    {
        _revitService = revitService;
        _appearanceService = appearanceService;
        _revitTaskRunner = revitEventPump;
        _uiCtx = new RevitSelectionContext(revitEventPump);
        _workingViewProvisioningService = new WorkingViewProvisioningService(revitEventPump, new ExportSessionCoordinator(revitEventPump, logger), logger);
        _dialogService = dialogService;
        _logger = logger;
        _errorHandler = new ErrorReporter(SetStatus, logger);
        _syncCategoryVisibility = SyncCategoryVisibilityFromTree;
        _recommendationModes = new Dictionary<BuiltInCategory, VisibilityMode>(RecommendationDefaultModes);
        _lastSelectedPreset = LastClickedModeOrDefault();
        _filteredCategories = new ObservableCollection<RevitCategoryDisplayItem>();
        _availableViews = new ObservableCollection<Common.Items.ViewItem>();
        _searchPlaceholder = "Search category";
        _titleText = "Visibility";
        _headerTitle = "Visibility";
        UpdateFilterLabel();
    }

    #region Services (one service or runner under the names the files use)

    private readonly IAppearanceService _appearanceService;
    private readonly IContentDialogService _dialogService;
    private readonly ErrorReporter _errorHandler;

    /// <summary>The host's thread, through the add-in's event pump.</summary>
    private readonly RevitEventPump _revitTaskRunner;
    private RevitEventPump _externalEventRunner => _revitTaskRunner;
    private RevitEventPump _revitContextService => _revitTaskRunner;

    /// <summary>Host work plus clearing the host selection.</summary>
    private readonly RevitSelectionContext _uiCtx;
    private RevitSelectionContext _elementPicker => _uiCtx;

    /// <summary>The category reads and writes; the complexity scores and the designer overrides come from it too.</summary>
    private IVisibilityRevitService _visibility => _revitService;
    private IVisibilityRevitService _visibilityService => _revitService;
    private IVisibilityRevitService _complexityService => _revitService;
    private IVisibilityRevitService _visualCategoryOverrideService => _revitService;

    private readonly ViewVisibilityManipulator _viewVisibilityManipulator = new();
    private readonly WorkingViewProvisioningService _workingViewProvisioningService;
    private readonly WorkingViewScope _workingViewScope = new();

    /// <summary>Set by the guided flow's host when it saves the guided pages itself; null otherwise.</summary>
    private IGuidedPageSaveCoordinator _guidedPageSaveCoordinator;

    /// <summary>Writes the panel's category commands to the target view (made by <see cref="InitializeExternalEvents"/>).</summary>
    private VisibilityExternalEventHandler _externalHandler;
    private ExternalEvent _exEvent;

    /// <summary>Makes the external event the preset writes go through; called on the host's thread at start.</summary>
    public void InitializeExternalEvents()
    {
        _externalHandler ??= new VisibilityExternalEventHandler();
        _exEvent ??= ExternalEvent.Create(_externalHandler);
    }

    #endregion

    #region Tree state

    private readonly List<RevitCategoryDisplayItem> _allCategories = new();
    private List<CategoryTreeItem> _treeData = new();
    private HashSet<BuiltInCategory> _selectedCategories = new();
    private HashSet<long> _selectedTypeIds = new();
    private HashSet<long> _typeIdsInView = new();
    private bool _isLoaded;
    private CategoryTreeBootstrapLogger.Trace _loadTrace;
    private readonly LoadGenerationGuard _loadGuard = new();
    private readonly DebounceRunner _filterRunner = new();
    private Action _syncCategoryVisibility;

    /// <summary>Visibility and modes as loaded (the baseline the change flags compare against).</summary>
    private Dictionary<long, bool> _initialCategoryVisibility = new();
    private Dictionary<long, VisibilityMode> _initialCategoryModes = new();
    private Dictionary<long, bool> _initialTypeVisibility = new();

    /// <summary>Category modes saved as the user's custom state (restored from the cache on the next load).</summary>
    private Dictionary<long, VisibilityMode> _stateSnapshot = new();
    private CategoryVisibilitySnapshot _bootDeferredSnapshot;
    private CategoryFilterMode? _bootDeferredFilterMode;

    /// <summary>The visibility the panel wants per category id.</summary>
    private Dictionary<long, bool> DesiredVisibility { get; } = new();

    /// <summary>Category writes sent to the host and not yet confirmed.</summary>
    private Dictionary<long, bool> PendingRevitVisibility { get; } = new();

    /// <summary>True when the load is to take the saved state of the document (set by the add-in's boot).</summary>
    public bool RestoringFromCache { get; set; }

    /// <summary>True for a refresh pass of an already loaded document.</summary>
    public bool Refreshing { get; set; }

    /// <summary>True when the saved state is to stay private to this session (logged only).</summary>
    public bool WillSecret { get; set; }

    private bool HasSavedState => _stateSnapshot.Count > 0 || _bootDeferredSnapshot != null;

    public long? WorkingViewElementId { get; private set; }

    private long? _targetViewId;

    public string SelectedCategoryDetailsHeader => $"{_allCategories.Count} categories";

    #endregion

    #region Filter and preset state

    private CategoryFilterMode _filterMode = CategoryFilterMode.All;
    private CategoryFilterMode _lastSelectedPreset;
    private CategoryFilterMode _userChosenPreset;
    private bool _userSelectedFilterManually;
    private PresetMatch _presetMatch = PresetMatch.Custom;
    private bool _isPresetApplied;
    private bool _isLightingRecommendationModified;
    private bool _recommendationModified;
    private bool _guidedRecommendationsInitialized;
    private bool _isLoadingGuidedCategories;
    private Dictionary<BuiltInCategory, VisibilityMode> _recommendationModes;
    private readonly Dictionary<string, int> _recommendedComplexity = new();
    private Dictionary<long, VisibilityMode> _visualOverrides = new();
    private Dictionary<long, VisibilityMode> _initialGuidedCurrentModes = new();
    private Dictionary<long, VisibilityMode> _completedModeAssignments;
    private ISet<string> _recommendedFamilyNames;
    private HashSet<string> _recommendedExportFamilyNames = new(StringComparer.Ordinal);
    private HashSet<string> _forcedLightingCategoryNames = new(StringComparer.Ordinal);
    private HashSet<string> _forcedLightingExportCategoryNames = new(StringComparer.Ordinal);
    private HashSet<string> _whitePresetFamilyNames;

    /// <summary>The designer document of the running session (its category overrides feed the Visual preset).</summary>
    public WarpDesignerDocument ActiveSessionDesignerDocument { get; set; }

    private bool IsGuidedCategoryContext => IsGuidedMode || _isLoadingGuidedCategories;

    private string CnaTitle => "Visibility";

    public CategoryFilterMode FilterMode
    {
        get => _filterMode;
        set
        {
            if (_filterMode == value)
                return;
            _filterMode = value;
            NotifyFilterModeChanged();
            RunFilterModeChangeSlice(nameof(FilterMode));
            RefreshFilter();
            UpdateFilterLabel();
        }
    }

    /// <summary>Raises FilterMode and every flag derived from it.</summary>
    private void NotifyFilterModeChanged()
    {
        OnPropertyChanged(nameof(FilterMode));
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsViewFilter));
        OnPropertyChanged(nameof(IsLightingRecommendationFilter));
        OnPropertyChanged(nameof(IsVisualFilter));
        OnPropertyChanged(nameof(IsVisualBadgeMode));
        OnPropertyChanged(nameof(HasActiveFilter));
    }

    public bool IsAllFilter => _filterMode == CategoryFilterMode.All;

    public bool IsViewFilter => _filterMode == CategoryFilterMode.VisualComplexity;

    public bool IsLightingRecommendationFilter => _filterMode == CategoryFilterMode.LightingRecommendation;

    public bool IsVisualFilter => _filterMode == CategoryFilterMode.Visual;

    /// <summary>The Visual badge shows while the Visual preset is active and a designer document gives it overrides.</summary>
    public bool IsVisualBadgeMode => _filterMode == CategoryFilterMode.Visual && HasVisualDesignerDocument;

    public bool CanSaveUserCustomOverrides =>
        HasVisibilityChanges || _recommendationModified || (_filterMode == CategoryFilterMode.Visual && _visualOverrides?.Count > 0);

    #endregion

    #region Isolation, complexity and host-operation state

    private object _isolationItem;
    private bool _isIsolationActive;
    private long? _temporarilyShownIsolationCategoryId;
    private long _lastIsolationCategoryId = long.MinValue;
    private System.Timers.Timer _isolationDebounceTimer;
    private bool _viewPositionCaptured = true;
    private bool _isPickingElements;
    private IntPtr _revitWindowHandle;
    private bool _suppressToggle;
    private readonly SemaphoreSlim _visibilityBatchLock = new(1, 1);
    private int _revitOperationCount;

    private CancellationTokenSource _complexityCts;
    private int _complexityScoreVersion;
    private bool _hasComplexityScores;

    /// <summary>Per category id, the weight of its geometry in the loaded view.</summary>
    public IReadOnlyDictionary<long, double> CategoryComplexityByCategoryId { get; private set; } = new Dictionary<long, double>();

    public double ComplexityNormalizerMax => CategoryComplexityByCategoryId.Count == 0 ? 0 : CategoryComplexityByCategoryId.Values.Max();

    [ObservableProperty] private bool _isInContext = true;
    [ObservableProperty] private bool _isOutOfContext;
    [ObservableProperty] private bool _isHoveredInContext = true;
    [ObservableProperty] private bool _isHoveredOutOfContext;

    private static bool IsDispatcherAlreadyUiThread => UIThread.Dispatcher?.CheckAccess() == true;

    #endregion

    #region Events

    public event EventHandler<SpeedupChangedEventArgs> SpeedupChanged;
    public event Action LoadingStarted;
    public event Action DataLoaded;
    public event Action ViewChanged;
    public event Action CategorySaved;

    /// <summary>The add-in's window is to step aside (an element pick in the host starts).</summary>
    public event EventHandler RequestHideRequested;

    /// <summary>The add-in's window is to come back (the pick ended).</summary>
    public event EventHandler RequestShowRequested;

    /// <summary>"View materials" selected the elements in the host: the Project page is to show its Materials section.</summary>
    public event Action SwitchToMaterialsRequested;

    #endregion

    #region IProjectVisibilityContext

    Task IProjectVisibilityContext.LoadCategoriesAsync() => LoadCategoriesAsync();

    public Task RevertToInitialVisibilityAsync() => RestoreCategoryVisibilityFromProjectAsync();

    public void ResetIsolationIfNavigatingAway() => ResetIsolationIfActive();

    #endregion

    private void BeginRevitOperation() => IsRevitOperationInProgress = Interlocked.Increment(ref _revitOperationCount) > 0;

    private void EndRevitOperation() => IsRevitOperationInProgress = Interlocked.Decrement(ref _revitOperationCount) > 0;

    private void BeginLoading()
    {
        IsLoading = true;
        CategoryLoadError = null;
    }

    private void EndLoading() => IsLoading = false;

    private void SetStatus(string text) => StatusText = text;

    private void RequestStatusChange(string title, string message) => StatusText = $"{title}: {message}";

    private (Document Document, UIDocument UiDocument) GetOpenedDocumentContext()
    {
        var uiDocument = UiApplicationBridge.UIDocument;
        return (uiDocument?.Document, uiDocument);
    }
}
