namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>A named entry of the analysis combo that shows (On: show all) or hides (Off: hide all) the analysis.</summary>
    public sealed partial class AnalysisComboItem
    {
        public AnalysisComboItem(string label, AnalysisMode mode)
            : this(mode == AnalysisMode.On ? AnalysisComboItemKind.ShowAll : AnalysisComboItemKind.HideAll)
        {
            Label = label;
            Mode = mode;
        }

        /// <summary>The entry's text; null for the level/room entries (their node names them).</summary>
        public string Label { get; }

        public AnalysisMode Mode { get; }
    }
}
