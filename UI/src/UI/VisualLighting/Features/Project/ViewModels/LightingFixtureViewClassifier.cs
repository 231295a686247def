using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Tells whether a view of the open document is a lighting-fixture view: a schedule of the lighting
/// fixtures category (the project page then opens in its luminaire schedule mode).
/// </summary>
internal sealed class LightingFixtureViewClassifier
{
    public bool IsLightingFixtureView(long viewId) =>
        viewId >= 0
        && Context.ActiveDocument?.GetElement(new ElementId(viewId)) is ViewSchedule schedule
        && schedule.Definition.CategoryId?.Value == (long)BuiltInCategory.OST_LightingFixtures;
}
