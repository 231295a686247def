using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>
/// Computes the filtered level/room tree for the project left panel: keeps levels that match the
/// search or host the rooms that do, restricts to the selected level when not searching, and (on the
/// calculation-results tab) keeps only rooms that have a persisted analysis. Plain-data in / plain-data
/// out - no Revit, no ObservableCollection mutation. Offloadable behind a <see cref="CancellationToken"/>;
/// the caller applies the results back to the node tree on the UI thread.
/// </summary>
internal static class LevelsRoomsFilterCoordinator {
    internal static List<Result> Filter(Snapshot snapshot, CancellationToken cancellationToken) {
        var hasSearch = !string.IsNullOrWhiteSpace(snapshot.SearchText);
        var term = snapshot.SearchText?.Trim();
        // On the results tab the selected-level restriction is never applied; any level with
        // analysed rooms can appear.
        var showResultRooms = snapshot.CurrentSection == ProjectSection.CalculationResults;
        // Lighting-numbers tab with no level chosen shows every level; elsewhere a null selection
        // also shows all, since the check below needs a non-null name.
        var selectAllLevels = snapshot.CurrentSection == ProjectSection.LightingNumbers
            && snapshot.SelectedLevelName is null;
        var filteredLevels = new List<Result>();

        foreach (var level in snapshot.Levels) {
            cancellationToken.ThrowIfCancellationRequested();
            // Levels without rooms are always dropped, even when the level name matches the
            // search.
            if (level.Rooms.Count == 0) {
                continue;
            }

            if (showResultRooms) {
                // Checked first so a name-only level match with no analysed rooms is skipped
                // before building the list.
                if (!level.Rooms.Any(room => snapshot.RoomsWithAnalysisResults.Contains(room.RoomId))
                    || !MatchesLevelSearch(level, term)) {
                    continue;
                }
                var resultRooms = level.Rooms
                    .Where(room => snapshot.RoomsWithAnalysisResults.Contains(room.RoomId))
                    .Where(room => !hasSearch || room.DisplayName.IndexOf(term!, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(room => room.Room)
                    .ToList();
                // Levels whose matching rooms have no analysis are dropped rather than shown
                // empty.
                if (resultRooms.Count == 0) {
                    continue;
                }
                filteredLevels.Add(new Result(level.Level, resultRooms, hasSearch));
            } else {
                if (!selectAllLevels
                    && snapshot.SelectedLevelName is not null
                    && level.Name != snapshot.SelectedLevelName) {
                    continue;
                }
                if (!MatchesLevelSearch(level, term)) {
                    continue;
                }
                // Null means "show all rooms"; an empty list means none matched, e.g. the level
                // name matched but no room did.
                var filteredRooms = hasSearch
                    ? level.Rooms
                        .Where(room => room.DisplayName.IndexOf(term!, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(room => room.Room)
                        .ToList()
                    : null;
                // Expand is true only while searching, so matches are revealed.
                filteredLevels.Add(new Result(level.Level, filteredRooms, hasSearch));
            }
        }

        return filteredLevels;
    }

    internal static bool MatchesLevelSearch(LevelItem level, string? term) {
        // Whitespace-only terms count as no search, in line with hasSearch above.
        if (string.IsNullOrWhiteSpace(term)) {
            return true;
        }
        return level.Name.IndexOf(term!, StringComparison.OrdinalIgnoreCase) >= 0
            || level.Rooms.Any(room => room.DisplayName.IndexOf(term!, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    internal sealed record RoomItem(ComposerRoomNode Room, string DisplayName, long RoomId);

    internal sealed record LevelItem(
        ComposerLevelNode Level,
        string Name,
        long LevelId,
        IReadOnlyList<RoomItem> Rooms);

    internal sealed record Snapshot(
        IReadOnlyList<LevelItem> Levels,
        string? SearchText,
        ProjectSection CurrentSection,
        string? SelectedLevelName,
        bool ShowTreeView,
        HashSet<long> RoomsWithAnalysisResults);

    internal sealed record Result(
        ComposerLevelNode Level,
        IReadOnlyList<ComposerRoomNode>? FilteredRooms,
        bool Expand);
}
