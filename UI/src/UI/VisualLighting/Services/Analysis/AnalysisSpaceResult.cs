namespace UI.VisualLighting.Services.Analysis;

/// <summary>The calculation result of one space: how many work-plane grid cells it holds (null when not computed).</summary>
public sealed class AnalysisSpaceResult
{
    public float? GridCells { get; init; }
}
