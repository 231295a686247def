namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// How a Revit category shows in the exported scene (On, Simplify, BlockingOnly, Off), how it shows in the
/// Revit view (Visible, Hide, Gray, Hidden), or NoChange where a document stores no override for it.
/// </summary>
public enum VisibilityMode
{
    NoChange,
    On,
    Simplify,
    BlockingOnly,
    Off,
    Visible,
    Hide,
    Gray,
    Hidden
}
