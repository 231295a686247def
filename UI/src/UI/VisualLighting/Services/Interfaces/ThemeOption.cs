namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The add-in's theme choice; Revit follows the host's own theme.</summary>
public enum ThemeOption
{
    Light = 0,
    Dark = 1,
    Revit = 2
}
