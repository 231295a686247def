/*
 * Builds the calculation results table for the results panel and keeps it current. SetupTable
 * merges grids and user paths into one list, keeps only the active scene's areas when scenes
 * exist, and sets the header. It then turns each area into a row in backingData, sorted by label.
 * FilterGridsToBounds copies to TableData only the rows whose centre lies inside the last clipping
 * bounds, so backingData and filterBounds are the shared state between a rebuild and a view
 * change. Entity changes, scene switches and view-limit events arrive from the event aggregator,
 * and the Calculate command stays disabled until an engine-ready event reports true.
 */
using static DomainData.Calc.Point;
using DomainData.Calc;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Schedule;
using DomainData.Scene;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using UICore;
using UICore.Events;
using static DomainLogic.Services.SceneController;
using static DomainData.Project.Units;

namespace UIToolbars.PropertyPanels
{
    public class CalcViewModel : BindableBase
    {
        /// <summary>
        /// region is the main area where the schedule view opens; rightPanel is where the
        /// calculation panel is brought forward after a calculation completes.
        /// </summary>
        readonly IRegion region, rightPanel;
        private readonly IEventAggregator eventAggregator;
        private readonly IProjectData data;
        /// <summary>
        /// Starts false, so the Calculate command is disabled until an EngineReadyEvent delivers
        /// true.
        /// </summary>
        private bool canCalc;

        // values that hide/show inner UI content. 
        private Visibility showTable;
        private Visibility showError;

        public DelegateCommand ScheduleCommand { get; private set; }
        public DelegateCommand CalculateCommand { get; private set; }

        private string header = "Results";
        public string Header
        {
            get { return header; }
            set { SetProperty(ref header, value); }
        }
        public Visibility ShowTable
        {
            get { return showTable; }
            set { SetProperty(ref showTable, value); }
        }
        public Visibility ShowError
        {
            get { return showError; }
            set { SetProperty(ref showError, value); }
        }
        /// <summary>
        /// Holds every row from the last rebuild, while TableData holds only the rows inside the
        /// current clipping bounds. A view change can therefore refilter without querying the
        /// project data again.
        /// </summary>
        private List<GridData> backingData = new List<GridData>();
        public ObservableCollection<GridData> TableData { get; set; } = new ObservableCollection<GridData>();

        // Construct require event aggregator for communication with toolbar and region manager for accessing panel
        public CalcViewModel(IEventAggregator eventAggregator, IRegionManager regionManager,
            IProjectData data)
        {
            // construct the region management to update the main panel
            region = regionManager.Regions["Main"];
            rightPanel = regionManager.Regions["Right"];
            // set the shared data
            this.data = data;

            // hook up events so that toolbar handlers can talk to this class. 
            this.eventAggregator = eventAggregator;

            this.eventAggregator.GetEvent<CalculationCompleteEvent>().Subscribe(BringToFront);
            eventAggregator.GetEvent<EngineReadyEvent>().Subscribe(EngineStateChanged);

            ScheduleCommand = new DelegateCommand(OpenSchedule);
            // CanCalc only reads canCalc, so the button state changes only when EngineStateChanged
            // raises RaiseCanExecuteChanged.
            CalculateCommand = new DelegateCommand(Calculate, CanCalc);

            // Runs before any view change has set filterBounds, so the first table shows every row
            // that passes the scene filter.
            SetupTable();
            data.OnEntityChange += Data_OnEntityChange;
            eventAggregator.GetEvent<ViewChangedEvent>().Subscribe(ViewChanged);
            eventAggregator.GetEvent<ActiveSceneEvent>().Subscribe((e) =>
            {
                // The header takes its name and default flag from the event, but the direct-only
                // flag comes from the scene the controller reports as active.
                var sceneController = new SceneController(data);
                var scene = sceneController.GetActiveScene();

                // Passes true when the scene shows direct-only values, so SetHeader appends
                // " (Direct Only)".
                SetHeader(e.Name, e.IsDefault, scene?.DisplayedValues == CalcValueType.Direct);
            });
        }

