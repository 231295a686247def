/*
 * Holds one scene's grid statistics and formats them for display.
 */
namespace UI.VisualLighting.Features.Import.Application;

public sealed record CalcGridSceneSummary(
    string SceneName,
    Guid   SceneId,
    string Unit,
    bool   HasResults,
    double Avg,
    double Min,
    double Max)
{
    /// <summary>
    /// Values round to one decimal, e.g. 12.34 shows as 12.3; the text is empty when HasResults is
    /// false.
    /// </summary>
    public string SummaryText => HasResults
        ? $"Avg: {Avg:F1}  ·  Min: {Min:F1}  ·  Max: {Max:F1}  {Unit}"
        : string.Empty;
}
