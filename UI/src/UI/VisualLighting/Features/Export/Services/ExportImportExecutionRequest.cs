using System;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// One import of the designer's document back into the project: the exported project and the
/// designer's document, the phasing choices, the working and selected views with the detail level,
/// and the progress callback.
/// </summary>
public sealed record ExportImportExecutionRequest(
    WarpRevitDocument ExportedDocument,
    WarpDesignerDocument DesignerDocument,
    bool MarkDemolished,
    long? ImportPhaseElementId,
    long? ExportPhaseElementId,
    long? WorkingViewId,
    long? SelectedViewId,
    string DetailLevel,
    bool UsePhasing,
    Action<int, int>? Progress);
