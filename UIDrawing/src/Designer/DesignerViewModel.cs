using System.Linq;
using DomainLogic;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using UICore;
using UIDrawing.BaseDesigner;
using UIToolbars.PanelHost;

namespace UIDrawing.Designer;

/// <summary>
/// View-model of the main designer: the project's drawing state shown in the designer view, with
/// the left dock (project, luminaires, audit, command properties) in region "LeftPanel" and the
/// right dock (properties, camera, calculation) in region "Right".
/// </summary>
public class DesignerViewModel : BaseDesignerViewModel
{
    public DesignerViewModel(
        IRegionManager regionManager,
        DisplayDrawingState state,
        IEventAggregator eventAggregator,
        UserAppSettings settings,
        IDialogService dialogService,
        ILogger logger,
        IUiDispatcher uiDispatcher = null)
        : base(regionManager, state, eventAggregator, settings, dialogService, logger, uiDispatcher)
    {
        // The tab targets are the view names FileBarModel and RightTabsViewModel navigate to.
        LeftPanelVM = new LeftPanelHostViewModel(eventAggregator, "LeftPanel",
        [
            new PanelTabDefinition {
                Label = "Project",
                NavigationTarget = "ProjectExplorer",
                AutomationId = "LeftTabs.Project",
            },
            new PanelTabDefinition {
                Label = "Luminaires",
                NavigationTarget = "Luminaires",
                AutomationId = "LeftTabs.Luminaires",
            },
            new PanelTabDefinition {
                Label = "Grids",
                NavigationTarget = "CalcGrids",
                AutomationId = "LeftTabs.Grids",
            },
            new PanelTabDefinition {
                Label = "Audit",
                NavigationTarget = "AuditViewTab",
                AutomationId = "LeftTabs.Audit",
                IsVisible = false,
                ReceivesAuditBadge = true,
            },
            new PanelTabDefinition {
                Label = string.Empty,
                NavigationTarget = "CmdProperties",
                AutomationId = "LeftTabs.CmdProperties",
                IsVisible = false,
                IsCmdPropsTab = true,
                IconKey = "Icon_properties",
                ImageSize = 14,
            },
        ],
        () => ShouldHandleAppEvents,
        "ProjectExplorer");

        RightPanelVM = new RightPanelHostViewModel("Right",
        [
            new PanelTabDefinition {
                Label = "Properties",
                NavigationTarget = "Properties",
                AutomationId = "RightTabs.Properties",
            },
            new PanelTabDefinition {
                Label = "Camera",
                NavigationTarget = "CameraSettings",
                AutomationId = "RightTabs.Camera",
            },
            new PanelTabDefinition {
                Label = "Calculate",
                NavigationTarget = "CalcPanel",
                AutomationId = "RightTabs.Calculate",
            }],
            defaultNavigationTarget: "CameraSettings");
    }

    /// <summary>A product picked while no command waits for a file enters the project.</summary>
    private protected override bool AddsPickedProducts => true;

    /// <summary>True while the designer view is an active view of the main region.</summary>
    public override bool ShouldHandleAppEvents =>
        _mainRegion?.ActiveViews.Any(v => v is DesignerView) == true;

    private protected override void LogVMCreation()
    {
        _logger.LogInformation("Creating Drawing ViewModel for {Name}", DrawingState?.DrawingName);
    }
}
