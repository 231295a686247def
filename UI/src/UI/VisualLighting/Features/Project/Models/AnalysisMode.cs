namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>Whether an analysis entry shows the analysis (On) or hides it (Off).</summary>
    public enum AnalysisMode
    {
        Off,
        On
    }
}
