/*
 * Registers the designer and symbol designer views with their view models, plus four dialog
 * view/view-model pairs, and then places both designer views into the "Main" region. Prism calls
 * RegisterTypes before OnInitialized, so both views can be resolved from the container by the time
 * they are added.
 */
namespace UIDrawing;



// ─────────────────────────────────────────────────────────────
// Prism Module: registers views & dialogs, fills the main region
// ─────────────────────────────────────────────────────────────
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;
using UIDrawing.Dialogs.CalcProgress;
using UIDrawing.Dialogs.Confirmation;
using UIDrawing.Dialogs.Message;
using UIDrawing.Dialogs.Warning;
using UIDrawing.Designer;

public class MainModule : IModule
{

    private readonly IRegionManager regionManager;

    /// <summary>
    /// The region manager is injected by the container and kept for OnInitialized, where it
    /// supplies the "Main" region.
    /// </summary>
    public MainModule(IRegionManager regionManager)
    {
        this.regionManager = regionManager;
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
        IRegion designRegion = regionManager.Regions["Main"];
        DesignerView designerView = containerProvider.Resolve<DesignerView>();

        UIDrawing.SymbolDesigner.SymbolDesignerView symbolDesignerView = containerProvider.Resolve<UIDrawing.SymbolDesigner.SymbolDesignerView>();


        // Both views go into the same region, with the designer view added first and the symbol
        // designer view second.
        designRegion.Add(designerView);

        designRegion.Add(symbolDesignerView);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // ✅ PRISM OFFICIAL VIEW/VIEWMODEL MAPPING
        ViewModelLocationProvider.Register<DesignerView, DesignerViewModel>();
        ViewModelLocationProvider.Register<UIDrawing.SymbolDesigner.SymbolDesignerView, UIDrawing.SymbolDesigner.SymbolDesignerViewModel>();

        // Optionally register views for navigation
        containerRegistry.RegisterForNavigation<DesignerView, DesignerViewModel>();
        containerRegistry.RegisterForNavigation<UIDrawing.SymbolDesigner.SymbolDesignerView, UIDrawing.SymbolDesigner.SymbolDesignerViewModel>();

        // Each dialog is registered under its view type's name, which is the name callers pass to
        // the dialog service.
        containerRegistry.RegisterDialog<ProgressView, ProgressViewModel>();

        containerRegistry.RegisterDialog<Confirmation, ConfirmationViewModel>();

        containerRegistry.RegisterDialog<MessageView, MessageViewModel>();

        containerRegistry.RegisterDialog<WarningView, WarningViewModel>();
    }
}
