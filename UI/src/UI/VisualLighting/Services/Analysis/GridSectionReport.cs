namespace UI.VisualLighting.Services.Analysis;

/// <summary>Where a persisted calculation-grid section is docked and how it may be shown.</summary>
public sealed record GridSectionReport(string Dock, GridSectionCapability Capability);
