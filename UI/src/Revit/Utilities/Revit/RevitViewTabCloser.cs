using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;

namespace Revit.Utilities.Revit;

/// <summary>Closes the host's open view tabs of given views (a view about to be deleted must not stay open).</summary>
public static class RevitViewTabCloser
{
    /// <summary>
    /// Closes each open tab showing one of <paramref name="viewIds"/>. The host cannot close its
    /// last open tab: with <paramref name="allowTransactionFallback"/> another view is made active
    /// first (a view switch needs no transaction, but the tab close then succeeds).
    /// </summary>
    public static void CloseOpenViewTabs(UIDocument uiDocument, IEnumerable<long> viewIds, string logContext, ILogger? logger, bool allowTransactionFallback)
    {
        var ids = viewIds.ToHashSet();
        var open = uiDocument.GetOpenUIViews().ToList();
        foreach (var uiView in open.Where(v => ids.Contains(v.ViewId.Value)))
        {
            if (open.Count <= 1 && allowTransactionFallback)
            {
                var other = new FilteredElementCollector(uiDocument.Document).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && !ids.Contains(v.Id.Value));
                if (other is not null)
                    uiDocument.ActiveView = other;
            }
            uiView.Close();
            logger?.LogDebug("[{Context}] Closed view tab {ViewId}", logContext, uiView.ViewId.Value);
        }
    }
}
