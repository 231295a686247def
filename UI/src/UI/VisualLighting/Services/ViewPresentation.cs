using Revit.Utilities.Visual;

namespace UI.VisualLighting.Services;

/// <summary>
/// Compared by value across all four fields; Absent (the sheet's views do not all show the same
/// settings, i.e. mixed) defaults to false.
/// </summary>
public sealed record ViewPresentation(ViewSceneRole Role, ViewSceneSettings Settings, bool Stored, bool Absent = false);
