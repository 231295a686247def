using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The working-view state of a page load that no file declared: the provisioning and clean-up
/// services, the reference-view data kept for the session, and the small steps of the load's scan.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>Each reference view's stored session state, captured once per view.</summary>
    private readonly ExportReferenceViewDataCache _exportReferenceViewDataCache = new();

    /// <summary>The export settings and saved analysis view the project held when the page loaded.</summary>
    private DocumentStorage.ExportSettings? _initialExportSettings;
    private long _initialAnalysisOption = -1;

    /// <summary>Forced clean-up of a working view left behind: the session coordinator's.</summary>
    private ExportSessionCoordinator _teardownService => _sessionCoordinator;

    /// <summary>The designer's view-data requests are answered on the host's thread through the page's view-data pump.</summary>
    private RevitRequests viewDataHandler => new(viewDataPump);

    /// <summary>Makes the working view <paramref name="viewId"/> the session's and the host's active view.</summary>
    private Task<bool> ActivateWorkingViewAsync(long viewId) =>
        _workingProvisioning.ActivateRequestAsync(viewId, selectView: true, expectedViewId: viewId, carryBoundsAlreadyApplied: false);

    /// <summary>The working-view prompt follows the session's working view (none when the id is -1).</summary>
    private void UpdateActivationDetector()
    {
        if (_workingViewId >= 0 && RevitContext.ActiveDocument?.GetElement(RevitIdHelper.FromLong(_workingViewId)) is View view)
            _workingViewSwitchPrompt.SetAdoptedWorkingView(view);
        else
            _workingViewSwitchPrompt.Clear();
    }

    /// <summary>The open document's save count; null when no document can be read.</summary>
    private static int? GetCurrentDocumentVersionSafe()
    {
        try
        {
            return RevitContext.ActiveDocument is { } doc ? DesignerUpdateCoordinator.GetCurrentDocumentVersion(doc) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Another Visual® Lighting view of the same document save carries its session state (a checkpoint).</summary>
    private static bool HasCheckpointSibling(IReadOnlyList<VisualLightingViewInfo> views, int version) =>
        views.Any(v => v.HasSidecar && v.Version == version);

    /// <summary>Runs host-thread requests for a caller that takes a "raise" function.</summary>
    private readonly struct RevitRequests(RevitEventPump pump)
    {
        public Task<T> RaiseAsync<T>(Func<UIApplication, T> request) => pump.RunAsync(request);
    }
}
