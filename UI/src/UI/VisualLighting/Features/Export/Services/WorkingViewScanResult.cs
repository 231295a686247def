using System.Collections.Generic;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>What a scan of the project found: the analysis phase, the saved analysis view, and every Visual® Lighting view.</summary>
public sealed record WorkingViewScanResult(
    AnalysisPhase Phase,
    long SavedAnalysisViewId,
    IReadOnlyList<VisualLightingViewInfo> VisualLightingViews)
{
    /// <summary>A view the scan found left for deletion (a replaced analysis view); null when none.</summary>
    public long? PendingDeleteViewId { get; init; }
}
