namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Which project's Visual® Lighting data a reset removes.</summary>
public enum VisualLightingStorageScope
{
    /// <summary>The active project (the only scope the settings page offers).</summary>
    ActiveDocument,
}
