namespace UI.VisualLighting.Features.Export.Services;

/// <summary>What the last page load did, kept for the support log.</summary>
public sealed class ExportLoadDiagnostics
{
    /// <summary>The working view the load activated first, and how.</summary>
    public string? FirstWorkingViewActivationTarget { get; set; }
}
