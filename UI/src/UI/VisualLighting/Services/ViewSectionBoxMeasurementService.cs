using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Services;

/// <summary>Reads the active 3D view's section box (the isolated bounds the elevation labels measure).</summary>
public static class ViewSectionBoxMeasurementService
{
    public sealed record MeasurementResult(BoundingBoxXYZ? SectionBoxBounds);

    /// <summary>The active view's section box when it is a 3D view with the box on; else no bounds.</summary>
    public static Task<MeasurementResult> TryRefreshIsolatedSectionBoundsFromElevationAsync() =>
        Task.FromResult(new MeasurementResult(
            Context.ActiveView is View3D { IsSectionBoxActive: true } view ? view.GetSectionBox() : null));
}
