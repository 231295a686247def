using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Helpers;

/// <summary>Log lines of the Project page's reads of the host.</summary>
public static class ImportUiMetrics
{
    /// <summary>Logs which view a load captured its state from.</summary>
    public static void LogCaptureProbe(View view, string source, ILogger logger) =>
        logger.LogDebug("[CaptureProbe] {Source}: view {ViewId} '{ViewName}' ({ViewType})",
            source, view.Id.GetRevitIdValue(), view.Name, view.ViewType);
}
