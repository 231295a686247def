/*
 * Turns a lighting design document's calculation grids into summaries of illuminance statistics
 * (average, minimum, maximum) in the document's display unit, with one per-scene breakdown
 * attached to each grid. Build first gathers a de-duplicated list of calculation scenes. It then
 * gives each grid an overall summary for the active scene and a summary for each scene through
 * BuildSceneSummary. Grids that are uncalculated, or that have no usable point values, go through
 * EmptySummary and are flagged as having no results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.VisualLighting.Features.Import.Application;

internal static class ImportCalculationSummaryProjector
{
    public static IReadOnlyList<CalcGridSummary> Build(
        Turbolift.WarpClasses.WarpDesignerDocument document)
    {
        // A null document, a null grid list or an empty grid list all yield an empty result rather
        // than throwing.
        if (document?.CalcGrids == null || document.CalcGrids.Count == 0)
        {
            return Array.Empty<CalcGridSummary>();
        }

        var activeScene = document.ActiveScene;
        var activeSceneKey = activeScene?.ToString();
        var displayUnit = VisualRevitAddin.Core.Warp.IlluminanceUnits.DisplaySpec(document);
        // Scenes come from the converted designer document first, then from Revit scene
        // definitions (null definitions count as none). Grouping by Id keeps the first occurrence,
        // so a scene found in both sources keeps the converted name.
        var calculationScenes = VisualRevitAddin.Core.Warp.RevitWarpScenes
            .FromDesignerDocument(document)
            .VlScenes
            .Concat((document.SceneDefinitions ?? new List<Turbolift.WarpClasses.WarpSceneDefinition>())
                .Where(VisualRevitAddin.Core.Warp.LuminaireDefinitionRules.IsRevitScene)
                .Select(scene => (scene.Id, scene.Name)))
            .GroupBy(scene => scene.Id)
            .Select(group => group.First())
            .ToList();

        return document.CalcGrids
            .Select(grid =>
            {
                var firstValueName = grid.ValueDescriptions?.FirstOrDefault()?.Name;
                // Per-scene summaries are built whenever there are scenes and points, even if the
                // grid's overall status is not calculated.
                var sceneSummaries = calculationScenes.Count == 0 || grid.CalcPoints == null
                    ? new List<CalcGridSceneSummary>()
                    : calculationScenes
                        .Select(scene => BuildSceneSummary(grid, scene.Id, scene.Name, displayUnit))
                        .ToList();
                // The active scene's entry in the status map decides the status. The grid-wide
                // CalcStatus is used when there is no active scene, no map, or no entry for that
                // scene.
                var isCalculated = activeScene != null &&
                                   grid.CalcStatusSceneMap != null &&
                                   grid.CalcStatusSceneMap.TryGetValue(activeScene.Value, out var sceneStatus)
                    ? sceneStatus == Turbolift.WarpClasses.CalcStatus.CALCULATED
                    : grid.CalcStatus == Turbolift.WarpClasses.CalcStatus.CALCULATED;
                if (!isCalculated || grid.CalcPoints == null)
                {
                    return EmptySummary(grid, displayUnit.Unit, sceneSummaries);
                }

                // Each included point is read under the active scene's Guid text first, then under
                // the first value description's name, otherwise it becomes NaN. NaN and negative
                // values are dropped, so a point holding -1 never affects the statistics. Values
                // are converted from footcandles one by one before averaging.
                var values = grid.CalcPoints
                    .Where(point => point.Included)
                    .Select(point =>
                    {
                        if (activeSceneKey != null && point.Value.TryGetValue(activeSceneKey, out var sceneValue))
                        {
                            return sceneValue;
                        }
                        if (firstValueName != null && point.Value.TryGetValue(firstValueName, out var firstValue))
                        {
                            return firstValue;
                        }
                        return double.NaN;
                    })
                    .Where(value => !double.IsNaN(value) && value >= 0.0)
                    .Select(displayUnit.ConvertFromFootcandles)
                    .ToList();

                // When every point was excluded or filtered out, the grid is reported as having no
                // results, though its scene summaries are kept.
                if (values.Count == 0)
                {
                    return EmptySummary(grid, displayUnit.Unit, sceneSummaries);
                }

                return new CalcGridSummary(
                    grid.Guid,
                    grid.Label,
                    displayUnit.Unit,
                    true,
                    values.Average(),
                    values.Min(),
                    values.Max())
                {
                    SceneSummaries = sceneSummaries
                };
            })
            .ToList();
    }

    private static CalcGridSceneSummary BuildSceneSummary(
        Turbolift.WarpClasses.WarpCalcGrid grid,
        Guid sceneId,
        string sceneName,
        VisualRevitAddin.Core.Warp.IlluminanceDisplaySpec displayUnit)
    {
        // Unlike the overall status, there is no fallback to the grid-wide status here. A scene
        // counts only if the map marks that scene id CALCULATED.
        var hasSceneStatus =
            grid.CalcStatusSceneMap != null &&
            grid.CalcStatusSceneMap.TryGetValue(sceneId, out var sceneStatus) &&
            sceneStatus == Turbolift.WarpClasses.CalcStatus.CALCULATED;
        if (!hasSceneStatus)
        {
            return new CalcGridSceneSummary(
                sceneName,
                sceneId,
                displayUnit.Unit,
                HasResults: false,
                Avg: 0.0,
                Min: 0.0,
                Max: 0.0);
        }

        var sceneKey = sceneId.ToString();
        // Build calls this only when CalcPoints is non-null. Keys are matched against the Guid's
        // default string form, with no fallback to the first value name.
        var sceneValues = grid.CalcPoints!
            .Where(point => point.Included)
            .Select(point => point.Value.TryGetValue(sceneKey, out var value) ? value : double.NaN)
            .Where(value => !double.IsNaN(value) && value >= 0.0)
            .Select(displayUnit.ConvertFromFootcandles)
            .ToList();

        return sceneValues.Count == 0
            ? new CalcGridSceneSummary(
                sceneName,
                sceneId,
                displayUnit.Unit,
                HasResults: false,
                Avg: 0.0,
                Min: 0.0,
                Max: 0.0)
            : new CalcGridSceneSummary(
                sceneName,
                sceneId,
                displayUnit.Unit,
                HasResults: true,
                Avg: sceneValues.Average(),
                Min: sceneValues.Min(),
                Max: sceneValues.Max());
    }

    /// <summary>
    /// Zeros stand in for the statistics, so callers must check the results flag instead of reading
    /// 0 as a measured value.
    /// </summary>
    private static CalcGridSummary EmptySummary(
        Turbolift.WarpClasses.WarpCalcGrid grid,
        string unit,
        IReadOnlyList<CalcGridSceneSummary> sceneSummaries) =>
        new(grid.Guid, grid.Label, unit, false, 0.0, 0.0, 0.0)
        {
            SceneSummaries = sceneSummaries
        };
}
