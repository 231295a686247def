/*
 * Reports and switches the visibility of Revit polylines that belong to ceiling categories. When
 * reading state, the first line found stands for the whole set. ToggleGridLines sets every line
 * and returns an uncommitted EntityChange for the caller to commit.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace DomainLogic.Services;

public static class CeilingGridLineVisibility
{
    public static bool AreCeilingGridLinesVisible(IProjectData project)
    {
        var lines = GetCeilingLines(project);
        if (lines.Length == 0) return false;
        // Assumes all ceiling lines share one state, so only the first line is read.
        return lines[0].IsVisible;
    }

    internal static EntityChange? ToggleGridLines(IProjectData project, bool visible)
    {
        var lines = GetCeilingLines(project);
        if (lines.Length == 0) return null;

        var currentVisibility = lines[0].IsVisible;
        // Null means there is nothing to commit: either there are no lines or the first line
        // already matches the requested state.
        if (currentVisibility == visible) return null;

        var change = new EntityChange("Toggle Ceiling Grid Lines");
        foreach (var line in lines)
        {
            line.IsVisible = visible;
        }
        change.TrackChanged(lines);
        return change;
    }

    public static bool HasCeilingGridLines(IProjectData project)
    {
        return GetCeilingLines(project).Length > 0;
    }

    internal static RevitPolyline3[] GetCeilingLines(IProjectData project)
    {
        var ceilingCats = project.GetEntityType<Category>()
            .Where(x => x.NamedCategory == Category.KnownCategory.OST_Ceilings);
        // Without any OST_Ceilings category no polyline can match, so the polyline query is
        // skipped.
        if (!ceilingCats.Any()) return [];

        var ceilingCatIds = ceilingCats.Select(x => x.Id).ToArray();
        var lines = project.GetDrawingEntityType<RevitPolyline3>(
            x => x is RevitPolyline3 plane && ceilingCatIds.Contains(plane.RevitCategoryId));
        return lines.ToArray();
    }
}
