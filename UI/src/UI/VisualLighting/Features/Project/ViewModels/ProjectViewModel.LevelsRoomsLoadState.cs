using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the levels/rooms load (LevelsRoomsLoad.cs) reads beside the fields other files declare.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Scenes visible in the working view from the start (-1), by scene id; synced on each load.</summary>
    private readonly Dictionary<Guid, int> _sceneWireMap = new();

    private readonly ProjectRevitContext _revitContext = new();
    private readonly DollhouseViewState _dollhouse = new();

    private SceneChangeGate? _sceneChangeGate;

    /// <summary>While busy, scene check changes are programmatic and ignored (<c>_suppressSceneChange</c>).</summary>
    private SceneChangeGate _sceneManager => _sceneChangeGate ??= new SceneChangeGate(this);

    private sealed class SceneChangeGate
    {
        private readonly ProjectViewModel _owner;

        public SceneChangeGate(ProjectViewModel owner) => _owner = owner;

        public bool IsBusy
        {
            get => _owner._suppressSceneChange;
            set => _owner._suppressSceneChange = value;
        }
    }

    /// <summary>Keeps the page's state for the current section (the section state the page restores from).</summary>
    private void SaveSessionState()
    {
        if (!string.IsNullOrEmpty(_levelFilter))
            SavePageFilterState(_levelFilter);
    }

    /// <summary>A room's check changed: the design area and the section box follow, unless a restore suppresses it.</summary>
    private void ProjectViewModel_NodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ComposerRoomNode.IsSelected))
            OnLevelsRoomsCheckChanged();
    }

    /// <summary>A room-less level's check changed.</summary>
    private void OnLevelNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ComposerLevelNode.CheckState))
            OnLevelsRoomsCheckChanged();
    }

    private void OnLevelsRoomsCheckChanged()
    {
        if (_suppressSectionBoxUpdate) return;
        OnPropertyChanged(nameof(HasAnySelection));
        OnPropertyChanged(nameof(ShowFooterFloorCeiling));
        OnPropertyChanged(nameof(ShowResetButton));
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyGuidedSelectionChanged();
        ScheduleBoundsUpdate();
    }

    /// <summary>The import page's results changed: the page's analysis data is read again.</summary>
    private void ImportVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ImportViewModel.CalcGridSummaries) or nameof(ImportViewModel.HasSavedDesignerDocument))
            RefreshAnalysisDataAsync().FireAndForget(_logger, nameof(RefreshAnalysisDataAsync));
    }

    /// <summary>Scene selection, dollhouse and analysis display of the page, applied to the view.</summary>
    private Task ApplyCurrentProjectViewStateToViewAsync(long viewIdValue) => ApplyCurrentStateToViewAsync(viewIdValue);

    /// <summary>A dollhouse request deferred across the working-view handoff, applied to that view.</summary>
    private Task RestoreDollhouseAfterWorkingViewHandoffAsync(long viewIdValue) => EnableDollhouseForViewAsync(viewIdValue);
}
