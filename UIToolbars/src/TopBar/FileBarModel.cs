/*
 * Drives the left panel's tab buttons in the top file bar. Each command asks the LeftPanel region
 * to navigate to a named view. The region's ActiveViews change event then reports which view is
 * showing and sets one boolean flag per tab for the bindings. The commands never set the flags
 * directly, so a navigation that activates no view leaves the flags as they were. A separate
 * properties visibility opens when the properties tab becomes active and closes when a drawing
 * command reports completion through the event aggregator.
 */
namespace UIToolbars.TopBar
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using Microsoft.Extensions.Logging;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Mvvm;
    using Prism.Regions;
    using UICore.Events;

    public class FileBarModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;
        private readonly ILogger logger;
        private readonly IRegion leftRegion;
        private bool projectActive;
        private bool gridsActive;
        private bool luminiaresActive;
        private bool propertiesActive;
        private Visibility propertiesVisible = Visibility.Collapsed;

        public FileBarModel(
            IEventAggregator eventAggregator,
            IRegionManager regionManager,
            ILogger logger)
        {
            this.eventAggregator = eventAggregator;
            this.logger = logger;

            this.ProjectCommand = new DelegateCommand(this.Project);
            this.CalculateCommand = new(this.Calculate);
            this.LuminaireCommand = new(this.Luminaire);
            this.PropertiesCommand = new(() => this.SetActiveTab("CmdProperties"));

            // The region is looked up once and kept, so the region manager must already hold a
            // region named LeftPanel when this model is built.
            this.leftRegion = regionManager.Regions["LeftPanel"];

            this.leftRegion.ActiveViews.CollectionChanged += this.ActiveViews_CollectionChanged;

            this.eventAggregator.GetEvent<DrawingCommandStatusEvent>()
                .Subscribe(this.CommandStatus);

            // The project tab is marked active before any view change event has fired, and no
            // navigation is requested here.
            this.ProjectActive = true;
        }

        private void ActiveViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the first active view decides the tabs. Each flag compares the view's runtime
            // type name with the same string its command passes to SetActiveTab, so the two must
            // match the view class names. If no view is active, every flag keeps its previous
            // value.
            var name = this.leftRegion.ActiveViews.FirstOrDefault();

            if (name != null)
            {
                this.ProjectActive = name.GetType().Name == "ProjectExplorer";
                this.GridsActive = name.GetType().Name == "CalcGrids";
                this.LuminairesActive = name.GetType().Name == "Luminaires";
                this.PropertiesActive = name.GetType().Name == "CmdProperties";
            }
        }

        private void CommandStatus(DrawingCommandStatus state)
        {
            // Only a completed drawing command hides the properties area; status updates that are
            // not complete are ignored.
            if (state.Complete)
            {
                this.PropertiesVisible = Visibility.Collapsed;
            }
        }

        public DelegateCommand ProjectCommand { get; private set; }

        public DelegateCommand LuminaireCommand { get; private set; }

        public DelegateCommand CalculateCommand { get; private set; }

        public DelegateCommand PropertiesCommand { get; private set; }

        public bool ProjectActive
        {
            get { return this.projectActive; }
            set { this.SetProperty(ref this.projectActive, value); }
        }

        public bool GridsActive
        {
            get { return this.gridsActive; }
            set { this.SetProperty(ref this.gridsActive, value); }
        }

        public bool LuminairesActive
        {
            get { return this.luminiaresActive; }
            set { this.SetProperty(ref this.luminiaresActive, value); }
        }

        public bool PropertiesActive
        {
            get { return this.propertiesActive; }
            set
            {
                _ = this.SetProperty(ref this.propertiesActive, value);

                // Becoming active shows the properties area, but becoming inactive does not hide
                // it. Only CommandStatus collapses it, so it stays visible after the user switches
                // to another tab.
                if (value)
                {
                    this.PropertiesVisible = Visibility.Visible;
                }
            }
        }

        public Visibility PropertiesVisible
        {
            get { return this.propertiesVisible; }
            set { this.SetProperty(ref this.propertiesVisible, value); }
        }

        private void Project() => this.SetActiveTab("ProjectExplorer");

        private void Calculate() => this.SetActiveTab("CalcGrids");

        private void Luminaire() => this.SetActiveTab("Luminaires");

        /// <summary>
        /// All four commands share this method; the tab flags are updated afterwards by
        /// ActiveViews_CollectionChanged, not here.
        /// </summary>
        private void SetActiveTab(string tabName)
        {
            this.leftRegion.RequestNavigate(tabName);
            this.logger.LogInformation("Left Tab Changed {Id}", tabName);
        }
    }
}
