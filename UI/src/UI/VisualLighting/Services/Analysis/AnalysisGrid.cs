namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// A calculation grid of the zone analysis: its row count and the kind of control that drives it.
/// <see cref="AllSlot"/> is the slot value that stands for "every height group".
/// </summary>
public sealed class AnalysisGrid
{
    /// <summary>The slot value meaning "all height groups" (no single group picked).</summary>
    public const int AllSlot = -1;

    public int Rows { get; init; }

    public string GridControlType { get; init; } = string.Empty;
}
