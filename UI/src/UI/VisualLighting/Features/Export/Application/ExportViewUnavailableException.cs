/*
 * Thrown when the chosen Revit 3D export view no longer exists.
 */
namespace UI.VisualLighting.Features.Export.Application;

internal sealed class ExportViewUnavailableException(long viewId)
    : InvalidOperationException($"The selected Revit 3D export view ({viewId}) is no longer available.");
