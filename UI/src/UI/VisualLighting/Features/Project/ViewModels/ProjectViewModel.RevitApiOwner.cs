using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Linq;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Turbolift.WarpClasses;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Owns the Project section's runtime state: the scene-filtered lighting fixture rows and their visibility and
/// isolation in the active Revit view.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>Owner id of the listed scene with the same <see cref="SceneCheckItem.Id"/>; null when none matches.</summary>
    private int? RevitApiOwnerId(SceneCheckItem scene) => scenes.Scenes.FirstOrDefault(s => s.Id == scene.Id)?.RevitApiOwnerId;
}
