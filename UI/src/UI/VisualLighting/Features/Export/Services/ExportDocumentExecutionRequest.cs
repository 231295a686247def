using System;
using System.Threading;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// One export of the Revit project for the designer: the source and export views, the view
/// settings prepared for it (detail level and phase, and whether they were changed), the phasing
/// choices, whether the project's lighting fixtures go along, the saved designer document, and
/// the progress callback and cancellation of the run.
/// </summary>
public sealed record ExportDocumentExecutionRequest(
    long SourceViewId,
    long ExportViewId,
    string? DetailLevel,
    bool LodDiffers,
    bool LodApplied,
    ViewDetailLevel TargetLevel,
    bool PhaseDiffers,
    bool PhaseApplied,
    long DesiredPhaseId,
    string? DesiredPhaseName,
    bool UsePhasing,
    bool ApplyPhaseFilter,
    bool? HideDemolished,
    bool ExportRevitLightingFixtures,
    WarpDesignerDocument? DesignerDocument,
    Action<int, int>? Progress,
    CancellationToken CancellationToken);