        /// <summary>
        /// The header reads "Results" for no scene or the default scene, otherwise "&lt;name&gt;
        /// Results". A true third argument appends " (Direct Only)", while false or null adds
        /// nothing.
        /// </summary>
        private void SetHeader(string name, bool? isDefault, bool? directOnly)
        {
            if (name == null)
            {
                Header = "Results";
            }
            else if (isDefault is true)
            {
                Header = "Results";
            }
            else
            {
                Header = $"{name} Results";
            }


            // Checked after the name branch, so the suffix always follows the chosen text; for
            // example "Night", false, true gives "Night Results (Direct Only)".
            if (directOnly is true)
            {
                Header = Header + " (Direct Only)";
            }
        }

        /// <summary>
        /// data entity change handler
        /// </summary>
        private void Data_OnEntityChange(object? sender, IEntityChange e)
        {
            // Only changes to these four entity types rebuild the table; any other change leaves
            // the rows as they are.
            if (e.ChangeHas<CalcGrid>() || e.ChangeHas<CalcPath>()
                || e.ChangeHas<SceneSettings>() || e.ChangeHas<SceneDefinition>())
            {
                var control = this;
                // TableData is bound to the view, so the rebuild is moved onto the UI thread when
                // the change arrives on another thread.
                ThreadHelper.InvokeIfNecessary(() =>
                {
                    control.SetupTable();
                });
            }
        }

        /// <summary>
        /// Sets the grid columns in the display table. The top row grid is the buildings and
        /// subsequent rows are the floors in the building.
        /// </summary>
        private void SetupTable()
        {
            try
            {
                // Reset first so that a rebuild that succeeds clears an error state left by an
                // earlier failure.
                this.ShowTable = Visibility.Visible;
                this.ShowError = Visibility.Hidden;

                var grids = data.GetEntityType<CalcGrid>();
                var userPaths = data.GetEntityType<CalcPath>();

                // Grids and paths are both read through ICalcArea, so they end up in one table
                // with the same columns.
                var calcAreas = grids.Cast<ICalcArea>()
                    .Concat(userPaths.Cast<ICalcArea>());

                // check to see if scenes are supported and set the filter on
                SceneController controller = new SceneController(data);
                // With scenes, an area is listed only if its Id is in the active scene's
                // IncludedCalcAreas. If there is no active scene, the list is empty and the table
                // has no rows.
                if (controller.HasScenes())
                {
                    SceneDefinition? activeScene = controller.GetActiveScene();
                    List<Guid> activeGrids = activeScene?.IncludedCalcAreas ?? new List<Guid>();

                    calcAreas = calcAreas.Where(x => activeGrids.Contains(x.Id)).ToList();

                    SetHeader(activeScene?.Name, activeScene?.IsDefault,
                        activeScene?.DisplayedValues == CalcValueType.Direct);
                }
                else
                {
                    // Without scenes the header is plain "Results". The direct-only suffix depends
                    // only on the first grid, and with no grids the comparison is false.
                    SetHeader(null, null, grids.FirstOrDefault()?.DisplayedValues == CalcValueType.Direct);
                }

                backingData.Clear();
                backingData.AddRange(calcAreas.Select(grid =>
                {
                    var ave = grid.Criteria?.Average;
                    // The target is the criteria average converted by ShowValue for illuminance.
                    // It is null when the area has no criteria or no average, and Condense then
                    // shows the average without a target.
                    float? target = ave is null ? null : (float)ShowValue((double)grid.Criteria.Average, UnitKind.ILLUMINANCE);

                    return new GridData
                    {
                        Id = grid.Id,
                        Label = grid.Label,
                        Detail = grid.Detail,
                        Room = string.Empty,
                        Floor = string.Empty,
                        TargetAverage = target,
                        Average = Condense(grid.Results?.AverageStringNoUnit, target),
                        AverageBelowTarget = grid.Results?.AverageBelowTarget,
                        Maximum = grid.Results?.MaximumString,
                        Minimum = grid.Results?.MinimumString,
                        MaxMin = grid.Results?.MaxMinRatioString,
                        AveMin = grid.Results?.AveMinRatioString,
                        Bounds = grid.BoundingBox(),
                    };
                }).ToList().OrderBy(x => x.Label));
                // Reapplies the last clipping bounds, so a rebuild keeps the table filtered to the
                // current view.
                FilterGridsToBounds(filterBounds);
            }
            catch (Exception ex)
            {
                // On any failure the visible rows are cleared, the exception is published with its
                // source, and the error content replaces the table.
                TableData.Clear();
                eventAggregator.GetEvent<HandledExceptionEvent>().Publish(new HandledExceptionData
                {
                    Exception = ex,
                    Source = $"{nameof(CalcViewModel)}.{nameof(SetupTable)}"
                });
                this.ShowTable = Visibility.Hidden;
                this.ShowError = Visibility.Visible;
            }
        }

