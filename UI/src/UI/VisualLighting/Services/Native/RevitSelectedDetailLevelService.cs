using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.Native;

/// <summary>Whether a view's detail level is the user's own setting that the export must not overwrite.</summary>
public static class RevitSelectedDetailLevelService
{
    /// <summary>A view template governs the view (its detail level is set there, not on the view).</summary>
    public static bool IsCustom(View view) =>
        view.ViewTemplateId is { } templateId && templateId != ElementId.InvalidElementId;
}
