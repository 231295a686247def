using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Shows or hides one built-in category in the target view.</summary>
public readonly record struct VisibilityOp(BuiltInCategory Category, bool Visible);
