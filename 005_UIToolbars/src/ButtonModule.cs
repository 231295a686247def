using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;

namespace UIToolbars;

/// <summary>
/// Prism module of the designer's panels and toolbars (added to the module catalog by the
/// designer's start). Registers, under the names the toolbars and panels pass to
/// <c>RequestNavigate</c>, every view they navigate to with its view model, and maps the view
/// models of the bars the shell places itself.
/// </summary>
public class ButtonModule : IModule
{
    private Audits.ScheduleAuditService? scheduleAudits;

    /// <summary>
    /// Starts the schedule audits, so the audit counts are current before any schedule is opened.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        scheduleAudits = containerProvider.Resolve<Audits.ScheduleAuditService>();
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Bars the shell places itself: their view models are found through the locator.
        ViewModelLocationProvider.Register<TopBar.FileBar, TopBar.FileBarModel>();
        ViewModelLocationProvider.Register<TopBar.RightTabs, TopBar.RightTabsViewModel>();
        ViewModelLocationProvider.Register<SideBarButtons.ButtonBar, SideBarButtons.ButtonBarModel>();
        ViewModelLocationProvider.Register<Notifications.NotificationView, Notifications.NotificationViewModel>();
        ViewModelLocationProvider.Register<StatusBar.StatusBar, StatusBar.StatusModel>();

        // "LeftPanel" region (FileBarModel): ProjectExplorer, CalcGrids, Luminaires, CmdProperties.
        containerRegistry.RegisterForNavigation<ProjectExplorer.ProjectExplorer, ProjectExplorer.ProjectExplorerModel>();
        containerRegistry.RegisterForNavigation<PropertyPanels.CalcGrids, PropertyPanels.GridsViewModel>();
        containerRegistry.RegisterForNavigation<PropertyPanels.CmdProperties, PropertyPanels.CmdPropertiesViewModel>();
        containerRegistry.RegisterForNavigation<ProjectInfo.ProjectInfoPropBased, ProjectInfo.ProjectInfoViewModel>();

        // "Right" region (RightTabsViewModel): Properties, CameraSettings, CalcPanel.
        containerRegistry.RegisterForNavigation<CameraPane.CameraSettings, CameraPane.CameraSettingViewModel>();
        containerRegistry.RegisterForNavigation<CalcPanel.CalcPanel, PropertyPanels.CalcViewModel>();

        // "Main" region (ButtonBarModel, Views.*): schedules, scenes, settings, help, debug.
        containerRegistry.RegisterForNavigation<ProductSchedule.ProductScheduleView, ProductSchedule.ProductScheduleViewModel>();
        containerRegistry.RegisterForNavigation<GridSchedule.GridScheduleView, GridSchedule.GridScheduleViewModel>();
        containerRegistry.RegisterForNavigation<MaterialSchedule.MaterialScheduleView, MaterialSchedule.MaterialScheduleViewModel>();
        containerRegistry.RegisterForNavigation<PowerDensity.PowerSchedule, PowerDensity.PowerViewModel>();
        containerRegistry.RegisterForNavigation<Scenes.SceneView, Scenes.SceneViewModel>();
        containerRegistry.RegisterForNavigation<HotkeySettings.HotkeySettingsView, HotkeySettings.HotkeySettingsViewModel>();
        containerRegistry.RegisterForNavigation<Help.HelpView>();
        containerRegistry.RegisterForNavigation<Settings.Settings>();
        containerRegistry.RegisterForNavigation<DebugPanel.DebugView>(Views.DebugView);

        // Symbol designer's side panels ("LeftSymbolDesigner"/"RightSymbolDesigner", UIDrawing.SymbolDesignerViewModel).
        containerRegistry.RegisterSingleton<UIDrawing.SymbolDesigner.Tree.SymbolTreeViewModel>();
        containerRegistry.RegisterForNavigation<UIDrawing.SymbolDesigner.SymbolTreePanelView, UIDrawing.SymbolDesigner.SymbolTreePanelViewModel>("SymbolTreePanel");
        containerRegistry.RegisterForNavigation<UIDrawing.SymbolDesigner.ConfigureLuminairePanelView, UIDrawing.SymbolDesigner.ConfigureLuminairePanelViewModel>("ConfigureLuminairePanel");
        containerRegistry.RegisterForNavigation<SymbolProperties.SymbolPropertiesView, SymbolProperties.SymbolPropertiesViewModel>();

        // "ProductRegion" (ProductMain): the product search panes.
        containerRegistry.RegisterForNavigation<ProductSearch.BrandBrowse, ProductSearch.Brands.BrandBrowseViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.JustBrands, ProductSearch.Brands.JustBrandsViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.LocalFolders, ProductSearch.Local.LocalFolderViewModel>();
    }
}
