/*
 * Builds the designer's document from the active Revit project by queuing the work on the host
 * thread through the event pump and returning its task. Cancellation is checked before queuing and
 * again when the work runs, and the export view must resolve first. When fixtures are excluded,
 * the Revit-geometry luminaires are stripped before the document is returned.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services;
using UI.VisualLighting.Features.Export.Application;
using VelreBex.Export;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Runs the export of the open project (on the host's thread) into the document the designer receives.</summary>
public sealed class ExportDocumentExecutionCoordinator
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;

    public ExportDocumentExecutionCoordinator(RevitEventPump revit, ILogger? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    public Task<WarpRevitDocument> ExecuteAsync(ExportDocumentExecutionRequest request)
    {
        request.CancellationToken.ThrowIfCancellationRequested();
        return _revit.RunAsync(app =>
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            var doc = app.ActiveUIDocument?.Document;
            // Only checks that the id names some view in the active document; no open document
            // also ends here with ExportViewUnavailableException.
            if (doc?.GetElement(RevitIdHelper.FromLong(request.ExportViewId)) is not Autodesk.Revit.DB.View)
                throw new ExportViewUnavailableException(request.ExportViewId);

            // Progress is a single step: 0 of 1 before the export, 1 of 1 after any fixture
            // stripping.
            request.Progress?.Invoke(0, 1);
            var document = Exporter.GetWarpDocument(doc);
            if (!request.ExportRevitLightingFixtures)
            {
                // The project's own fixtures (definitions made from Revit geometry) stay behind;
                // the designer's luminaires travel.
                var revitDefinitions = document.LuminaireDefinitions.Where(LuminaireDefinitionRules.IsRevitGeometry).ToList();
                var revitGuids = revitDefinitions.Select(d => d.Guid).ToHashSet();
                // Instances go first, matched by the guids of the Revit-geometry definitions, so
                // no kept instance points at a removed definition.
                document.LuminaireInstances.RemoveAll(i => revitGuids.Contains(i.LuminaireDefinitionGuid));
                document.LuminaireDefinitions.RemoveAll(revitDefinitions.Contains);
            }
            request.Progress?.Invoke(1, 1);
            _logger?.LogInformation(
                "[EXPORT] Exported view {ViewId} (source {SourceId}, detail {Detail}, phase {Phase})",
                request.ExportViewId, request.SourceViewId, request.DetailLevel, request.DesiredPhaseName ?? "none");
            return document;
        }, request.CancellationToken);
    }
}
