using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// A snapshot of what the zone-analysis workbook is built from: the spacing coefficient and the
/// design IES value of each zone (keyed "400x400"), the fixture count of each view, the spaces
/// of the last calculation and the differential profile context. The collections are copies, so
/// the export does not see later changes.
/// </summary>
public sealed record PerformanceWorkbookInputs(
    IReadOnlyDictionary<string, float> ZoneSpacingCoefficients,
    IReadOnlyDictionary<string, double> ZoneDesignIesValues,
    IReadOnlyDictionary<ElementId, int> ViewFixtureCounts,
    IReadOnlyList<AnalysisSpaceResult> CalculatedSpaces,
    DifferentialProfileContext DifferentialProfile);
