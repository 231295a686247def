/*
 * Tests LevelsRoomsFilterCoordinator.Filter on three fixed levels: Ground with rooms 10 and 11,
 * First with room 20, and Roof with none. Each test builds a Snapshot from the tree, the search
 * text, the section, the selected level and the ids of rooms with results. It then checks which
 * levels survive, whether they expand and which rooms stay listed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.ViewModels;
using Xunit;
using F = UI.VisualLighting.Features.Project.Application.LevelsRoomsFilterCoordinator;

namespace UI.Features.Tests;

public class LevelsRoomsFilterTests
{
    /// <summary>
    /// Builds a level node and adds one room node per tuple, pairing each node with its display
    /// name and id in the item the filter reads.
    /// </summary>
    private static F.LevelItem Level(string name, long id, params (long Id, string Name)[] rooms)
    {
        var level = new ComposerLevelNode { Name = name };
        var items = rooms.Select(r =>
        {
            var node = new ComposerRoomNode { Name = r.Name };
            level.Rooms.Add(node);
            return new F.RoomItem(node, node.DisplayName, r.Id);
        }).ToList();
        return new F.LevelItem(level, name, id, items);
    }

    /// <summary>
    /// These fixtures are static and shared by all tests, so no test may change them.
    /// </summary>
    private static readonly F.LevelItem Ground = Level("Ground", 1, (10, "Office"), (11, "Hall"));
    private static readonly F.LevelItem First = Level("First", 2, (20, "Lab"));
    private static readonly F.LevelItem Roof = Level("Roof", 3);

    [Fact]
    public void Calculation_results_tab_keeps_only_levels_and_rooms_with_an_analysis()
    {
        var snapshot = new F.Snapshot(new[] { Ground, First, Roof }, null, ProjectSection.CalculationResults,
            SelectedLevelName: "First", ShowTreeView: true, RoomsWithAnalysisResults: new HashSet<long> { 11 });

        // Room 11 is the only one with results, so only Ground is kept, listing Hall alone. First
        // and Roof have no rooms with results.
        var result = F.Filter(snapshot, CancellationToken.None);

        var only = Assert.Single(result);
        Assert.Same(Ground.Level, only.Level);
        Assert.Equal(new[] { "Hall" }, only.FilteredRooms!.Select(r => r.Name));
    }

    [Fact]
    public void Project_tab_search_matches_room_names_and_expands_the_level()
    {
        var snapshot = new F.Snapshot(new[] { Ground, First, Roof }, " lab ", ProjectSection.LevelsRooms,
            SelectedLevelName: null, ShowTreeView: true, RoomsWithAnalysisResults: new HashSet<long>());

        // The search text is padded with spaces and written in lower case, yet it still matches
        // the room Lab, so First is kept and expanded.
        var result = F.Filter(snapshot, CancellationToken.None);

        var only = Assert.Single(result);
        Assert.Same(First.Level, only.Level);
        Assert.True(only.Expand);
        Assert.Equal(new[] { "Lab" }, only.FilteredRooms!.Select(r => r.Name));
    }

    [Fact]
    public void A_selected_level_restricts_the_tree_when_not_on_the_results_tab()
    {
        var snapshot = new F.Snapshot(new[] { Ground, First }, null, ProjectSection.LevelsRooms,
            SelectedLevelName: "Ground", ShowTreeView: true, RoomsWithAnalysisResults: new HashSet<long>());

        // Ground is the selected level, so First is dropped even though it has rooms.
        var result = F.Filter(snapshot, CancellationToken.None);

        var only = Assert.Single(result);
        Assert.Same(Ground.Level, only.Level);
        // No search or results filter applies here, and FilteredRooms stays null.
        Assert.Null(only.FilteredRooms);
    }
}
