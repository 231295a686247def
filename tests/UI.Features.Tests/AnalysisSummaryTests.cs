/*
 * Checks that ImportCalculationSummaryProjector turns one calculation grid into a summary computed
 * only from included points with non-negative readings. It also checks the per-scene breakdown,
 * whose HasResults follows the grid's calculation status for each scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Import.Application;
using Xunit;

namespace UI.Features.Tests;

public class AnalysisSummaryTests
{
    [Fact]
    public void Calculation_results_are_grouped_per_grid_and_per_scene_from_included_points_only()
    {
        var day = Guid.NewGuid();
        var night = Guid.NewGuid();
        // Builds a point whose Value dictionary is keyed by the scene Guid as a string, with one
        // entry per scene given.
        WarpCalcPoint Point(bool included, params (Guid Scene, float Value)[] values) => new()
        {
            Included = included,
            Value = values.ToDictionary(v => v.Scene.ToString(), v => v.Value)
        };
        var grid = new WarpCalcGrid
        {
            Guid = Guid.NewGuid(),
            Label = "Office work plane",
            CalcStatusSceneMap = new Dictionary<Guid, CalcStatus> { [day] = CalcStatus.CALCULATED, [night] = CalcStatus.NOTCALCULATED },
            CalcPoints = new[]
            {
                Point(true, (day, 10f), (night, 5f)),
                Point(true, (day, 30f)),
                Point(false, (day, 1000f)),   // excluded point
                Point(true, (day, -1f))       // negative reading
            }
        };
        var document = new WarpDesignerDocument
        {
            ActiveScene = day,
            SceneDefinitions = new List<WarpSceneDefinition> { new() { Id = day, Name = "Day" }, new() { Id = night, Name = "Night" } },
            CalcGrids = new List<WarpCalcGrid> { grid }
        };

        var summary = Assert.Single(ImportCalculationSummaryProjector.Build(document));

        Assert.True(summary.HasResults);
        // Of the day readings 10, 30, 1000 and -1, the excluded 1000 and the negative -1 are left
        // out. That leaves an average of (10 + 30) / 2 = 20, a minimum of 10 and a maximum of 30.
        Assert.Equal((20.0, 10.0, 30.0), (summary.Avg, summary.Min, summary.Max));
        Assert.Equal("fc", summary.Unit);
        // Night has a reading of 5, but its status is NOTCALCULATED, so it reports no results.
        Assert.Equal(new[] { ("Day", true), ("Night", false) }, summary.SceneSummaries.Select(s => (s.SceneName, s.HasResults)));
        Assert.Equal(20.0, summary.SceneSummaries[0].Avg);
    }
}
