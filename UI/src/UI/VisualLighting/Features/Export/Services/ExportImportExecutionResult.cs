using System.Collections.Generic;
using Autodesk.Revit.DB;
using Warp.Import;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>What an import left in the project: its analysis view, the warnings, a temporary view to remove, and whether its facts were kept.</summary>
public sealed record ExportImportExecutionResult(
    long? AnalysisViewId,
    IReadOnlyList<ImportWarning> Warnings,
    ElementId? TemporaryViewId,
    bool MetadataPersisted);
