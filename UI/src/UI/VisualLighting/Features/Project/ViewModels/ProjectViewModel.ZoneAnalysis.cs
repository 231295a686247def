using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Analysis;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The zone-analysis state Construction.cs reads (workbook inputs, document reset, external-event start). This add-in runs no
/// zone calculation itself: the calculated spaces stay empty until one is read.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The spaces of the last zone calculation (none until a calculation ran).</summary>
    private readonly List<AnalysisSpaceResult> _lastCalcSpaces = new();

    private bool _gridWorkplaneDifferentialEnabled;

    private readonly ZoneState _zoneState = new();

    // Sequences of the zone-state writes a reset must not overwrite; null: no write pending.
    private long? _selectedGridSequence;
    private long? _sortedGridsSequence;
    private long? _designGridSequence;
    private long? _selectedHeightGroupSequence;
    private long? _diffModeSequence;
    private long? _diffPivotGridSequence;

    /// <summary>Off while a reset restores the selected-grid sequence (no zone selection change is raised).</summary>
    private bool _triggerZoneSelectionChanged = true;

    private AnalysisGrid _selectedGrid => _zoneState.SelectedGrid;
    private List<AnalysisGrid> _sortedGrids => _zoneState.SortedGrids;
    private DesignCalculationGrid? _designGrid => _zoneState.DesignGrid;
    private int _selectedHeightGroupSlot => _zoneState.SelectedHeightGroupSlot;
    private DiffProfileState _diffProfileState => _zoneState.DiffProfileState;
    private int _diffPivotSlot => _zoneState.DiffPivotSlot;

    private HeatMapOverlayController? _heatMapOverlayController;

    /// <summary>The designer document stored in the document when the page was made.</summary>
    private WarpDesignerDocument? _phlDesignerDoc;

    /// <summary>The spaces a distribution request covers: the last calculated ones.</summary>
    private IReadOnlyList<AnalysisSpaceResult> BuildSpaceDistributionRequest() => _lastCalcSpaces.ToList();

    /// <summary>The lighting fixtures a view shows (the work plane's lights).</summary>
    private IReadOnlyList<FamilyInstance> ResolveLightingForGridWorkplane(ElementId viewId) =>
        Context.ActiveDocument is { } doc
            ? new FilteredElementCollector(doc, viewId).OfCategory(BuiltInCategory.OST_LightingFixtures)
                .WhereElementIsNotElementType().OfType<FamilyInstance>().ToList()
            : new List<FamilyInstance>();

    /// <summary>A space key compared without case or surrounding blanks.</summary>
    private static string NormalizeSpaceIdentity(string key) => (key ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>A calculation run: the calculation results of the active view are read again.</summary>
    private Task CalculationWithContext(CalculationContext context) =>
        RefreshCalculationResultsAsync(_viewService.ActiveViewId.ToElementIdOrInvalid());

    /// <summary>The persisted analysis data read again (first load).</summary>
    private void RestoreDataFromStorage() =>
        RefreshAnalysisDataAsync().FireAndForget(_logger, nameof(RefreshAnalysisDataAsync));
}

file static class ZoneAnalysisIdExtensions
{
    public static ElementId ToElementIdOrInvalid(this long value) => value >= 0 ? new ElementId(value) : ElementId.InvalidElementId;
}
