namespace UI.VisualLighting.Core;

/// <summary>The add-in panel a list of host views is resolved for.</summary>
public enum RevitVisualPanel
{
    /// <summary>The project page (its view selector).</summary>
    ProjectSheet,
}
