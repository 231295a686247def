using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Revit.Utilities.Revit;
using UI.VisualLighting.Helpers;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Common.Items;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The scene list LoadAsync and ApplySceneSelectionAsync (ProjectViewModel.Load) build: the Revit scene first,
/// then the document's VisualLighting scenes, each checked as the restored selection says.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The name of the scene that stands for the host's own (non-VisualLighting) lights.</summary>
    private const string RevitScene = LuminaireDefinitionRules.RevitSceneName;

    /// <summary>Whether the Revit scene is checked (restored by a load, kept by the scene apply).</summary>
    private bool includeRevitScene;

    public bool IncludeRevitScene => includeRevitScene;

    /// <summary>The checked VisualLighting scenes by name; null checks all of them.</summary>
    private HashSet<string> DocumentScenes { get; set; }

    private VisualLightingSceneCatalog _visualizationService_;

    /// <summary>The open document's VisualLighting scenes.</summary>
    private VisualLightingSceneCatalog _visualizationService =>
        _visualizationService_ ??= new VisualLightingSceneCatalog(() => Context.ActiveDocument);

    /// <summary>A rebuilt scene list replaces the page's scene items.</summary>
    private List<SceneCheckItem> newSceneItems
    {
        set => SceneItems = new ObservableCollection<SceneCheckItem>(value ?? new List<SceneCheckItem>());
    }

    /// <summary>The scene list from the current selection (Revit scene first, then the mode's scenes).</summary>
    private List<SceneCheckItem> BuildSceneItems()
    {
        var groups = _isLightingFixtureMode
            ? ScheduleSceneResolver.GetScheduleGroups(_visualizationService.VisualLightingScenes)
            : _visualizationService.VisualLightingScenes;
        var items = new List<SceneCheckItem> { new SceneCheckItem(RevitScene, includeRevitScene) };
        foreach (var group in groups)
            items.Add(new SceneCheckItem(group.SceneCategoryName, DocumentScenes == null || DocumentScenes.Contains(group.SceneCategoryName)));
        return items;
    }

    private SceneSelectionSync _sceneCoordinator_;

    /// <summary>Pushes the page's scene selection to the active view.</summary>
    private SceneSelectionSync _sceneCoordinator => _sceneCoordinator_ ??= new SceneSelectionSync(this);

    private sealed class SceneSelectionSync
    {
        private readonly ProjectViewModel _owner;

        public SceneSelectionSync(ProjectViewModel owner) => _owner = owner;

        /// <summary>The scene apply of the active view (ProjectViewModel.ActiveViewFilters), the analysis display redrawn with it.</summary>
        public Task SyncSceneSelectionAsync() =>
            _owner.ApplySceneSelectionToViewAsync(RevitIdHelper.FromLong(_owner._viewService.ActiveViewId), restoreAnalysisDisplay: true);
    }

    /// <summary>A rebuilt scene list: its text and the fixture list follow it (as a user's check change does).</summary>
    private Task RefreshSceneItemsCrossModeAsync()
    {
        UpdateSceneDisplayText();
        RefreshLightingFixturesForSceneSelection();
        return Task.CompletedTask;
    }

    /// <summary>A heat map on show is redrawn for the new scene selection.</summary>
    private void RefreshCalculationHeatMapIfNeeded()
    {
        if (ShouldRenderAnalysisDisplayForCurrentSection && AnalysisIsHeatMap)
            RefreshAnalysisDisplayAsync().FireAndForget(_logger, nameof(RefreshAnalysisDisplayAsync));
    }

    /// <summary>The fixture filter's label, the filter flag and the guided summary follow the scene selection.</summary>
    private void RefreshLightingSelectionPanel()
    {
        UpdateFixtureFilterLabel();
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyGuidedSceneSelectionSummaryChanged();
    }
}
