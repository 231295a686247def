using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the guided workflow commands (Options.cs) read: the level menu, the tree selection from the workflow
/// state, and the Project view contexts.</summary>
public sealed partial class ProjectViewModel
{
    private const string ViewContextGuidKey = "ProjectViewContextGuid";

    private ProjectElementsSelection? _elementsInstance;
    private ProjectViewContexts? _projectInstance;
    private RevitViewSelector? _viewContextInstance;

    private ProjectElementsSelection _elements => _elementsInstance ??= new ProjectElementsSelection(this);
    private ProjectViewContexts _project => _projectInstance ??= new ProjectViewContexts();
    private RevitViewSelector _viewContext => _viewContextInstance ??= new RevitViewSelector(this);

    /// <summary>Loads the levels and rooms when the page has none yet.</summary>
    private void EnsureProjectDataLoaded()
    {
        if (_allLevels.Count == 0)
            LoadLevelsRoomsDataAsync().FireAndForget(_logger, nameof(LoadLevelsRoomsDataAsync));
    }

    /// <summary>The level menu lists the page's levels.</summary>
    private void PrimeLevelComboItemsFromActiveState() => MenuLevelItems = _allLevels.ToList();

    /// <summary>Clears the check of every level (and so of its rooms).</summary>
    private void ClearComboSelections(IEnumerable<ComposerLevelNode> levels)
    {
        foreach (var level in levels)
            level.CheckState = false;
    }

    /// <summary>The tree's checked levels (room-less) and rooms written into the workflow state.</summary>
    private void SynchronizeGuidedLevelSelectionFromFilterRows()
    {
        var state = EnsureWorkflowState();
        state.SelectedLevels = _allLevels.Where(l => l.CheckState != false)
            .Select(l => l.LevelId.GetRevitIdValue().ToString(CultureInfo.InvariantCulture)).ToList();
        state.SelectedRooms = _allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected)
            .Select(r => r.RoomId.GetRevitIdValue().ToString(CultureInfo.InvariantCulture)).ToList();
        NotifyGuidedSelectionChanged();
    }

    /// <summary>Stores the chosen view's context id on the view; the context, or null when the parameter names no view.</summary>
    private async Task<ProjectViewContext?> PersistActiveViewContextAsync(object? parameter)
    {
        if (parameter is not ViewItem { IsSeparator: false } item) return null;
        ProjectViewContext? context = null;
        await RunRevitAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc?.GetElement(item.ElementId.ToElementId()) is not View view) return;
            var guid = view.TryGetFdvSetting<Guid>(ViewContextGuidKey, out var stored) && stored != Guid.Empty ? stored : Guid.NewGuid();
            RevitTransaction.Run(doc, "Project view context", () => view.TrySetFdvSetting(ViewContextGuidKey, guid.ToString("D")), _logger);
            context = new ProjectViewContext(guid, item.ElementId, item.Name);
        });
        return context;
    }

    /// <summary>The page's selected view follows the active view context.</summary>
    private void ApplyProjectScopeFromActiveViewContext()
    {
        var active = _project.Active;
        if (active == null) return;
        var item = AvailableViews.FirstOrDefault(v => !v.IsSeparator && v.ElementId == active.ViewId);
        if (item != null && !ReferenceEquals(item, _selectedView))
        {
            _selectedView = item;
            OnPropertyChanged(nameof(SelectedView));
        }
    }

    /// <summary>The views menu again, its check on the active context's view.</summary>
    private void RefreshViewsContextChoices() => RebuildViewsMenuEntries();

    /// <summary>Applies the workflow state's levels and rooms to the tree, then the section box follows.</summary>
    private sealed class ProjectElementsSelection
    {
        private readonly ProjectViewModel _owner;
        public ProjectElementsSelection(ProjectViewModel owner) => _owner = owner;

        public Task ApplyLevelRoomSelectionAsync(WorkflowState state)
        {
            var levels = state.SelectedLevels.ToHashSet();
            var rooms = state.SelectedRooms.ToHashSet();
            _owner._suppressSectionBoxUpdate = true;
            try
            {
                foreach (var level in _owner._allLevels)
                {
                    if (level.Rooms.Count == 0)
                        level.CheckState = levels.Contains(level.LevelId.GetRevitIdValue().ToString(CultureInfo.InvariantCulture));
                    else
                        foreach (var room in level.Rooms)
                            room.IsSelected = rooms.Contains(room.RoomId.GetRevitIdValue().ToString(CultureInfo.InvariantCulture));
                    level.RaiseCheckStateChanged();
                }
            }
            finally
            {
                _owner._suppressSectionBoxUpdate = false;
            }
            _owner.ScheduleBoundsUpdate();
            return Task.CompletedTask;
        }
    }

    /// <summary>The view contexts of the page's session: the ones remembered, and the active one.</summary>
    private sealed class ProjectViewContexts
    {
        private readonly List<ProjectViewContext> _contexts = new();

        public ProjectViewContext? Active { get; private set; }

        /// <summary>A remembered context of the same view (by the id stored on it, else by view).</summary>
        public ProjectViewContext? FindViewContextForActiveView(ProjectViewContext requested) =>
            _contexts.FirstOrDefault(c => c.Guid == requested.Guid)
            ?? _contexts.FirstOrDefault(c => c.ViewId == requested.ViewId);

        public void RememberNewViewContext(ProjectViewContext context) => _contexts.Add(context);

        public void ApplyViewContextSelection(ProjectViewContext context) => Active = context;
    }

    /// <summary>Makes a view the host's active view.</summary>
    private sealed class RevitViewSelector
    {
        private readonly ProjectViewModel _owner;
        public RevitViewSelector(ProjectViewModel owner) => _owner = owner;

        public Task SelectRevitViewAsync(View view)
        {
            var viewId = view.Id;
            return _owner.RunRevitAsync(app =>
            {
                var uiDocument = app.ActiveUIDocument;
                if (uiDocument?.Document?.GetElement(viewId) is View target)
                    uiDocument.ActiveView = target;
            });
        }
    }
}
