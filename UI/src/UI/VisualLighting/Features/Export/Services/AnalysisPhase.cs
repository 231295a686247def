namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Whether the project holds a finished Visual® Lighting analysis (a saved analysis view).</summary>
public enum AnalysisPhase
{
    NotAvailable,
    Complete,
}
