using System.Collections.Generic;
using System.Linq;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The levels/rooms tree's saved state per section, the restore of a saved selection, and the floor /
/// ceiling candidate cache: members the partial files use that no file declared.
/// </summary>
public sealed partial class ProjectViewModel
{
    private readonly ProjectSectionStateStore _sectionState = new();

    /// <summary>Floor and ceiling candidate elevations (feet) per host room id, kept for the session.</summary>
    private readonly Dictionary<long, (IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings)> _cachedRoomCandidates = new();

    /// <summary>Which elevation drop-downs the user set (floor / ceiling).</summary>
    private RoomAxes _changedDropdownAxes;

    /// <summary>Per-view room overrides of the tree (none until a view supplies them).</summary>
    private List<ComposerLevelNode> _roomsByViewOverrides;

    // The import page's levels/rooms selection remembered across a reload (see ClearLevelsRoomsSelectionMemoryForViewReset).
    private readonly HashSet<long> _selectedLevelIds = new();
    private readonly HashSet<(long LevelId, string RoomKey)> _selectedRoomIds = new();
    private bool _levelsRoomsForgottenGeneralSelected;
    private bool _levelsRoomsForgottenPointCloudsSelected;
    private readonly HashSet<long> _levelsRoomsForgottenLevelIds = new();
    private readonly HashSet<(long LevelId, string RoomKey)> _levelsRoomsForgottenRoomIds = new();

    private void SavePageFilterState(ProjectSection prevSection) =>
        _sectionState.SetPageFilterState(prevSection, CapturePageFilterState(prevSection == ProjectSection.LevelsRooms));

    private void SavePageFilterState(string prevSection) =>
        _sectionState.SetPageFilterState(prevSection,
            CapturePageFilterState(ProjectSections.TryFromDisplayName(prevSection) == ProjectSection.LevelsRooms));

    private PageFilterState CapturePageFilterState(bool includeTree)
    {
        if (!includeTree)
            return new PageFilterState { SearchText = _searchText ?? string.Empty };

        var sectionBox = _viewService.CurrentBounds;
        return new PageFilterState
        {
            SearchText = _searchText ?? string.Empty,
            SelectedLevelName = _selectedLevelName,
            SelectedRoomIds = _allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected)
                .Select(r => r.RoomId.GetRevitIdValue()).ToHashSet(),
            SelectedLevelIds = _allLevels.Where(l => l.IsDirectlySelected)
                .Select(l => l.LevelId.GetRevitIdValue()).ToHashSet(),
            ExpandedLevelIds = _allLevels.Where(l => l.IsExpanded)
                .Select(l => l.LevelId.GetRevitIdValue()).ToHashSet(),
            UserFloorChoiceValue = _userFloorChoiceValue,
            UserFloorChoiceIsAuto = _userFloorChoiceIsAuto,
            UserCeilingChoiceValue = _userCeilingChoiceValue,
            UserCeilingChoiceIsAuto = _userCeilingChoiceIsAuto,
            SavedSectionBoxActive = sectionBox != null,
            SavedSectionBoxBounds = sectionBox,
        };
    }

    /// <summary>Keeps the saved rooms and room-less levels that the current tree still holds.</summary>
    private LevelsRoomsSelectionRestore ResolveLevelsRoomsSelectionForRestore(IEnumerable<long> roomIds, IEnumerable<long> levelIds)
    {
        var treeRoomIds = _allLevels.SelectMany(l => l.Rooms).Select(r => r.RoomId.GetRevitIdValue()).ToHashSet();
        var treeLevelIds = _allLevels.Where(l => l.Rooms.Count == 0).Select(l => l.LevelId.GetRevitIdValue()).ToHashSet();
        return new LevelsRoomsSelectionRestore(
            (roomIds ?? Enumerable.Empty<long>()).Where(treeRoomIds.Contains).ToHashSet(),
            (levelIds ?? Enumerable.Empty<long>()).Where(treeLevelIds.Contains).ToHashSet());
    }

    /// <summary>Selects exactly these rooms and room-less levels in the tree.</summary>
    private void ApplyLevelsRoomsSelection(IReadOnlyCollection<long> roomIds, IReadOnlyCollection<long> levelIds)
    {
        using (SuppressScope.Begin(() => _suppressBoundsUpdateDuringTreeRebuild, v => _suppressBoundsUpdateDuringTreeRebuild = v))
        {
            foreach (var level in _allLevels)
            {
                if (level.Rooms.Count == 0)
                {
                    level.CheckState = levelIds.Contains(level.LevelId.GetRevitIdValue());
                    continue;
                }

                foreach (var room in level.Rooms)
                    room.IsSelected = roomIds.Contains(room.RoomId.GetRevitIdValue());
                level.RaiseCheckStateChanged();
            }
        }
        OnPropertyChanged(nameof(HasAnySelection));
    }

    /// <summary>Clears the tree's selection without moving the section box (zone isolation keeps its bounds).</summary>
    private void ClearLevelsRoomsTreeSelectionsPreservingBounds()
    {
        using (SuppressScope.Begin(() => _suppressBoundsUpdateDuringTreeRebuild, v => _suppressBoundsUpdateDuringTreeRebuild = v))
            ClearAllTreeSelections();
        OnPropertyChanged(nameof(HasAnySelection));
    }

    /// <summary>The deferred project session load reads the levels/rooms load under this name.</summary>
    private System.Threading.Tasks.Task LoadLevelsRoomsSelectionDataAsync() => LoadLevelsRoomsDataAsync();
}
