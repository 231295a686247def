using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Turbolift.WarpClasses;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>Called when the Project section becomes active.</summary>
    public void OnNavigatedTo()
    {
        IsProjectPageActive = true;
        // A rebuild asked for while the page was hidden is deferred and applied on return.
        if (pendingIndexRebuild)
            MarkProjectSourceTreeDirty();
        RefreshOnActivateAsync().FireAndForget(_logger, nameof(RefreshOnActivateAsync));
    }

    /// <summary>Called when the Project section is left; clears its markers in the active view.</summary>
    public void OnNavigatedFrom()
    {
        IsProjectPageActive = false;
        // Markers are cleared on leaving so they do not stay in the view while another section is
        // active.
        ClearActiveProjectViewMarkers();
    }
}
