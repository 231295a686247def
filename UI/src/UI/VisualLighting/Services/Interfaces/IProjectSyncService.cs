using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Watches the project page's working view in Revit and reports when the user changes its
/// section box there, so the page can take the change back ("sync back"). While the page itself
/// writes to the view, sync back is suppressed.
/// </summary>
public interface IProjectSyncService
{
    /// <summary>Raised (on the Revit thread) when the monitored view's section box was changed outside a suppression.</summary>
    event EventHandler<BoundingBoxXYZ?>? SectionBoxChanged;

    /// <summary>Starts watching <paramref name="view"/> of <paramref name="document"/>.</summary>
    void SetMonitoredView(View view, Document document);

    /// <summary>Stops watching.</summary>
    void ClearMonitoredView();

    /// <summary>Makes sure the monitored view is watched (again), e.g. after the page came back.</summary>
    Task EnsureMonitoringAsync();

    /// <summary>Suppresses sync back until the returned scope is disposed; scopes nest.</summary>
    ProjectSyncService.SyncBackSuppressor SuppressSyncBack();
}
