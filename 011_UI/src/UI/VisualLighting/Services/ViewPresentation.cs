using Revit.Utilities.Visual;

namespace UI.VisualLighting.Services;

/// <summary>
/// Compared by value across all four fields; Mixed defaults to false.
/// </summary>
public sealed record ViewPresentation(ViewSceneRole Role, ViewSceneSettings Settings, bool Stored, bool Mixed = false);
