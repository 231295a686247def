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
    private Audit.AuditViewModel? audits;
    private ProductSearch.Main.ProductMainViewModel? productSearch;
    private ProductSearch.SearchPanel.WebSearchViewModel? webResults;
    private ProductSearch.Local.LocalSearchViewModel? localResults;

    /// <summary>
    /// Starts the schedule audits, so the audit counts are current before any schedule is opened;
    /// the audit list, whose counts show the (at first hidden) Audit tab; and the product search,
    /// which opens ProductMain on OpenProductSearchEvent, and its result panes, which hear it too.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        scheduleAudits = containerProvider.Resolve<Audits.ScheduleAuditService>();
        audits = containerProvider.Resolve<Audit.AuditViewModel>();
        productSearch = containerProvider.Resolve<ProductSearch.Main.ProductMainViewModel>();
        webResults = containerProvider.Resolve<ProductSearch.SearchPanel.WebSearchViewModel>();
        localResults = containerProvider.Resolve<ProductSearch.Local.LocalSearchViewModel>();
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Bars placed from XAML (the shell places ButtonBar): their view models are found through the locator.
        ViewModelLocationProvider.Register<TopBar.FileBar, TopBar.FileBarModel>();
        ViewModelLocationProvider.Register<TopBar.RightTabs, TopBar.RightTabsViewModel>();
        ViewModelLocationProvider.Register<SideBarButtons.ButtonBar, SideBarButtons.ButtonBarModel>();
        ViewModelLocationProvider.Register<Notifications.NotificationView, Notifications.NotificationViewModel>();
        ViewModelLocationProvider.Register<StatusBar.StatusBar, StatusBar.StatusModel>();

        // "LeftPanel" region (FileBarModel, DesignerViewModel's tabs): ProjectExplorer, CalcGrids, Luminaires, AuditViewTab, CmdProperties.
        containerRegistry.RegisterForNavigation<ProjectExplorer.ProjectExplorer, ProjectExplorer.ProjectExplorerModel>();
        containerRegistry.RegisterForNavigation<PropertyPanels.CalcGrids, PropertyPanels.GridsViewModel>();
        containerRegistry.RegisterForNavigation<PropertyPanels.CmdProperties, PropertyPanels.CmdPropertiesViewModel>();
        containerRegistry.RegisterForNavigation<ProjectInfo.ProjectInfoPropBased, ProjectInfo.ProjectInfoViewModel>();
        containerRegistry.RegisterForNavigation<LuminairePanel.Luminaires, LuminairePanel.LuminairesViewModel>();
        containerRegistry.RegisterSingleton<Audit.AuditViewModel>();
        containerRegistry.RegisterForNavigation<Audit.AuditViewTab, Audit.AuditViewModel>();

        // "Right" region (RightTabsViewModel): Properties, CameraSettings, CalcPanel.
        containerRegistry.RegisterForNavigation<PropertyPanels.Properties, PropertyPanels.PropertiesModel>();
        containerRegistry.RegisterForNavigation<CameraPane.CameraSettings, CameraPane.CameraSettingViewModel>();
        containerRegistry.RegisterForNavigation<CalcPanel.CalcPanel, PropertyPanels.CalcViewModel>();

        // "Main" region (ButtonBarModel, Views.*): schedules, scenes, settings, help, debug, product search.
        containerRegistry.RegisterForNavigation<ProductSchedule.ProductScheduleView, ProductSchedule.ProductScheduleViewModel>();
        containerRegistry.RegisterForNavigation<GridSchedule.GridScheduleView, GridSchedule.GridScheduleViewModel>();
        containerRegistry.RegisterForNavigation<MaterialSchedule.MaterialScheduleView, MaterialSchedule.MaterialScheduleViewModel>();
        containerRegistry.RegisterForNavigation<PowerDensity.PowerSchedule, PowerDensity.PowerViewModel>();
        containerRegistry.RegisterForNavigation<Scenes.SceneView, Scenes.SceneViewModel>();
        containerRegistry.RegisterForNavigation<HotkeySettings.HotkeySettingsView, HotkeySettings.HotkeySettingsViewModel>();
        containerRegistry.RegisterForNavigation<Help.HelpView>();
        containerRegistry.RegisterForNavigation<Settings.Settings, Settings.SettingsViewModel>();
        containerRegistry.RegisterSingleton<ProductSearch.Main.ProductMainViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.ProductMain, ProductSearch.Main.ProductMainViewModel>();
        containerRegistry.RegisterForNavigation<DebugPanel.DebugView>(Views.DebugView);

        // Symbol designer's side panels ("SymbolLeftPanel"/"RightSymbolDesigner", UIDrawing.SymbolDesignerViewModel).
        containerRegistry.RegisterSingleton<UIDrawing.SymbolDesigner.Tree.SymbolTreeViewModel>();
        containerRegistry.RegisterForNavigation<UIDrawing.SymbolDesigner.SymbolTreePanelView, UIDrawing.SymbolDesigner.SymbolTreePanelViewModel>("SymbolTreePanel");
        containerRegistry.RegisterForNavigation<UIDrawing.SymbolDesigner.ConfigureLuminairePanelView, UIDrawing.SymbolDesigner.ConfigureLuminairePanelViewModel>("ConfigureLuminairePanel");
        containerRegistry.RegisterForNavigation<SymbolProperties.SymbolPropertiesView, SymbolProperties.SymbolPropertiesViewModel>();
        // The symbol designer sets the photometry view's DataContext itself (SymbolDesignerView).
        containerRegistry.RegisterForNavigation<Photometry.PhotometryView>("Photometry");

        // "ProductRegion" (ProductMain): the product search panes.
        containerRegistry.RegisterForNavigation<ProductSearch.BrandBrowse, ProductSearch.Brands.BrandBrowseViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.JustBrands, ProductSearch.Brands.JustBrandsViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.LocalFolders, ProductSearch.Local.LocalFolderViewModel>();
        containerRegistry.RegisterSingleton<ProductSearch.SearchPanel.WebSearchViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.WebSearchGrid, ProductSearch.SearchPanel.WebSearchViewModel>();
        containerRegistry.RegisterSingleton<ProductSearch.Local.LocalSearchViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.LocalSearchGrid, ProductSearch.Local.LocalSearchViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.WebSearchPanel, ProductSearch.SearchPanel.WebSearchPanelViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.ForYouView, ProductSearch.SearchPanel.WebSearchPanelViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.SearchOnly, ProductSearch.Search.SearchOnlyViewModel>();
        containerRegistry.RegisterForNavigation<ProductSearch.ProductFilterOnly, ProductSearch.Filter.ProductFilterViewModel>();
    }
}
