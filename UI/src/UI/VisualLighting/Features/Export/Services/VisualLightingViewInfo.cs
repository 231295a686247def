namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// A view Visual® Lighting made in the project: its id, the user's view it was made from, whether
/// it carries its stored session state (its sidecar), the document save it was made in, and
/// whether it shows calculation results.
/// </summary>
public sealed record VisualLightingViewInfo(long ElementId, long SourceViewId, bool HasSidecar, int Version, bool IsAnalysisView);
