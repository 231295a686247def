/*
 * Turns elevation models into parallel display lists, one entry per model in input order: level
 * names, then the box's bottom and top distances from each level as signed feet labels.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UI.VisualLighting.Services;

/// <summary>The texts the isolated-elevation display shows for each level of the box.</summary>
public sealed class ViewSectionBoxElevationMapper
{
    public IReadOnlyList<string> MapLevels(IReadOnlyList<ViewSectionBoxElevationModel> models) =>
        models.Select(m => m.LevelName).ToList();

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, so a BelowLevel of 3.5 gives
    /// "-3.5 ft" and 4.0 gives "-4 ft".
    /// </summary>
    public IReadOnlyList<string> MapMinLabels(IReadOnlyList<ViewSectionBoxElevationModel> models) =>
        models.Select(m => "-" + m.BelowLevel.ToString("0.##", CultureInfo.CurrentCulture) + " ft").ToList();

    public IReadOnlyList<string> MapMaxLabels(IReadOnlyList<ViewSectionBoxElevationModel> models) =>
        models.Select(m => "+" + m.AboveLevel.ToString("0.##", CultureInfo.CurrentCulture) + " ft").ToList();
}
