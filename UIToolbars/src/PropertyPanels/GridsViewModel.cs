/*
 * Backs the grids toolbar: each button starts a drawing command by its string id, and each display
 * toggle sends a "griddisplay" command with a single name and value. The active command name is
 * taken from DrawingCommandEvent and cleared on a completed status, and each button's Active flag
 * compares that name with its own id. Toggle values are read from the first ProjectSettings entity
 * at construction and again whenever one changes. Those updates write the backing fields directly,
 * so loading settings never sends griddisplay commands back.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;
using UICore.Events;
using System.Linq;
using System.Collections.Generic;
using DomainData.Project;

namespace UIToolbars.PropertyPanels
{
    public class GridsViewModel : BindableBase
    {
        /// <summary>
        /// The main region, where the grid schedule view opens.
        /// </summary>
        private IRegion region;
        private IEventAggregator eventAggregator;
        public DelegateCommand GridCommand { get; private set; }
        public DelegateCommand RectGridCommand { get; private set; }
        public DelegateCommand AutoGridCommand { get; private set; }
        public DelegateCommand SurfaceGridCommand { get; private set; }
        public DelegateCommand PerimeterGridCommand { get; private set; }
        public DelegateCommand ScheduleCommand { get; private set; }
        public DelegateCommand GridSummaryCommand { get; private set; }
        public DelegateCommand AddPolygonMaskCommand { get; private set; }
        public DelegateCommand AddRectangleMaskCommand { get; private set; }
        public DelegateCommand RemoveMaskCommand { get; private set; }

        /// <summary>
        /// Used only when the project has no ProjectSettings: points and values start on and the
        /// other toggles off.
        /// </summary>
        private bool showPoints = true;

        public bool ShowPoints
        {
            get { return showPoints; }
            set
            {
                SetProperty(ref showPoints, value);
                // Runs even when SetProperty reports no change, so setting the same value sends
                // the command again. For example, ShowHeatmap = true sends griddisplay with
                // {"heatmap": true}.
                AdjustSetting("points", value);
            }
        }

        private bool showValues = true;

        public bool ShowValues
        {
            get { return showValues; }
            set
            {
                SetProperty(ref showValues, value);
                AdjustSetting("values", value);
            }
        }

        private bool showHeatmap;

        public bool ShowHeatmap
        {
            get { return showHeatmap; }
            set
            {
                SetProperty(ref showHeatmap, value);
                AdjustSetting("heatmap", value);
            }
        }

        private bool showSummary;

        public bool ShowSummary
        {
            get { return showSummary; }
            set
            {
                SetProperty(ref showSummary, value);
                AdjustSetting("summary", value);
            }
        }

        private bool showGrids;
        public bool ShowGrids
        {
            get { return showGrids; }
            set
            {
                SetProperty(ref showGrids, value);
                AdjustSetting("grids", value);
            }
        }

        private string activeCmdName = string.Empty;

        public string ActiveCmdName
        {
            get { return activeCmdName; }
            private set
            {
                // Every Active flag is computed from activeCmdName, so all of them are raised only
                // when the name actually changes.
                if (SetProperty(ref activeCmdName, value))
                {
                    RaisePropertyChanged(nameof(RoomsActive));
                    RaisePropertyChanged(nameof(SurfaceActive));
                    RaisePropertyChanged(nameof(PolygonActive));
                    RaisePropertyChanged(nameof(RectangleActive));
                    RaisePropertyChanged(nameof(PerimeterActive));
                    RaisePropertyChanged(nameof(PolygonMaskActive));
                    RaisePropertyChanged(nameof(RectangleMaskActive));
                    RaisePropertyChanged(nameof(UnmaskActive));
                    RaisePropertyChanged(nameof(SummaryActive));
                }
            }
        }

        /// <summary>
        /// Each flag matches one command id. An empty name, or an id not listed here, leaves every
        /// flag false.
        /// </summary>
        public bool RoomsActive => activeCmdName == "autocalcgrid";
        public bool SurfaceActive => activeCmdName == "surfacecalcgrid";
        public bool PolygonActive => activeCmdName == "polygoncalcgrid";
        public bool RectangleActive => activeCmdName == "rectangularcalcgrid";
        public bool PerimeterActive => activeCmdName == "perimetercalcgrid";

        public bool PolygonMaskActive => activeCmdName == "addpolygonmask";
        public bool RectangleMaskActive => activeCmdName == "addrectanglemask";
        public bool UnmaskActive => activeCmdName == "removemask";

        public bool SummaryActive => activeCmdName == "gridtagmove";

        public GridsViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, IProjectData data)
        {
            // handle incoming manager and hook up events
            region = regionManager.Regions["Main"];
            this.eventAggregator = eventAggregator;
            this.eventAggregator.GetEvent<DrawingCommandEvent>().Subscribe((cmd) =>
            {
                // Any drawing command sets the name, including commands from other toolbars, which
                // clears all of this toolbar's highlights.
                ActiveCmdName = cmd.Id;
            });

            this.eventAggregator.GetEvent<DrawingCommandStatusEvent>().Subscribe((status) =>
            {
                // Only a completed status clears the name; a status that is not complete keeps the
                // current button highlighted.
                if (status.Complete)
                {
                    ActiveCmdName = string.Empty;
                }
            });

            // These ids are the same strings the Active flags compare with. For example,
            // "rectangularcalcgrid" makes RectangleActive true once a DrawingCommandEvent carries
            // that id.
            RectGridCommand = new DelegateCommand(() => { CommandFactory("rectangularcalcgrid"); });
            GridCommand = new DelegateCommand(PolygonCalcGrid);
            AutoGridCommand = new DelegateCommand(AutoCalcGrid);
            SurfaceGridCommand = new DelegateCommand(SurfaceCalcGrid);
            PerimeterGridCommand = new DelegateCommand(PerimeterCalcGrid);
            ScheduleCommand = new DelegateCommand(OpenSchedule);
            GridSummaryCommand = new DelegateCommand(() =>
            {
                CommandFactory("gridtagmove");
            });



            AddPolygonMaskCommand = new DelegateCommand(() => { CommandFactory("addpolygonmask"); });
            AddRectangleMaskCommand = new DelegateCommand(() => { CommandFactory("addrectanglemask"); });
            RemoveMaskCommand = new DelegateCommand(() => { CommandFactory("removemask"); });

            // get the initial values from the properties
            var defaults = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            // If there is no ProjectSettings entity, the field initial values stay in place.
            SetDefaults(defaults);
            data.OnEntityChange += Data_OnEntityChange;
        }

        private void SetDefaults(ProjectSettings? settings)
        {
            if (settings is not null)
            {
                // Writes the fields and not the properties, which would each send a griddisplay
                // command back for values that came from the settings themselves.
                this.showValues = settings.GridShowValues;
                this.showPoints = settings.GridShowPoints;
                this.showHeatmap = settings.GridShowHeatmap;
                this.showSummary = settings.GridShowSummary;
                this.showGrids = settings.GridsVisible;
            }
        }

        private void Data_OnEntityChange(object? sender, DomainData.Project.IEntityChange e)
        {
            if (e.ChangeHas<ProjectSettings>())
            {
                // Only the first changed ProjectSettings is used, and only after ChangeHas
                // confirms one is present.
                var projectSettings = e.GetChanged().OfType<ProjectSettings>().FirstOrDefault();
                if (projectSettings is not null)
                {
                    // Fields are updated and notifications raised on the UI thread, so the bound
                    // toggles refresh to the stored values.
                    ThreadHelper.InvokeIfNecessary(() =>
                    {
                        SetDefaults(projectSettings);
                        RaisePropertyChanged(nameof(ShowPoints));
                        RaisePropertyChanged(nameof(ShowValues));
                        RaisePropertyChanged(nameof(ShowHeatmap));
                        RaisePropertyChanged(nameof(ShowSummary));
                        RaisePropertyChanged(nameof(ShowGrids));
                    });
                }
            }
        }

        private void AdjustSetting(string name, bool value)
        {
            // Sends a one-entry dictionary, so each toggle change carries only its own setting.
            EventHelper.CommandFactory(eventAggregator, "griddisplay", new Dictionary<string, object>() { { name, value } });
        }

        private void PolygonCalcGrid()
        {
            CommandFactory("polygoncalcgrid");
        }

        private void AutoCalcGrid()
        {
            CommandFactory("autocalcgrid");
        }
        private void SurfaceCalcGrid()
        {
            CommandFactory("surfacecalcgrid");
        }
        private void PerimeterCalcGrid()
        {
            CommandFactory("perimetercalcgrid");
        }

        private void OpenSchedule()
        {
            region.RequestNavigate("GridScheduleView");
        }

        /// <summary>
        /// Sends the id with no parameters; only the display toggles attach values, through
        /// AdjustSetting.
        /// </summary>
        private void CommandFactory(string id)
        {
            EventHelper.CommandFactory(eventAggregator, id);
        }
    }
}
