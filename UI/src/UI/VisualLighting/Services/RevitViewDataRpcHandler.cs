using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using VelreBex.Export;

namespace UI.VisualLighting.Services;

/// <summary>
/// Answers the bridge's GetRevitViewData RPC: the view-dependent elements (annotations and 2D
/// geometry) of one view of the active document, collected the way the 2D export collects them.
/// The collection needs the Revit API context, so it runs through the caller's external event.
/// </summary>
public static class RevitViewDataRpcHandler
{
    public static async Task<RevitViewDataResponse> HandleAsync(
        GetRevitViewDataRequest request,
        Func<Func<UIApplication, List<WarpViewDependentElement>>, Task<List<WarpViewDependentElement>>> raiseAsync,
        ILogger? logger,
        string tag)
    {
        logger?.LogInformation("[{Tag}] GetRevitViewData for view {ViewId}", tag, request.ViewId);
        var elements = await raiseAsync(application => Collect(application, request.ViewId, logger));
        logger?.LogInformation("[{Tag}] GetRevitViewData returns {Count} element(s) for view {ViewId}",
            tag, elements.Count, request.ViewId);
        return new RevitViewDataResponse(request.ViewId, elements);
    }

    /// <summary>An unknown id, or an id that is not a view, gives an empty list.</summary>
    private static List<WarpViewDependentElement> Collect(UIApplication application, long viewId, ILogger? logger)
    {
        var document = application.ActiveUIDocument?.Document;
        if (document?.GetElement(new ElementId(viewId)) is not View view)
            return new List<WarpViewDependentElement>();

        var context = new ExportContext2D(document, logger);
        using var exporter = new CustomExporter(document, context)
        {
            Export2DIncludingAnnotationObjects = true,
            IncludeGeometricObjects = true,
            Export2DGeometricObjectsIncludingPatternLines = false
        };
        exporter.Export(new List<ElementId> { view.Id });
        return context.ViewDependentElements(view);
    }
}
