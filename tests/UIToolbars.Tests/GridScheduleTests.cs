/*
 * Checks GridScheduleViewModel.BuildRows against calc grids committed to an in-memory project.
 * There is one row per grid, rows are sorted by label, and results show "--" with no target. An
 * edited row label goes back to the stored grid through ApplyEdit.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using Infrastructure.Persistance;
using UIToolbars.GridSchedule;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>The calc-grid schedule's rows, built from the project as the schedule view shows them.</summary>
public class GridScheduleTests
{
    /// <summary>
    /// Every grid is the same 4 by 3 rectangle, so rows differ only in label and detail.
    /// </summary>
    private static CalcGrid Grid(string label, string detail) =>
        new(new[] { new XY(0, 0), new XY(4, 0), new XY(4, 3), new XY(0, 3) }, Guid.Empty) { Label = label, Detail = detail };

    private static IProjectData ProjectWith(params CalcGrid[] grids)
    {
        var data = new InMemory();
        var change = new EntityChange();
        foreach (var grid in grids) change.TrackAdded(grid);
        data.CommitChange(change);
        return data;
    }

    [Fact]
    public void Rows_OnePerGrid_OrderedByLabel_WithoutResultsShowDashes()
    {
        // An ordinal sort would put "Office B" first, because upper-case letters sort before
        // lower-case ones; the expected order shows the sort ignores case.
        var data = ProjectWith(Grid("Office B", "Workplane"), Grid("office a", "Floor"));

        var rows = GridScheduleViewModel.BuildRows(data);

        Assert.Equal(new[] { "office a", "Office B" }, rows.Select(r => r.Label));
        Assert.Equal("Floor", rows[0].Detail);
        Assert.All(rows, r => Assert.Equal("--", r.Average));
        Assert.All(rows, r => Assert.Null(r.TargetAverage));
    }

    [Fact]
    public void EditedLabel_IsWrittenBackToTheGrid()
    {
        var grid = Grid("A", "Floor");
        var data = ProjectWith(grid);
        var row = GridScheduleViewModel.BuildRows(data).Single();
        // ApplyEdit is handed a row built separately, so the write-back finds its grid through the
        // row and the project data, not through the view model's own rows.
        var vm = new GridScheduleViewModel(null, data, null, new UICore.UserAppSettings());

        row.Label = "Lobby";
        vm.ApplyEdit(row);

        Assert.Equal("Lobby", data.GetEntity<CalcGrid>(grid.Id).Label);
    }
}
