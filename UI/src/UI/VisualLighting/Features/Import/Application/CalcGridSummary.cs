/*
 * Combines a grid's overall statistics with its per-scene summaries and formats them for display.
 */
namespace UI.VisualLighting.Features.Import.Application;

public sealed record CalcGridSummary(
    Guid   Guid,
    string Name,
    string Unit,
    bool   HasResults,
    double Avg,
    double Min,
    double Max)
{
    /// <summary>
    /// Defaults to empty, so Scene yields an empty list when none are set.
    /// </summary>
    public IReadOnlyList<CalcGridSceneSummary> SceneSummaries { get; init; } = [];
    public int   Index       { get; init; }
    /// <summary>The scenes that hold the grid (names of its scene summaries).</summary>
    public IReadOnlyList<string> Scene => SceneSummaries.Select(s => s.SceneName).ToList();
    /// <summary>
    /// Uses the constructor's Avg, Min and Max, which are not computed from SceneSummaries.
    /// </summary>
    public string SummaryText => HasResults
        ? $"Avg: {Avg:F1}  ·  Min: {Min:F1}  ·  Max: {Max:F1}  {Unit}"
        : string.Empty;
}
