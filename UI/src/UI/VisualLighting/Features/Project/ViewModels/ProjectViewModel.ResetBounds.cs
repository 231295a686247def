using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the bounds reset and the fixture bounds classification (LightingFixtures.cs) read.</summary>
public sealed partial class ProjectViewModel
{
    private readonly ResetBoundsPreferences _displayPreferences = new();
    private readonly ShellWindowHost _appShell = new();

    // The "Additional" scene's bounds: none is stored by this add-in until one is drawn. (A Rect, boxed: a field of a
    // WPF value type would make loading this class need WPF's assemblies, which the test hosts lack.)
    private object? _currentAdditionalRectangle;
    private double? _currentAdditionalMinZ;
    private double? _currentAdditionalMaxZ;
    private string? _currentAdditionalLabel;
    private string? _fileBoundsProjectName;

    /// <summary>The ceiling walls of the selection; no ceiling-wall editor is attached to this page.</summary>
    private CeilingWallsCoordinator? _levelCoordinator;

    private PageBoundsService? _boundsInstance;
    private HostServices? _appInstance;
    private ProjectExportDomain? _projectExportDomainInstance;
    private readonly LiveFixtureStatusCache _wallCached = new();

    /// <summary>Guards <see cref="_projectBoundsLookup"/>, the in-bounds counts per luminaire definition.</summary>
    private readonly object _projectBoundsLookupGate = new();
    private Dictionary<Guid, LightingFixtureViewBoundsCount> _projectBoundsLookup = new();

    private PageBoundsService _bounds => _boundsInstance ??= new PageBoundsService(this);
    private HostServices _app => _appInstance ??= new HostServices(this);
    private ProjectExportDomain _projectExportDomain => _projectExportDomainInstance ??= new ProjectExportDomain(this);

    /// <summary>The guided summary that depends on the bounds (obstacles included) is raised again.</summary>
    private void NotifyGuidedObstacleSummaryChanged() => NotifyGuidedBoundsSensitiveSummaryChanged();

    /// <summary>The lighting-fixture instances of the document.</summary>
    private static IEnumerable<FamilyInstance> BuildLightingFixtures(Document doc) =>
        new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType()
            .OfType<FamilyInstance>()
            .ToList();

    /// <summary>The reset dialog's last choices (kept for the session).</summary>
    private sealed class ResetBoundsPreferences
    {
        public string ResetBoundsScope { get; set; } = "Current scene";

        public string ResetBoundsScene { get; set; } = "Default";
    }

    /// <summary>The window dialogs of the page are owned by.</summary>
    private sealed class ShellWindowHost
    {
        public Window? RootWindow => System.Windows.Application.Current?.MainWindow;
    }

    /// <summary>The outline of the ceiling walls around a selection and the level it is anchored to.</summary>
    private sealed class CeilingWallsCoordinator
    {
        public IReadOnlyList<System.Windows.Media.Media3D.Point3D> Outline { get; private set; } = Array.Empty<System.Windows.Media.Media3D.Point3D>();

        public int AnchorLevelIndex { get; private set; }

        public Task SetCeilingWallsFromSelectionAsync(List<System.Windows.Media.Media3D.Point3D> outline, int anchorLevelIndex, bool forceReAnchor)
        {
            Outline = outline.ToList();
            if (forceReAnchor || AnchorLevelIndex < 0)
                AnchorLevelIndex = anchorLevelIndex;
            return Task.CompletedTask;
        }
    }

    /// <summary>The bounds version a classification was made for.</summary>
    private readonly record struct BoundsStamp(int Version);

    /// <summary>The page's bounds: reset, snapshot for a classification, and its publication.</summary>
    private sealed class PageBoundsService
    {
        private readonly ProjectViewModel _owner;
        public PageBoundsService(ProjectViewModel owner) => _owner = owner;

