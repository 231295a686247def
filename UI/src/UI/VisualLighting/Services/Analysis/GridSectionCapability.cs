namespace UI.VisualLighting.Services.Analysis;

/// <summary>How a persisted calculation-grid section may be shown on the page.</summary>
public enum GridSectionCapability
{
    /// <summary>A floating section at its default place.</summary>
    FloatingSfuiDefault = 0
}
