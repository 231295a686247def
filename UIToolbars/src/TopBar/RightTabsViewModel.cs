/*
 * Runs the tab buttons for the right-hand region in the same way as the left file bar. Three
 * commands request navigation to named views. The region's active-view change event then sets one
 * flag per tab by comparing the first active view's type name. The camera tab is flagged active at
 * construction, before any navigation happens.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;
using UICore.Events;

namespace UIToolbars.TopBar
{
    public class RightTabsViewModel : BindableBase
    {
        private readonly IRegion rightRegion;
        private readonly ILogger logger;

        public RightTabsViewModel(
            IRegionManager regionManager,
            UserAppSettings settings,
            ILogger logger)
        {
            this.logger = logger;

            // The region manager must already have a region named Right registered when this view
            // model is constructed.
            this.rightRegion = regionManager.Regions["Right"];

            this.rightRegion.ActiveViews.CollectionChanged += this.ActiveViews_CollectionChanged;

            this.PropertiesCommand = new(() => this.SetActiveTab("Properties"));
            this.CameraCommand = new(() => this.SetActiveTab("CameraSettings"));
            this.CalculateCommand = new(() => this.SetActiveTab("CalcPanel"));

            this.CameraActive = true;
        }

        private void ActiveViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // For example, CameraCommand navigates to CameraSettings, and a CameraSettings view
            // then sets only CameraActive to true. If no view is active, none of the flags change.
            var name = this.rightRegion.ActiveViews.FirstOrDefault();

            if (name != null)
            {
                this.PropertiesActive = name.GetType().Name == "Properties";
                this.CameraActive = name.GetType().Name == "CameraSettings";
                this.CalculateActive = name.GetType().Name == "CalcPanel";
            }
        }

        private bool propertiesActive;
        private bool cameraActive;
        private bool calculateActive;

        public bool PropertiesActive
        {
            get { return this.propertiesActive; }
            set { _ = this.SetProperty(ref this.propertiesActive, value); }
        }

        public bool CameraActive
        {
            get { return this.cameraActive; }
            set { _ = this.SetProperty(ref this.cameraActive, value); }
        }

        public bool CalculateActive
        {
            get { return this.calculateActive; }
            set { _ = this.SetProperty(ref this.calculateActive, value); }
        }

        public DelegateCommand PropertiesCommand { get; private set; }

        public DelegateCommand CameraCommand { get; private set; }

        public DelegateCommand CalculateCommand { get; private set; }

        /// <summary>
        /// The log entry is written straight after the request whatever its outcome, because no
        /// navigation callback is passed.
        /// </summary>
        private void SetActiveTab(string tabName)
        {
            this.rightRegion.RequestNavigate(tabName);
            this.logger.LogInformation("Right Tab Changed {Id}", tabName);
        }
    }
}