        private void ViewChanged(DisplayState state)
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                // Only model-limit and update-limit actions change the filter. The ZOOM_TO_BOUNDS
                // action that ZoomToGrid publishes comes back through this handler and leaves the
                // table untouched.
                if (state.CameraAction == CameraAction.MODEL_LIMITS || state.CameraAction == CameraAction.UPDATE_LIMITS)
                {
                    // Stored so that later SetupTable rebuilds apply the same bounds.
                    this.filterBounds = state.ClippingBounds;
                    FilterGridsToBounds(filterBounds);
                }
            });
        }

        /// <summary>
        /// Formats the average cell. With neither value it returns "--". An average with no target
        /// gets the illuminance unit appended. A missing or empty average with a target of 300
        /// gives "-- (300)". An average "350" with target 300 gives "350 (300)" followed by the
        /// unit. N0 rounds the target and adds group separators, so 1234.5 shows as "1,235" under a
        /// culture that uses commas.
        /// </summary>
        private static string Condense(string? ave, float? target)
        {
            if (ave is null && !target.HasValue)
            {
                return "--";
            }

            if (!target.HasValue && ave is not null)
            {
                var unit = Units.GetUnitAbbreviation(UnitKind.ILLUMINANCE);
                return $"{ave} {unit}";
            }

            if (string.IsNullOrEmpty(ave))
            {
                return $"-- ({target:N0})";
            }
            else
            {
                var unit = Units.GetUnitAbbreviation(UnitKind.ILLUMINANCE);
                return $"{ave} ({target:N0}) {unit}";
            }
        }

        private void OpenSchedule()
        {
            region.RequestNavigate("GridScheduleView");
        }
        private void Calculate()
        {
            // Calculation is started by sending the "calculate" command id through the shared
            // event helper, not by calling the engine here.
            EventHelper.CommandFactory(eventAggregator, "calculate");
        }
        private void ZoomToGrid(CalcGrid gridEntity)
        {
            var bounds = gridEntity.BoundingBox();

            // Guid.Empty means the grid has no parent region. Otherwise the parent footprint's box
            // is added, so the zoom frames the whole containing region and not just the grid.
            if (gridEntity.ParentRegionId != Guid.Empty)
            {
                var footprint = data.GetEntity<DomainData.DrawingEntity.Region>(gridEntity.ParentRegionId);
                if (footprint is not null)
                {
                    bounds.Add(footprint.BoundingBox());
                }
            }

            // The camera change is published rather than applied here, and this class's own
            // ViewChanged handler ignores it because of its action type.
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState
            {
                CameraAction = CameraAction.ZOOM_TO_BOUNDS,
                ViewBounds = bounds
            });
        }

        /// <summary>
        /// Null until the first model-limit or update-limit view change; while null,
        /// FilterGridsToBounds shows all rows.
        /// </summary>
        private BoundingBox? filterBounds;
        /// <summary>
        /// Filters the grids to only display those viewed
        /// </summary>
        /// <param name="bounds"></param>
        private void FilterGridsToBounds(BoundingBox? bounds)
        {
            TableData.Clear();

            if (bounds is null)
            {
                TableData.AddRange(backingData);
                return;
            }

            // A row is kept when the centre of its bounds lies inside the clipping box. A row with
            // no bounds is tested at XYZ.MaxValue instead of a centre.
            TableData.AddRange(backingData.Where(x => bounds.IsPointInside(
                x.Bounds?.Center ?? XYZ.MaxValue)));
        }

        public void SelectRow(GridData selected)
        {
            // The row Id is looked up as a CalcGrid, and the camera zooms only when that lookup
            // returns an entity.
            var grid = data.GetEntity<CalcGrid>(selected.Id);
            if (grid is not null)
            {
                ZoomToGrid(grid);
            }
        }

        private void BringToFront(CalculationData data)
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                // Always opens "CalcPanel" in the right region on the UI thread, whatever the
                // completed calculation data holds.
                rightPanel.RequestNavigate("CalcPanel");
            });
        }

        private bool CanCalc() => this.canCalc;
        private void EngineStateChanged(bool e)
        {
            this.canCalc = e;
            this.CalculateCommand.RaiseCanExecuteChanged();
        }
    }
}
