using System;
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Services;

/// <summary>
/// The levels that lie within the isolated section box; <c>measure</c> gives a level's elevation with the box's
/// bottom and top, or null when the level is outside the box.
/// </summary>
public sealed class ViewSectionBoxElevationService
{
    public IReadOnlyList<ViewSectionBoxElevationModel> Build(
        IEnumerable<ComposerLevelNode> levels,
        Func<string, (double Elevation, double Bottom, double Top)?> measure) =>
        levels
            .Select(level => (level.Name, Measured: measure(level.Name)))
            .Where(x => x.Measured.HasValue)
            .Select(x => new ViewSectionBoxElevationModel(
                x.Name, x.Measured!.Value.Elevation,
                x.Measured.Value.Elevation - x.Measured.Value.Bottom,
                x.Measured.Value.Top - x.Measured.Value.Elevation))
            .OrderBy(m => m.LevelElevation)
            .ToList();
}
