using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The page's plain state fields that the other partial files read and write and no file declared:
/// the section being shown, the levels/rooms tree, the floor/ceiling choices, pending navigation
/// targets and the cached view-bounds counts.
/// </summary>
public sealed partial class ProjectViewModel
{
    // Section and tree
    private ProjectSection _currentSection = ProjectSection.LevelsRooms;
    private ProjectSection? _previousSection;
    private string _levelFilter = "Project";
    private string _selectedLevelName;
    private bool _pendingReset;
    private readonly List<ComposerLevelNode> _allLevels = new();
    private IReadOnlyList<LightingFixtureItem> _allLightingFixtureItems = Array.Empty<LightingFixtureItem>();
    private object _contextMenuItem;
    private bool _isNavigatedAway;
    private bool _isFloorPlansAssistantMode;
    private bool _isActiveRevitViewFloorPlan;
    private bool _isLightingFixtureMode;
    private bool _isGuidedDesignAreaManuallyAdjusted;
    private bool _rebuildingOptions;

    // Floor / ceiling choices of the elevation drop-downs (feet; null = none chosen)
    private double? _userFloorChoiceValue;
    private bool _userFloorChoiceIsAuto;
    private double? _userCeilingChoiceValue;
    private bool _userCeilingChoiceIsAuto;
    private double? _liveSyncedFloorZ;
    private double? _liveSyncedCeilingZ;
    private CeilingElevOption _liveSyncedFloorItem;
    private CeilingElevOption _liveSyncedCeilingItem;
    private CeilingElevOption _selectedFloorOption;
    private CeilingElevOption _selectedCeilingOption;
    private double[] _viewFloorElevs = Array.Empty<double>();
    private double[] _viewCeilingElevs = Array.Empty<double>();
    private Dispatcher _optionsDispatcher;

    // A view switch remembers the tree selection and the drop-down choices to apply after the load
    private HashSet<long> _deferredViewSwitchRoomIds;
    private HashSet<long> _deferredViewSwitchLevelIds;
    private bool _hasDeferredViewSwitchFloorChoice;
    private bool _hasDeferredViewSwitchCeilingChoice;
    private double? _deferredViewSwitchFloorValue;
    private bool _deferredViewSwitchFloorIsAuto;
    private double? _deferredViewSwitchCeilingValue;
    private bool _deferredViewSwitchCeilingIsAuto;
    private bool _viewSwitchActivationConfirmed;
    private int _activeViewSelectionRequestVersion;
    private int _viewSelectionRequestVersion;
    private IReadOnlyCollection<long> _committedLevelsRoomsRoomIds;
    private IReadOnlyCollection<long> _committedLevelsRoomsLevelIds;

    // Pending navigation targets
    private long? _pendingViewId;
    private long? _pendingAnalysisRoomId;
    private string _pendingCalcZoneName;
    private long _pendingDollhouseRestoreViewId = -1L;
    private ElementId _sourceViewId;
    private bool _forceTransientStateRestore;
    private bool _pendingFixtureReloadAfterProjectLoad;
    private bool _pendingAnalysisRestoreBoundsAlreadyApplied;
    private bool _suppressAnalysisBoundsApply;
    private bool _workingViewSwitchPromptQueued;
    private bool _boundsHandoffPending;
    private Task _backgroundMetadataRefreshTask;
    private IReadOnlyList<ElementId> _pendingSerializedViewIds = Array.Empty<ElementId>();
    private bool _serializedViewIdsDirty;
    private bool _availableViewsDirty;

    // Section box / bounds
    private bool _isSectionBoxModified;
    private bool _suppressSectionBoxUpdate;
    private BoundingBoxXYZ _currentRoomBounds;
    private BoundingBoxXYZ _lastAppliedRoomBoundsForExport;
    private List<ElementId> _appliedRoomIds = new();
    private List<ElementId> _appliedLevelIds = new();
    private object _appliedDesignAreaMode;
    private int _roomCandidateInvalidationVersion;
    private int _appliedRoomCandidateInvalidationVersion;

    // Calculation results display
    private bool _isHideCalculationResults;
    private bool? _isHeatMap;
    private AnalysisComboItem _selectedAnalysisComboItem;
    private int _analysisResultItemsWithResults;

    // Lighting fixtures
    private Dictionary<long, LightingFixtureViewBoundsCount> _outOfViewBoundsData;
    private Dictionary<Guid, LightingFixtureViewBoundsCount> _visualOutOfViewBoundsData;
    private bool _hasLightingFixturesInView;
    private bool _hasLightingFixturesInBounds;
    private bool _hasVisualLightingFixturesInProject;
    private bool _hasFixtureVisibilityChanges;
    private bool _hasActiveFixtureFilters;
    private bool _hideOutsideViewBounds;
    private bool _suppressFixtureVisibilityToggle;
    private bool _suppressFixtureLoadWarnings;
    private bool _suppressScopeChangedScenePreference;
    private bool _importSubscribed;
    private readonly SemaphoreSlim _fixtureVisibilityLock = new(1, 1);
    private EventHandler<DocumentChangedEventArgs> _lightingFixtureDocChangedHandler;

    // Background work of the page
    private readonly CancellationTokenRegistry _cancellationTokens = new();
    private readonly LatestWinsRunner _levelsFilterRunner = new();
    private DispatcherOperation _pendingCoalesceOp;
    private UI.VisualLighting.Services.ViewManagement.BoundsResult _currentBoundsResult;
    private int _phaseVersion;
    private int _ignoredSelectionSyncEvents;

    // Host element ids the room floor/ceiling candidates were read from (a change to one invalidates them)
    private HashSet<long> _roomCandidateSlabElementIds = new();
    private HashSet<long> _roomCandidateRoomElementIds = new();

    /// <summary>The levels as first loaded for the document (the export falls back to them while the tree is empty).</summary>
    private readonly List<ComposerLevelNode> _originalLevels = new();
}
