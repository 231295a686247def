/*
 * Provides the symbol designer's WPF view on top of the shared base designer view and hands the
 * hosted render surface and command-line popup to the base class. It listens to the view model for
 * symbol changes, which clear the rendered scene, and for photometry changes, which open the
 * photometry panel in the "RightSymbolDesigner" region and bind it to the chosen product. It also
 * fixes the render style to shaded faces with optional edges and disposes the render window when
 * the view unloads.
 */
using Display.zRoot;

using DomainData.Entity.Products;

using Prism.Events;
using Prism.Regions;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

using UIDrawing.BaseDesigner;
using UIDrawing.SymbolDesigner;

using WF = System.Windows.Forms;
using UI = UIToolbars.Photometry;
using DW = UIDrawing.BaseDesigner.BaseDesignerView;

namespace UIDrawing.SymbolDesigner;

/// <summary>
/// Interaction logic for SymbolDesignerView.xaml
/// </summary>
public partial class SymbolDesignerView : DW
{
    public SymbolDesignerView()
    {
        InitializeComponent();

        _showTriad = true;


        // ✅ Set display references
        SetViewDefinedComponents(winformsHost, renderTarget, commandLinePopup);


        // This runs only after the display references have been handed to the base class.
        SubscribeDisplayTargetEvents();
        // The unload handler disposes the render window, which makes the handlers that use it do
        // nothing afterwards.
        this.Unloaded += SymbolDesigner_Unloaded;
    }

    private protected override void SubscribeModelEvents()
    {
        // The base subscriptions are kept, and for other model types they are the only ones made.
        base.SubscribeModelEvents();
        // ✅ Subscribe to symbol and photometry changes from ViewModel
        if (_model is SymbolDesignerViewModel viewModel)
        {
            viewModel.SymbolChanged += Model_SymbolChanged;
            viewModel.PhotometryChanged += Model_PhotometryChanged;
        }
    }

    private protected override void UnsubscribeModelEvents()
    {
        // This mirrors SubscribeModelEvents so that both symbol-specific handlers are detached
        // together.
        base.UnsubscribeModelEvents();
        if (_model is SymbolDesignerViewModel viewModel)
        {
            viewModel.SymbolChanged -= Model_SymbolChanged;
            viewModel.PhotometryChanged -= Model_PhotometryChanged;
        }
    }

    private void Model_PhotometryChanged(object? sender, BaseProductDefinition e)
    {
        IRegionManager regionManager = RegionManager.GetRegionManager(this);
        // The handler returns quietly when no region manager is attached or the right-hand region
        // does not exist.
        if (regionManager == null || !regionManager.Regions.ContainsRegionWithName("RightSymbolDesigner"))
            return;

        IRegion region = regionManager.Regions["RightSymbolDesigner"];

        // Ensure PhotometryView exists in RightSymbolDesigner region
        bool photometryViewExists = region.Views.OfType<UI.PhotometryView>().Any();
        // Navigation to "Photometry" happens only when the region has no photometry view yet, so
        // later changes reuse the existing view.
        if (!photometryViewExists)
        {
            region.RequestNavigate("Photometry"); // create the view
        }

        // Bind the PhotometryView explicitly to selected product's ID
        UI.PhotometryView? photometryView = region.Views.OfType<UI.PhotometryView>().FirstOrDefault();
        // The view is looked up again after navigation; if it is still missing, or the product is
        // null, nothing is bound.
        if (photometryView != null && e != null)
        {
            // Make sure the ViewModel is the correct one
            if (_model is SymbolDesignerViewModel dm)
            {
                // The designer view model supplies the photometry view model, which loads the
                // product by its Id before it becomes the view's DataContext.
                UI.PhotometryViewModel vm = dm.EnsurePhotometryViewModel();
                vm.LoadProduct(e.Id); // loads the specific product
                photometryView.DataContext = vm;
            }
        }
    }

    private void Model_SymbolChanged(object? sender, EventArgs e)
    {
        // This does nothing when the render window is absent, for example after unload.
        _renderWindow?.Scene.Model_Clear();
    }

    private void OuterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: with an outer width of 1200, a left column of 250, a splitter of 5 and a main
        // minimum of 400, the right column's maximum becomes 545, which keeps the main column at
        // or above its minimum.
        double width = OuterGrid.ActualWidth - this.LeftColumn.ActualWidth - RightPanelSplitter.ActualWidth - this.MainColumn.MinWidth;
        // When the computed space is below the right column's minimum, the minimum is used as the
        // cap instead.
        if (width < this.RightColumn.MinWidth)
            width = this.RightColumn.MinWidth;
        this.RightColumn.MaxWidth = width;
    }

    private void SymbolDesigner_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_renderWindow != null)
        {
            _renderWindow.Dispose();
            // Clearing the field stops the scene and display-mode code from touching a disposed
            // window.
            _renderWindow = null;
        }
    }

    private protected override void SetDisplayMode(DomainData.Display.DisplayMode mode, bool? showEdges, bool? showPhantom, bool? dollhouse)
    {
        // Only showEdges affects the result, and dollhouse is always switched off whatever is
        // passed.
        if (_renderWindow == null)
            return;

        _renderWindow.SetDollHouse(false);

        // Keeps local shading from fully zeroing out in FaceMode
        _renderWindow.Lighting.Ambient_On(true);

        // Defocus blur size and colour are reset to the same fixed values on every call.
        _renderWindow.View.Defocus_Blur_Size = new Display.Math.Vector2(3.0, 3.0);
        _renderWindow.View.Defocus_Color = new Display.Math.ColorRGBA(150, 150, 150);

        // Always use Shading (FaceMode).
        _renderWindow.SetFaceDisplayMode(Display.Enum.FaceDisplayMode.FaceMode);

        // Keep edges enabled as a draw flag.
        _renderWindow.SetEdgeDisplayMode(Display.Enum.EdgeDisplayMode.EdgeMode);

        // If caller explicitly requests showEdges, choose On/Off.
        // Otherwise keep it forced on so wireframe lines DO draw.
        if (showEdges == null)
        {
            // The edge mode ends up as follows: null gives FaceEdge, true gives FaceEdge and false
            // gives FaceOnly.
            _renderWindow.SetEdgeDisplayMode(Display.Enum.EdgeDisplayMode.FaceEdge);
            return;
        }

        _renderWindow.SetEdgeDisplayMode(showEdges.Value ? Display.Enum.EdgeDisplayMode.FaceEdge : Display.Enum.EdgeDisplayMode.FaceOnly);
    }

    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The handler subscribes only when the new DataContext is a SymbolDesignerViewModel and
        // ignores any other context.
        if (DataContext is SymbolDesignerViewModel vm)
        {
            vm.PhotometryChanged += Model_PhotometryChanged;
        }
    }
}
