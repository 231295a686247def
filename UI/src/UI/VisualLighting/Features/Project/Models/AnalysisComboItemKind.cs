namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>
    /// The rows of the calculation-results level/room combo: the two fixed entries, separators, levels and rooms.
    /// </summary>
    public enum AnalysisComboItemKind
    {
        ShowAll,
        HideAll,
        Separator,
        Level,
        Room
    }
}
