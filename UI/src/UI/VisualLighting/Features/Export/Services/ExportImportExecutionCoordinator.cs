/*
 * Imports the designer's document into the active project on the host thread through the event
 * pump. The import is based on the working view, else the selected view, else the active view.
 * Afterwards it reads the analysis view id and the stored designer document back from the
 * project's storage.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services;
using Warp.Import;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Runs the import of the designer's document into the open project (on the host's thread).</summary>
public sealed class ExportImportExecutionCoordinator
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;

    public ExportImportExecutionCoordinator(RevitEventPump revit, ILogger? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    public Task<ExportImportExecutionResult> ExecuteAsync(ExportImportExecutionRequest request) => _revit.RunAsync(app =>
    {
        var uiDoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No Revit project is open.");
        var doc = uiDoc.Document;
        // Each id is optional and may name no view; when neither resolves, the active view is
        // used.
        var baseView = request.WorkingViewId is long working && doc.GetElement(RevitIdHelper.FromLong(working)) is View w
            ? w
            : request.SelectedViewId is long selected && doc.GetElement(RevitIdHelper.FromLong(selected)) is View s ? s : uiDoc.ActiveView;

        request.Progress?.Invoke(0, 1);
        Importer.ImportDesignerDocument(doc, baseView, request.DesignerDocument,
            importAction: step => _logger?.LogInformation("[IMPORT] {Step}", step));
        request.Progress?.Invoke(1, 1);

        long analysisViewId = DocumentStorage.RetrieveAnalysisViewId(doc);
        // A negative stored analysis id is returned as null; warnings are always empty and no
        // temporary view is reported.
        return new ExportImportExecutionResult(
            analysisViewId >= 0 ? analysisViewId : null,
            Array.Empty<ImportWarning>(),
            TemporaryViewId: null,
            MetadataPersisted: DocumentStorage.RetrieveDesignerDocFromDataStorage(doc) is not null);
    });
}
