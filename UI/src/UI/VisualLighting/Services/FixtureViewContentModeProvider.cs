using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services;

/// <summary>Which views show the fixture scenes: model views (3D and plans), not templates.</summary>
public sealed class FixtureViewContentModeProvider
{
    public bool UsesFixtureScenes(View view) => !view.IsTemplate && view is View3D or ViewPlan;
}
