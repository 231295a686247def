using System.Collections.Generic;
using Autodesk.Revit.UI;
using Revit.Utilities.Visual.ViewComposition;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The slabs around the rooms whose floor/ceiling elevation candidates are loaded (ViewBounds.cs).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The floors, ceilings and roofs of the active document around <paramref name="region" />.</summary>
    private static IReadOnlyList<SlabExtent> CollectSlabExtents(UIApplication app, BoxExtent region) =>
        ViewBoundsComposer.CollectSlabExtents(app?.ActiveUIDocument?.Document, region);
}