        /// <summary>The working view gets back its first section box; then <paramref name="afterReset"/> runs. This add-in
        /// keeps one set of base bounds, so the scene flags choose nothing further.</summary>
        public async Task ResetBaseBoundsAsync(bool resetAllScenes, bool resetAdditional, Func<Task> afterReset)
        {
            await _owner.RunRevitAsync(_ => _owner._viewService.RestoreOriginalSectionBox());
            _owner._liveSyncedCeilingZ = null;
            _owner._liveSyncedFloorZ = null;
            await afterReset();
        }

        /// <summary>The current section box with the bounds version it belongs to.</summary>
        public (BoundingBoxXYZ? SectionBox, BoundsStamp Stamp) BoundsSnapshot() =>
            (_owner._viewService.CurrentBounds, new BoundsStamp(_owner._boundsCoordinator.CurrentVersion));

        /// <summary>Publishes a classification on the UI thread unless the bounds changed since its snapshot.</summary>
        public void UpdateViewBoundsFilter(
            Dictionary<long, LightingFixtureViewBoundsCount> typeResults,
            Dictionary<Guid, LightingFixtureViewBoundsCount> definitionResults,
            BoundsStamp stamp)
        {
            if (stamp.Version != _owner._boundsCoordinator.CurrentVersion) return;
            _owner.Dispatcher.BeginInvoke(new Action(() => _owner.PublishLightingFixtureViewBounds(typeResults, definitionResults)));
        }
    }

    /// <summary>The host's application, document and view, and the event raised when the bounds lookup changed.</summary>
    private sealed class HostServices
    {
        private readonly ProjectViewModel _owner;
        public HostServices(ProjectViewModel owner) => _owner = owner;

        public HostInfoProviders BuildInfoProviders() => new(Context.UiApplication, Context.ActiveUiDocument, Context.ActiveDocument);

        public ProjectBoundsLookupEvent GetProjectBoundsExternalEvent() => new(_owner);
    }

    private sealed record HostInfoProviders(UIApplication? UiApplication, UIDocument? UiDocument, Document? Document);

    /// <summary>The bounds lookup changed: the guided calculation-zone state is recomputed on the UI thread.</summary>
    private sealed class ProjectBoundsLookupEvent
    {
        private readonly ProjectViewModel _owner;
        public ProjectBoundsLookupEvent(ProjectViewModel owner) => _owner = owner;

        public void Raise() => _owner.Dispatcher.BeginInvoke(new Action(_owner.RecomputeGuidedCalcZoneBoundsState));
    }

    /// <summary>The scene/fixture filters and the calculation grid display of the working view.</summary>
    private sealed class ProjectExportDomain
    {
        private readonly ProjectViewModel _owner;
        public ProjectExportDomain(ProjectViewModel owner) => _owner = owner;

        /// <summary>The calculation grids drawn again (the analysis display of the view).</summary>
        public Task ReenableAllGridColoursAsync() => _owner.RefreshAnalysisDisplayAsync();

        /// <summary>The page's scene selection, then the fixture filters, applied to the view.</summary>
        public Task ApplySceneSelectionAndLightingFixtureFiltersAsync() => _owner.ApplySelectedFixtureSceneToSessionViewAsync();
    }

    /// <summary>
    /// The lighting fixtures' positions at the last classification, to tell added, moved and removed fixtures.
    /// </summary>
    private sealed class LiveFixtureStatusCache
    {
        private readonly object _gate = new();
        private Dictionary<ElementId, XYZ?> _positions = new();

        public (int Added, int Updated, int Removed, int Total) RefreshLiveStatuses(Document doc, BoundsStamp stamp)
        {
            var current = BuildLightingFixtures(doc).ToDictionary(f => f.Id, f => (f.Location as LocationPoint)?.Point);
            lock (_gate)
            {
                int added = current.Keys.Count(id => !_positions.ContainsKey(id));
                int removed = _positions.Keys.Count(id => !current.ContainsKey(id));
                int updated = current.Count(p => _positions.TryGetValue(p.Key, out var old) && !SamePoint(old, p.Value));
                _positions = current;
                return (added, updated, removed, current.Count);
            }
        }

        private static bool SamePoint(XYZ? a, XYZ? b) =>
            a == null ? b == null : b != null && a.IsAlmostEqualTo(b);
    }
}
