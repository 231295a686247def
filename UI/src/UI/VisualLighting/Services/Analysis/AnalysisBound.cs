namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// One bound a calculation zone was applied to: the element it stands for (a ceiling or a
/// roof), its base elevation and its height (feet).
/// </summary>
public sealed class AnalysisBound
{
    public long ElementId { get; init; }

    public float Base { get; init; }

    public float Height { get; init; }

    /// <summary>True when the bound is a roof rather than a ceiling.</summary>
    public bool IsRoof { get; init; }
}
