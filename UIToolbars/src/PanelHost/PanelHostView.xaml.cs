using Prism.Ioc;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using UICore.Tutorial;

namespace UIToolbars.PanelHost
{
    /// <summary>
    /// Interaction logic for PanelHostView.xaml
    /// </summary>
    public partial class PanelHostView : UserControl
    {
        public PanelHostView()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PanelHostViewModel vm) return;

            // Set up the inner content region and wire it into the PanelHostViewModel.
            var regionManager = ContainerLocator.Container.Resolve<IRegionManager>();

            // The region name must be set before the region is looked up. The lookup below expects
            // the region to be registered at this point.
            RegionManager.SetRegionName(ContentArea, vm.ContentRegionName);

            var region = regionManager.Regions[vm.ContentRegionName];
            vm.OnRegionReady(region);

            // Register tutorial anchors for each tab's navigation target so that
            // tutorial steps can highlight the correct element when the user navigates.
            RegisterTabAnchors(vm);
        }

        /// <summary>
        /// Registers each <see cref="PanelTabDefinition.NavigationTarget"/> in the tutorial
        /// anchor registry so step queries by view name resolve to this panel host element.
        /// </summary>
        /// <remarks>
        /// Registering this <em>element</em> — rather than a specific child button — means the
        /// tutorial system always gets the panel host itself, regardless of
        /// whether it is the left or right dock host.
        /// </remarks>
        private void RegisterTabAnchors(PanelHostViewModel vm)
        {
            // All tabs map to this host element, so a tutorial step for any of its views
            // highlights the whole host. Any failure to resolve the registry or register is
            // ignored, and the panel works without anchors.
            try
            {
                var registry = ContainerLocator.Container.Resolve<ITutorialAnchorRegistry>();
                foreach (var tab in vm.Tabs)
                {
                    registry.Register(tab.NavigationTarget, this);
                }
            }
            catch
            {
                // Tutorial registry may not be available in all contexts; fail silently.
            }
        }
    }
}
