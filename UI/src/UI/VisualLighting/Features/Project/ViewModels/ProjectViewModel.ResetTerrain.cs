/*
 * Resets the Project section for a document: the owner is recorded first, then the filter state
 * and the custom screen light rows are cleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Events;
using UI.VisualLighting.Services.ViewManagement;
using Turbolift.WarpClasses;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Resets the Project section to its defaults and records <paramref name="doc"/> as the section's owner document.
    /// </summary>
    public void ResetToProjectDefaults(Autodesk.Revit.DB.Document? doc)
    {
        _logger?.LogGeneric($"DEBUG [{nameof(ProjectViewModel)}]: DIAG - reset stage start docTitle='{doc?.Title ?? "(null)"}'");
        // A null doc is accepted and logged as "(null)"; ClearAll refreshes no view.
        ProjectSectionOwnerDocument = doc;
        ClearAll();
        ClearCustomScreenLightRowsOnUiThread();
        _logger?.LogGeneric($"DEBUG [{nameof(ProjectViewModel)}]: DIAG - reset stage done docTitle='{doc?.Title ?? "(null)"}'");
    }
}
