namespace UI.VisualLighting.Services.Analysis;

/// <summary>The calculation grid the design is checked against (held as a snapshot; no member is read yet).</summary>
public sealed class DesignCalculationGrid
{
}
