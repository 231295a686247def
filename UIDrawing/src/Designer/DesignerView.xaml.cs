using Prism.Ioc;
using Prism.Mvvm;
using UIDrawing.BaseDesigner;
using UIToolbars;

namespace UIDrawing.Designer;

/// <summary>
/// Interaction logic for DesignerView.xaml
/// </summary>
public partial class DesignerView : BaseDesignerView
{
    public DesignerView()
    {
        this.InitializeComponent();
        // Must follow InitializeComponent, which creates the named host, render target and popup.
        this.SetViewDefinedComponents(this.winformsHost, renderTarget, commandLinePopup);
        base.SubscribeDisplayTargetEvents();

        try
        {
            var anchorRegistry = ContainerLocator.Container.Resolve<UICore.Tutorial.ITutorialAnchorRegistry>();
            // Registered under "MainCanvas"; a resolve or register failure is swallowed so the
            // view still builds.
            anchorRegistry.Register("MainCanvas", this.winformsHost);
        }
        catch { } // Tutorial anchor registry is not critical — silently ignore if unavailable
    }
}
