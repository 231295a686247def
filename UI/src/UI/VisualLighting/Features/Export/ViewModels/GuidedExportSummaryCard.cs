namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>One card of the guided-export summary: what was chosen in a walkthrough step.</summary>
public sealed record GuidedExportSummaryCard(string Title, string Detail);
