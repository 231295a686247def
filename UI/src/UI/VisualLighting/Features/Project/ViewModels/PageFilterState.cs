using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// What a project page section remembers when it is left: the search text and, for levels/rooms, the
/// selected level and rooms, the expanded levels, the floor/ceiling choices and the section box the
/// selection was made under.
/// </summary>
internal sealed class PageFilterState
{
    public string SearchText { get; init; } = string.Empty;
    public string SelectedLevelName { get; init; }
    public HashSet<long> SelectedRoomIds { get; init; }
    public HashSet<long> SelectedLevelIds { get; init; }
    public HashSet<long> ExpandedLevelIds { get; init; }
    public double? UserFloorChoiceValue { get; init; }
    public bool UserFloorChoiceIsAuto { get; init; }
    public double? UserCeilingChoiceValue { get; init; }
    public bool UserCeilingChoiceIsAuto { get; init; }
    public bool SavedSectionBoxActive { get; init; }
    public BoundingBoxXYZ SavedSectionBoxBounds { get; init; }
}

/// <summary>
/// The saved <see cref="PageFilterState" /> of each section. Sections are keyed by <see cref="ProjectSection" />;
/// the older callers key them by their display name (the LevelFilter strings), which map to the same entry.
/// </summary>
internal sealed class ProjectSectionStateStore
{
    private readonly Dictionary<ProjectSection, PageFilterState> _pageStates = new();
    private readonly Dictionary<string, PageFilterState> _otherPageStates = new();

    public void SetPageFilterState(ProjectSection section, PageFilterState state) => _pageStates[section] = state;

    public void SetPageFilterState(string section, PageFilterState state)
    {
        if (ProjectSections.TryFromDisplayName(section) is { } known)
            _pageStates[known] = state;
        else if (section != null)
            _otherPageStates[section] = state;
    }

    public bool TryGetPageFilterState(ProjectSection section, out PageFilterState state) =>
        _pageStates.TryGetValue(section, out state);

    public bool TryGetPageFilterState(string section, out PageFilterState state)
    {
        if (ProjectSections.TryFromDisplayName(section) is { } known)
            return _pageStates.TryGetValue(known, out state);
        state = null;
        return section != null && _otherPageStates.TryGetValue(section, out state);
    }

    public void RemovePageFilterState(ProjectSection section) => _pageStates.Remove(section);

    public void Clear()
    {
        _pageStates.Clear();
        _otherPageStates.Clear();
    }
}

/// <summary>The saved levels/rooms selection reduced to what the current tree still holds.</summary>
internal readonly record struct LevelsRoomsSelectionRestore(HashSet<long> RoomIds, HashSet<long> LevelIds)
{
    public bool HasSelection => RoomIds.Count > 0 || LevelIds.Count > 0;
}
