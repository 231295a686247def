/*
 * Holds the state behind a set of camera and display controls. Its commands turn button presses
 * into events on a shared Prism event aggregator, and its handlers turn incoming events back into
 * bindable properties. Display mode, render style, projection, clipping and plan or RCP locks are
 * changed mostly by publishing a ViewChangedEvent or DrawingCommandEvent. The class subscribes to
 * those same events, so its fields usually change only when the published state comes back through
 * OnViewChanged. Project entity changes drive the render-data, ceiling-grid and workplane state,
 * and are moved onto the UI thread first. Measurement results and mini-map settings are kept
 * locally and republished.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Collections.Generic;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using DomainData.Entity.RevitProperties;
using Microsoft.Extensions.Logging;
using DomainData.Display;
using DomainData.Project;
using DomainData.DrawingEntity;
using DomainLogic.Services;
using UICore;
using UICore.Events;

namespace UIToolbars.CameraPane
{
    /// <summary>
    /// Derives from BindableBase, so each SetProperty or RaisePropertyChanged call notifies bound
    /// controls and any command that observes that property.
    /// </summary>
    internal class CameraSettingViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        bool isOrthographic;
        bool showPhantomEdges = false;
        bool showEdges = true;
        bool edgePickVisible = false;
        bool phantomPickVisible = false;
        bool settingsVisible = false;
        RenderStyle currentRenderStyle = RenderStyle.Default;
        DisplayMode currentMode = DisplayMode.Solid;
        /// <summary>
        /// Current clipping box as last reported by a SetClippingBounds or SideBySide view state.
        /// Null means no clipping. The Z slider setters rebuild the box from this value.
        /// </summary>
        BoundingBox clippingBox = null;
        /// <summary>
        /// Model extents from DrawingBoundsEvent. They are used only to give the Z sliders their
        /// range.
        /// </summary>
        BoundingBox modelBounds = null;
        bool isClipping = false;
        readonly ILogger _logger;
        readonly IProjectData data;
        /// <summary>
        /// Last side-by-side view state that was neither plan nor RCP. LeaveView republishes it to
        /// return from a locked view.
        /// </summary>
        DisplayState lastNormalView;
        /// <summary>
        /// Both clip limits start at 0. Until clipping bounds arrive, ClipMinZ accepts only
        /// negative values and ClipMaxZ only positive ones.
        /// </summary>
        double clipMaxZ = 0;
        double clipMinZ = 0;
        bool dollhouse = true;
        bool showDollhouse = false;
        bool workplaneVisible = false;
        bool isStaleRender = false;
        bool visible = false;
        Visibility displayDebugVisible;
        /// <summary>
        /// One instance is changed and republished by every mini-map command, so subscribers
        /// receive the same object each time.
        /// </summary>
        MiniMapSettings miniMapSettings = new MiniMapSettings();
        bool ceilingGridsVisible = false;

        string lockedViewText = "Leave Plan View";
        bool colorizedRenders = true;
        Visibility showCeilingGrids = Visibility.Collapsed;
        Visibility showWorkplane = Visibility.Collapsed;

        /// <summary>
        /// The private setter raises nothing, so OnMeasureResult raises the change notification
        /// itself after assigning.
        /// </summary>
        public string MeasureResultText { get; private set; } = "";
        string measureResultTooltip;

        /// <summary>
        /// Holds at most the three newest distance strings, oldest first.
        /// </summary>
        List<string> recentMeasurements = new List<string>();

        public CameraSettingViewModel(IEventAggregator eventAggregator, ILogger logger, IProjectData data)
        {
            this.data = data;
            this.visible = true;
            _logger = logger;

            this.eventAggregator = eventAggregator;

            ClearRender = new DelegateCommand(ClearRenderData);

            // Commands
            // render stuff
            this.WireframeCmd = new DelegateCommand(Wireframe);
            this.HiddenLineCmd = new DelegateCommand(HiddenLine);
            this.XrayCmd = new DelegateCommand(Xray);
            this.SolidCmd = new DelegateCommand(Solid);
            this.IsolateCommand = new DelegateCommand(() => EventHelper.CommandFactory(eventAggregator, "isolate"));
            // Rendered can run only while the project holds RenderMesh entities.
            // Data_OnEntityChange re-raises CanExecuteChanged so the button follows the data.
            this.RenderedCmd = new DelegateCommand(() => DisplayModeHelper(DisplayMode.Rendered), () => HasRenderData());
            this.DefaultRenderCmd = new DelegateCommand(DefaultRenderStyle);
            this.GrayscaleRenderCmd = new DelegateCommand(GrayscaleRenderStyle);
            // The debug buttons and the clear-render command are shown only when
            // FeatureFlags.Debug is set.
            this.DisplayDebugVisible = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed; // flagged way to dump debugging data
            this.ShowClearRenderData = FeatureFlags.Debug;
            // Sets the picker and settings visibility for the starting Solid mode before any
            // events arrive.
            SetSettings(currentMode);

            // view state stuff
            this.eventAggregator.GetEvent<ViewChangedEvent>().Subscribe(OnViewChanged);
            this.eventAggregator.GetEvent<DrawingBoundsEvent>().Subscribe(OnBoundsChanged);
            this.eventAggregator.GetEvent<DrawingMeasureResultEvent>().Subscribe(OnMeasureResult);
            this.eventAggregator.GetEvent<DrawingCommandEvent>().Subscribe(CommandChanged);
            this.eventAggregator.GetEvent<DrawingCommandStatusEvent>().Subscribe(CommandEnded);
            // Stale notices may arrive off the UI thread, so the property update is moved onto it
            // before it raises change notification.
            this.eventAggregator.GetEvent<StaleRenderingEvent>().Subscribe(stale =>
            {
                ThreadHelper.InvokeIfNecessary(() => IsStaleRender = stale);
            });

            // Every preset, like the other commands observing AllowOrbit, is disabled while a plan
            // or RCP view has locked the camera. The commands refresh when OnViewChanged raises
            // AllowOrbit's change notification.
            this.Preset1 = new DelegateCommand(() => PresetViewBuilder(PresetView.Plan)).ObservesCanExecute(() => AllowOrbit);
            this.Preset2 = new DelegateCommand(() => PresetViewBuilder(PresetView.RCP)).ObservesCanExecute(() => AllowOrbit);
            this.Preset3 = new DelegateCommand(() => PresetViewBuilder(PresetView.South)).ObservesCanExecute(() => AllowOrbit);
            this.Preset4 = new DelegateCommand(() => PresetViewBuilder(PresetView.North)).ObservesCanExecute(() => AllowOrbit);
            this.Preset5 = new DelegateCommand(() => PresetViewBuilder(PresetView.West)).ObservesCanExecute(() => AllowOrbit);
            this.Preset6 = new DelegateCommand(() => PresetViewBuilder(PresetView.East)).ObservesCanExecute(() => AllowOrbit);
            this.Preset7 = new DelegateCommand(() => PresetViewBuilder(PresetView.SouthWest)).ObservesCanExecute(() => AllowOrbit);
            this.Preset8 = new DelegateCommand(() => PresetViewBuilder(PresetView.SouthEast)).ObservesCanExecute(() => AllowOrbit);
            this.Preset9 = new DelegateCommand(() => PresetViewBuilder(PresetView.NorthEast)).ObservesCanExecute(() => AllowOrbit);

            ZoomAllCommand = new DelegateCommand(ZoomAll);
            // Inside, workplane, top, section and projection share the same lock. Zoom all,
            // measure, the mini-map commands and leave view stay enabled, so a locked view can
            // still be left.
            InsideCommand = new DelegateCommand(Inside).ObservesCanExecute(() => AllowOrbit);
            WorkplaneCommand = new DelegateCommand(Workplane).ObservesCanExecute(() => AllowOrbit);
            ToggleWorkplaneCommand = new DelegateCommand(ToggleWorkplane).ObservesCanExecute(() => AllowOrbit);
            MeasureCommand = new DelegateCommand(Measure);
            TopCommand = new DelegateCommand(Top).ObservesCanExecute(() => AllowOrbit);
            LeaveViewCommand = new DelegateCommand(LeaveView);
            SectionCmd = new DelegateCommand(Section).ObservesCanExecute(() => AllowOrbit);

            // debug
            DebugStatistics = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.ShowStatistics));
            DebugGroupVBOs = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.DumpVBO));
            DebugDepthBuffer = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.DumpDepthBuffer));
            DebugFontMap = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.DumpFontMap));
            DebugTextures = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.DumpTexture));
            DebugExport = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.ExportTexture));
            DebugImport = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.ImportTexture));
            DebugDrawSpeed = new DelegateCommand(() => DebugCmdBuilding(DisplayDebugOp.DrawingSpeed));
            DebugRCP = new DelegateCommand(ToRCP);
            ToggleProjection = new DelegateCommand(ChangeProjection).ObservesCanExecute(() => AllowOrbit);

            // Toggle mini-map visibility
            ToggleMiniMap = new DelegateCommand(DoMiniMapToggle);
            MoveMiniMap = new DelegateCommand(DoMoveMiniMap);
            SizeMiniMap = new DelegateCommand(DoSizeMiniMap);
            AdjustCmd = new DelegateCommand(AdjustClippingBox);

            CeilingGridsCmd = new DelegateCommand(ToggleGrids);

            // Set after the commands exist. As an auto-property it raises nothing, so the commands
            // read it on their first CanExecute query.
            AllowOrbit = true;
            // Entity changes update render-data, ceiling-grid and workplane state through
            // Data_OnEntityChange.
            data.OnEntityChange += Data_OnEntityChange;

            measureResultTooltip = "";

            // Reads ceiling grid state from data already loaded, because otherwise only later
            // entity changes would set it.
            UpdateCeilingGridState();
        }

        public bool ShowClearRenderData { get; private set; }

        public DelegateCommand WireframeCmd { get; private set; }

        public DelegateCommand HiddenLineCmd { get; private set; }

        public DelegateCommand XrayCmd { get; private set; }

        public DelegateCommand SolidCmd { get; private set; }

        public DelegateCommand RenderedCmd { get; private set; }

        public DelegateCommand DefaultRenderCmd { get; private set; }

        public DelegateCommand GrayscaleRenderCmd { get; private set; }

        public DelegateCommand ZoomAllCommand { get; private set; }

        public DelegateCommand InsideCommand { get; private set; }

        public DelegateCommand WorkplaneCommand { get; private set; }

        public DelegateCommand ToggleWorkplaneCommand { get; private set; }

        public DelegateCommand MeasureCommand { get; private set; }

        public DelegateCommand SectionCmd { get; private set; }

        public DelegateCommand TopCommand { get; private set; }

        public DelegateCommand LeaveViewCommand { get; private set; }

        public DelegateCommand Preset1 { get; private set; }

        public DelegateCommand Preset2 { get; private set; }

        public DelegateCommand Preset3 { get; private set; }

        public DelegateCommand Preset4 { get; private set; }

        public DelegateCommand Preset5 { get; private set; }

        public DelegateCommand Preset6 { get; private set; }

        public DelegateCommand Preset7 { get; private set; }

        public DelegateCommand Preset8 { get; private set; }

        public DelegateCommand Preset9 { get; private set; }

        public DelegateCommand DebugStatistics { get; private set; }

        public DelegateCommand DebugGroupVBOs { get; private set; }

        public DelegateCommand DebugDepthBuffer { get; private set; }

        public DelegateCommand DebugFontMap { get; private set; }

        public DelegateCommand DebugTextures { get; private set; }

        public DelegateCommand DebugExport { get; private set; }

        public DelegateCommand DebugImport { get; private set; }

        public DelegateCommand DebugDrawSpeed { get; private set; }

        public DelegateCommand DebugRCP { get; private set; }

        public DelegateCommand ToggleProjection { get; private set; }

        public DelegateCommand ClearRender { get; private set; }

        public DelegateCommand IsolateCommand { get; private set; }

        public DelegateCommand ToggleMiniMap { get; private set; }

        public DelegateCommand MoveMiniMap { get; private set; }

        public DelegateCommand SizeMiniMap { get; private set; }

         public DelegateCommand AdjustCmd { get; private set; }

        public DelegateCommand CeilingGridsCmd { get; private set; }

        public bool IsOrthographic
        {
            get { return isOrthographic; }
            set
            {
                // Publishes the projection toggle before storing the value. The published event
                // also reaches OnViewChanged here, which flips the flag, and SetProperty then
                // leaves the flag at the assigned value.
                ChangeProjection();
                SetProperty(ref isOrthographic, value);
            }
        }

        public bool WorkplaneVisible
        {
            get { return workplaneVisible; }
            set { SetProperty(ref workplaneVisible, value); }
        }

        /// <summary>
        /// Computed from the flag and not raised by the IsOrthographic setter; OnViewChanged raises
        /// it beside IsOrthographic.
        /// </summary>
        public string InsideText => isOrthographic ? "Top" : "Go Inside";
        public bool ColorizedRenders
        {
            get { return colorizedRenders; }
            set
            {
                // Stores the flag, then picks Default or Grayscale, which updates the local style
                // and publishes it. Only after that is the changerendermode command sent.
                SetProperty(ref colorizedRenders, value);
                if (colorizedRenders)
                {
                    DisplayModeHelper(RenderStyle.Default);
                }
                else
                {
                    DisplayModeHelper(RenderStyle.Grayscale);
                }
                EventHelper.CommandFactory(eventAggregator, "changerendermode");
            }
        }

        public bool ShowDollhouse
        {
            get => showDollhouse;
            set
            {
                SetProperty(ref showDollhouse, value);
            }
        }

        public bool Dollhouse
        {
            get => this.dollhouse;
            set
            {
                SetProperty(ref dollhouse, value);
                // Dollhouse, ShowEdges and ShowPhantomEdges each republish the current mode with
                // all three flags, so the view always receives the full set together.
                AdjustDisplayMode(currentMode);
            }
        }

        public bool ShowEdges
        {
            get => this.showEdges;
            set
            {
                SetProperty(ref showEdges, value);
                AdjustDisplayMode(currentMode);
            }
        }

        public bool ShowPhantomEdges
        {
            get => this.showPhantomEdges;
            set
            {
                SetProperty(ref showPhantomEdges, value);
                AdjustDisplayMode(currentMode);
            }
        }

        public bool EdgePickVisible
        {
            get => this.edgePickVisible;
            set
            {
                SetProperty(ref edgePickVisible, value);
            }
        }

        public bool PhantomPickVisible
        {
            get => this.phantomPickVisible;
            set
            {
                SetProperty(ref phantomPickVisible, value);
            }
        }

        public bool SettingsVisible
        {
            get => this.settingsVisible;
            set
            {
                SetProperty(ref settingsVisible, value);
            }
        }

        public string LockedViewText
        {
            get { return lockedViewText; }
            set { SetProperty(ref lockedViewText, value); }
        }

        public bool Visible
        {
            get { return visible; }
            set { SetProperty(ref visible, value); }
        }

        /// <summary>
        /// The mode and style flags are computed from currentMode and currentRenderStyle. They
        /// notify only when SetSettings or SetRenderStyle raises them.
        /// </summary>
        public bool IsWireframe => currentMode == DisplayMode.Wireframe;

        public bool IsHiddenLine => currentMode == DisplayMode.HiddenLine;

        public bool IsXray => currentMode == DisplayMode.Xray;

        public bool IsSolid => currentMode == DisplayMode.Solid;

        public bool IsRendered => currentMode == DisplayMode.Rendered;

        public bool IsDefaultRender => currentRenderStyle == RenderStyle.Default;

        public bool IsGrayscaleRender => currentRenderStyle == RenderStyle.Grayscale;

        // the current rendering might be out of sync
        public bool IsStaleRender
        {
            get => isStaleRender;
            private set
            {
                SetProperty(ref isStaleRender, value);
                // RenderedTooltip is computed from this flag, so it must be raised here for the
                // tooltip text to change.
                RaisePropertyChanged(nameof(RenderedTooltip));
            }
        }

        public string RenderedTooltip
        {
            get
            {
                return IsStaleRender ? "Render data may not be current — show rendered view" : "Show rendered view";
            }
        }

        public Visibility DisplayDebugVisible
        {
            get { return displayDebugVisible; }
            set { SetProperty(ref displayDebugVisible, value); }
        }

        /// <summary>
        /// Stays Collapsed until UpdateCeilingGridState finds ceiling grid lines in the project.
        /// </summary>
        public Visibility ShowCeilingGrids
        {
            get { return showCeilingGrids; }
            set { SetProperty(ref showCeilingGrids, value); }
        }

        public bool CeilingGridsVisible
        {
            get { return ceilingGridsVisible; }
            set { SetProperty(ref ceilingGridsVisible, value); }
        }

        public bool IsClipping
        {
            get { return isClipping; }
            set { SetProperty(ref isClipping, value); }
        }
        
        /// <summary>
        /// Stays Collapsed until a workplane appears in an entity change; HasWorkplane sets it.
        /// </summary>
        public Visibility ShowWorkplane
        {
            get { return showWorkplane; }
            set { SetProperty(ref showWorkplane, value); }
        }

        public double ClipMinZ
        {
            get { return clipMinZ; }
            set
            {
                // Accepts a new lower limit only while it stays below the upper one. With clipMaxZ
                // at 10, a value of 12 is ignored and 4 is stored.
                if (value < clipMaxZ)
                {
                    SetProperty(ref clipMinZ, value);

                    // Keeps the old max corner and the old min X and Y, replacing only the min Z.
                    // The published box comes back through OnViewChanged, which resets clippingBox
                    // and both limits from it.
                    var newBox = new BoundingBox();
                    if (clippingBox != null)
                    {
                        newBox.Add(clippingBox.Max);
                        newBox.Add(new XYZ(clippingBox.Min.X, clippingBox.Min.Y, ClipMinZ));
                        clippingBox = newBox;
                    }

                    eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
                    {
                        CameraAction = CameraAction.SetClippingBounds,
                        ClippingBounds = newBox
                    });
                }
            }
        }

        public double ClipMaxZ
        {
            get { return clipMaxZ; }
            set
            {
                // Accepts a new upper limit only while it stays above the lower one. With clipMinZ
                // at 2, a value of 1 is ignored and 8 is stored.
                if (value > clipMinZ)
                {
                    SetProperty(ref clipMaxZ, value);

                    var newBox = new BoundingBox();
                    if (clippingBox != null)
                    {
                        newBox.Add(clippingBox.Min);
                        // Keeps the old min corner and the old max X and Y, replacing only the max
                        // Z.
                        newBox.Add(new XYZ(clippingBox.Max.X, clippingBox.Max.Y, clipMaxZ));
                        clippingBox = newBox;
                    }

                    eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
                    {
                        CameraAction = CameraAction.SetClippingBounds,
                        ClippingBounds = newBox
                    });
                }
            }
        }

        public double ModelMinZ
        {
            get
            {
                // Reads 0 until DrawingBoundsEvent has supplied model bounds; ModelMaxZ below does
                // the same.
                if (modelBounds == null)
                    return 0;

                return modelBounds.Min.Z;
            }
        }

        public double ModelMaxZ
        {
            get
            {
                if (modelBounds == null)
                    return 0;

                return modelBounds.Max.Z;
            }
        }

        public string MeasureResultTooltip
        {
            get { return measureResultTooltip; }
            set { SetProperty(ref measureResultTooltip, value); }
        }

        /// <summary>
        /// False while a plan or RCP view is active. It changes only in OnViewChanged, which raises
        /// its notification by hand because the setter raises nothing.
        /// </summary>
        public bool AllowOrbit { get; private set; }

        string activeCmdName = "";
        public string ActiveCmdName
        {
            get { return activeCmdName; }
            set { SetProperty(ref activeCmdName, value); }
        }

        /// <summary>
        /// Derived from AllowOrbit, so it is raised together with AllowOrbit.
        /// </summary>
        public Visibility ShowViewLocked
        {
            get
            {
                if (!AllowOrbit)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        private void CommandEnded(DrawingCommandStatus status)
        {
            // Only a completed status clears the name; other status updates leave the running
            // command shown.
            if (status.Complete)
            {
                ActiveCmdName = "";
            }
        }

        void CommandChanged(DrawingCommand command)
        {
            // Receives every DrawingCommandEvent, including the changedisplaymode and
            // clearrenderdata commands this class publishes, so those ids also show as the active
            // command.
            ActiveCmdName = command.Id;
        }

        /// <summary>
        /// Each check is independent, so one state can carry a style, a mode, a camera action and
        /// plan or RCP flags at once. Order matters at the end: the IsPlan block runs after the
        /// IsRCP block and keeps an RCP lock and label from the same state.
        /// </summary>
        void OnViewChanged(DisplayState state)
        {
            if (state.RenderStyle != null)
            {
                // RenderStyle and Mode are nullable in DisplayState; only the parts present are
                // applied, and nothing is republished.
                SetRenderStyle((DomainData.Display.RenderStyle)state.RenderStyle);
            }

            if (state.Mode != null)
            {
                SetSettings((DomainData.Display.DisplayMode)state.Mode);
            }

            if (state.CameraAction == CameraAction.Projection) // projection changed outside this panel
            {
                // The flag is toggled locally without publishing, and InsideText is raised because
                // its label depends on the flag.
                isOrthographic = !isOrthographic;
                RaisePropertyChanged(nameof(IsOrthographic));
                RaisePropertyChanged(nameof(InsideText));
            }

            if (state.CameraAction == CameraAction.DollhouseThreeD) // dollhouse changed outside this panel
            {
                isOrthographic = false;
                RaisePropertyChanged(nameof(IsOrthographic));
            }

            if (state.CameraAction == CameraAction.SetClippingBounds)
            {
                // A null box turns clipping off and resets both slider values to 0. The backing
                // fields are written directly so the Z setters do not publish again.
                clippingBox = state.ClippingBounds;
                IsClipping = (clippingBox != null);
                clipMaxZ = clippingBox?.Max.Z ?? 0;
                clipMinZ = clippingBox?.Min.Z ?? 0;
                RaisePropertyChanged(nameof(ClipMaxZ));
                RaisePropertyChanged(nameof(ClipMinZ));
            }

            if (state.CameraAction == CameraAction.SideBySide)
            {
                // Assigns only when the incoming IsPerspective value differs from the flag,
                // because the setter also publishes a projection change.
                if (state.IsPerspective != null && isOrthographic != (bool)state.IsPerspective)
                {
                    IsOrthographic = (bool)state.IsPerspective;
                }

                clippingBox = state.ClippingBounds;
                IsClipping = (clippingBox != null);
                clipMaxZ = clippingBox?.Max.Z ?? 0;
                clipMinZ = clippingBox?.Min.Z ?? 0;
                RaisePropertyChanged(nameof(ClipMaxZ));
                RaisePropertyChanged(nameof(ClipMinZ));
                RaisePropertyChanged(nameof(IsOrthographic));
                RaisePropertyChanged(nameof(InsideText));

                // Only unlocked side-by-side states are remembered, so LeaveView never returns
                // into a plan or RCP view.
                if (state.IsRCP != true && state.IsPlan != true)
                {
                    lastNormalView = state; // catch if goInside was turned on first
                }
            }

            if (state.IsRCP != null)
            {
                // Any IsRCP value sets the RCP label first, and the IsPlan block below may replace
                // it.
                LockedViewText = "Leave RCP View";
                // Entering an RCP view clears the orthographic flag through the setter, which also
                // publishes a projection change.
                if ((bool)state.IsRCP && isOrthographic)
                {
                    IsOrthographic = false;
                }
                AllowOrbit = !(bool)state.IsRCP;
                RaisePropertyChanged(nameof(AllowOrbit));
                RaisePropertyChanged(nameof(ShowViewLocked));
            }

            // With IsRCP true and IsPlan true, the label stays "Leave RCP View" and AllowOrbit is
            // false. With IsRCP null and IsPlan false, the label becomes "Leave Plan View" and
            // AllowOrbit is true.
            if (state.IsPlan != null)
            {
                if (state.IsRCP == null || (bool)state.IsRCP == false)
                {
                    LockedViewText = "Leave Plan View";
                }

                if ((bool)state.IsPlan && isOrthographic)
                {
                    IsOrthographic = false;
                }
                // Recomputed with the RCP check, so IsPlan false does not unlock an RCP view given
                // in the same state.
                AllowOrbit = !(bool)state.IsPlan && state.IsRCP != true;
                RaisePropertyChanged(nameof(AllowOrbit));
                RaisePropertyChanged(nameof(ShowViewLocked));
            }
        }

        /// <summary>
        /// Requests a projection toggle only. The state names no target projection, so each call
        /// flips whatever is current.
        /// </summary>
        void ChangeProjection()
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.Projection
            });
            _logger.LogInformation("Camera Changed {Id}", DomainData.Display.CameraAction.Projection);
        }

        void OnBoundsChanged(BoundingBox bounds)
        {
            modelBounds = bounds;
            RaisePropertyChanged(nameof(ModelMinZ));
            RaisePropertyChanged(nameof(ModelMaxZ));
        }

        void OnMeasureResult(DrawingMeasureResult result)
        {
            // Appends, then trims to the last three: after distances a, b, c and d the list holds
            // b, c and d. The text shows only the newest distance, while the tooltip lists all the
            // kept ones.
            recentMeasurements.Add(result.Distance);

            recentMeasurements = recentMeasurements.TakeLast(3).ToList();
            this.MeasureResultText = "Recent: \r\n" + result.Distance;
            MeasureResultTooltip = CombineMeasurements(recentMeasurements);

            this.RaisePropertyChanged(nameof(MeasureResultText));
        }

        /// <summary>
        /// Reads the recentMeasurements field and builds a header line plus one line per kept
        /// distance. It returns an empty string when none are kept.
        /// </summary>
        string CombineMeasurements(List<string> distances)
        {
            if (recentMeasurements.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Recent Measurements: ");
            foreach (var d in recentMeasurements)
            {
                sb.AppendLine(d);
            }
            return sb.ToString();
        }

        /// <summary>
        /// OnViewChanged receives this published mode back and calls SetSettings, which is where
        /// currentMode actually changes.
        /// </summary>
        void AdjustDisplayMode(DisplayMode mode)
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                Mode = mode,
                ShowEdges = this.showEdges,
                ShowPhantomEdges = this.showPhantomEdges,
                Dollhouse = this.dollhouse
            });
            _logger.LogInformation("Adjust Display Mode {Id}", mode);
        }

        /// <summary>
        /// A switch into or out of Rendered goes out as a changedisplaymode drawing command
        /// carrying the current and requested modes and the three flags, and returns early. Every
        /// other switch goes through AdjustDisplayMode. Neither path changes currentMode here.
        /// </summary>
        void DisplayModeHelper(DisplayMode mode)
        {
            // server rendering does not need to be published
            if (mode == DisplayMode.Rendered || currentMode == DisplayMode.Rendered)
            {
                _logger.LogInformation("Camera Changed {Id}", mode);
                eventAggregator.GetEvent<DrawingCommandEvent>().Publish(new DrawingCommand()
                {
                    Id = "changedisplaymode",
                    Parameters = new Dictionary<string, object>()
                    {
                        { "current", currentMode },
                        { "requested", mode },
                        { "edges", showEdges },
                        { "phantom", showPhantomEdges },
                        { "dollhouse", dollhouse },
                    }
                });
                return;
            }
            AdjustDisplayMode(mode);
        }

        /// <summary>
        /// Updates the local style at once, then publishes it. The echo through OnViewChanged sets
        /// the same style again without effect.
        /// </summary>
        void DisplayModeHelper(RenderStyle style)
        {
            SetRenderStyle(style);
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                RenderStyle = style
            });
            _logger.LogInformation("Adjust Render Style {Id}", style);
        }

        void ClearRenderData()
        {
            eventAggregator.GetEvent<DrawingCommandEvent>().Publish(new DrawingCommand()
            {
                Id = "clearrenderdata"
            });
        }

        /// <summary>
        /// Sets currentMode and the panel visibility for that mode without publishing anything.
        /// Solid and Xray show the settings, edge picker and dollhouse option, while Wireframe
        /// hides all three. It then raises every mode and style flag so radio-style bindings
        /// refresh.
        /// </summary>
        void SetSettings(DisplayMode mode)
        {
            currentMode = mode;

            switch (mode)
            {
                case DisplayMode.Wireframe:
                    PhantomPickVisible = false;
                    EdgePickVisible = false;
                    SettingsVisible = false;
                    ShowDollhouse = false;
                    break;
                case DisplayMode.HiddenLine:
                    SettingsVisible = true;
                    PhantomPickVisible = false;
                    EdgePickVisible = false;
                    ShowDollhouse = true;
                    break;
                case DisplayMode.Xray:
                case DisplayMode.Solid:
                    SettingsVisible = true;
                    PhantomPickVisible = false;
                    EdgePickVisible = true;
                    ShowDollhouse = true;
                    break;
                case DisplayMode.Rendered:
                    SettingsVisible = false;
                    PhantomPickVisible = false;
                    EdgePickVisible = false;
                    ShowDollhouse = true;
                    break;
            }
            RaisePropertyChanged(nameof(IsWireframe));
            RaisePropertyChanged(nameof(IsHiddenLine));
            RaisePropertyChanged(nameof(IsXray));
            RaisePropertyChanged(nameof(IsSolid));
            RaisePropertyChanged(nameof(IsRendered));
            RaisePropertyChanged(nameof(IsDefaultRender));
            RaisePropertyChanged(nameof(IsGrayscaleRender));
        }

        /// <summary>
        /// Changes only local state; callers that need the view to follow publish the style
        /// themselves.
        /// </summary>
        void SetRenderStyle(RenderStyle style)
        {
            currentRenderStyle = style;
            RaisePropertyChanged(nameof(IsDefaultRender));
            RaisePropertyChanged(nameof(IsGrayscaleRender));
        }

        void Wireframe() => DisplayModeHelper(DisplayMode.Wireframe);

        void HiddenLine() => DisplayModeHelper(DisplayMode.HiddenLine);

        void Xray() => DisplayModeHelper(DisplayMode.Xray);

        void Solid() => DisplayModeHelper(DisplayMode.Solid);

        void DefaultRenderStyle() => DisplayModeHelper(RenderStyle.Default);

        void GrayscaleRenderStyle() => DisplayModeHelper(RenderStyle.Grayscale);

        void AdjustClippingBox()
        {
            var parameters = new Dictionary<string, object>();
            // The bounds parameter is added only when a clipping box exists. Otherwise boundsedit
            // receives an empty dictionary.
            if (clippingBox != null)
            {
                parameters.Add("bounds", clippingBox); // we know current cb is BoundingBox in this case
            }

            EventHelper.CommandFactory(eventAggregator, "boundsedit", parameters);
        }

        void ToggleGrids()
        {
            EventHelper.CommandFactory(eventAggregator, "ceilinggriddisplay");
        }

        /// <summary>
        /// Only publishes the chosen preset and logs it.
        /// </summary>
        void PresetViewBuilder(PresetView presetView)
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.PresetView,
                PresetView = presetView
            });
            _logger.LogInformation("Camera Changed {Id}", presetView);
        }

        /// <summary>
        /// Bound to the DebugRCP command; it publishes a DollhouseRCP camera action directly.
        /// </summary>
        void ToRCP()
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.DollhouseRCP
            });
        }

        void DebugCmdBuilding(DisplayDebugOp cmd)
        {
               eventAggregator.GetEvent<DisplayDebugEvent>().Publish(cmd);
        }

        void ZoomAll()
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.ZoomAll
            });
        }

        void Inside()
        {
            EventHelper.CommandFactory(eventAggregator, "goinside");
         }

        void Workplane()
        {
            EventHelper.CommandFactory(eventAggregator, "setworkplane");
        }

        void ToggleWorkplane()
        {
            EventHelper.CommandFactory(eventAggregator, "workplanedisplay");
        }

        void Measure()
        {
            EventHelper.CommandFactory(eventAggregator, "distance");
        }

        void Section()
        {
            EventHelper.CommandFactory(eventAggregator, "section");
        }

        /// <summary>
        /// Publishes a SetPlanView camera action directly, unlike Inside, which goes through the
        /// goinside drawing command.
        /// </summary>
        void Top()
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.SetPlanView
            });
        }

        /// <summary>
        /// Clears the explorer selection first. It then restores the remembered unlocked view, or,
        /// when none has been seen, publishes a reset side-by-side state with plan, RCP and
        /// clipping cleared, followed by the Default preset.
        /// </summary>
        public void LeaveView()
        {
            eventAggregator.GetEvent<ProjectExplorerClearSelectionEvent>().Publish();
            if (lastNormalView != null)
            {
                eventAggregator.GetEvent<ViewChangedEvent>().Publish(lastNormalView);
                return;
            }

            // if lastNormalView is null, switch to default view state
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState()
            {
                CameraAction = CameraAction.SideBySide,
                IsPerspective = false,
                IsRCP = false,
                IsPlan = false,
                ViewBounds = null,
                ClippingBounds = null
            });
            PresetViewBuilder(PresetView.Default);
        }

        void Data_OnEntityChange(object? sender, IEntityChange e)
        {
            // Entity changes may be raised off the UI thread, so the whole handler runs through
            // ThreadHelper before it touches bound properties or commands.
            ThreadHelper.InvokeIfNecessary(() =>
            {
                RenderedCmd.RaiseCanExecuteChanged();

                // If we lost rendered data...
                if (IsRendered && !HasRenderData())
                {
                    // Calls AdjustDisplayMode directly rather than DisplayModeHelper, because with
                    // currentMode at Rendered the helper would route the switch through a drawing
                    // command.
                    AdjustDisplayMode(DisplayMode.Solid);
                }
                else if (!IsRendered)
                {
                    // if we just gained rendered data
                    if (e.GetAdded().OfType<RenderMesh>().Any(x => x.IsVisible)
                    || e.GetChanged().OfType<RenderMesh>().Any(x => x.IsVisible))
                    {
                        // Only the local panel state moves to Rendered here; nothing is published.
                        SetSettings(DisplayMode.Rendered);
                    }
                }

                // Ceiling grid state is rechecked only when polylines or categories are added or
                // changed; removals alone do not trigger it.
                if (e.GetAdded().OfType<RevitPolyline3>().Any()
                || e.GetChanged().OfType<RevitPolyline3>().Any()
                || e.GetAdded().OfType<Category>().Any()
                || e.GetChanged().OfType<Category>().Any())
                {
                    UpdateCeilingGridState();
                }

                // Workplane state is checked on every entity change.
                HasWorkplane(e);
            });
        }

        /// <summary>
        /// True while the project holds any RenderMesh entity. Both the Rendered command's
        /// CanExecute and the lost-render check use it.
        /// </summary>
        internal bool HasRenderData()
        {
            return data.HasDrawingEntityType<RenderMesh>();
        }

        internal void UpdateCeilingGridState()
        {
            // The button shows only when grid lines exist, and their visibility is read only in
            // that case. With no grid lines, CeilingGridsVisible keeps its last value.
            var hasElements = CeilingGridLineVisibility.HasCeilingGridLines(data);

            ShowCeilingGrids = hasElements ? Visibility.Visible : Visibility.Collapsed;
            if (hasElements)
            {
                CeilingGridsVisible = hasElements && CeilingGridLineVisibility.AreCeilingGridLinesVisible(data);
            }
        }

        internal void HasWorkplane(IEntityChange change)
        {
            // Looks for a workplane among added, then changed, then removed entities. An added or
            // changed one shows the button and copies its visibility. A removed one hides the
            // button only when no workplane was added or changed in the same change.
            var wp = change.GetAdded().OfType<Workplane>().FirstOrDefault();
            if (wp == null)
            {
                wp = change.GetChanged().OfType<Workplane>().FirstOrDefault();
            }
            if (wp == null)
            {
                wp = change.GetRemoved().OfType<Workplane>().FirstOrDefault();
                if (wp != null)
                {
                    ShowWorkplane = Visibility.Collapsed;
                    return;
                }
            }
            if (wp != null)
            {
                ShowWorkplane = Visibility.Visible;
                WorkplaneVisible = wp.IsVisible;
            }
        }

        void DoMiniMapToggle()
        {
            miniMapSettings.ShowMiniMap = !miniMapSettings.ShowMiniMap;
            eventAggregator.GetEvent<MiniMapSettingsEvent>().Publish(this.miniMapSettings);
        }

        void DoMoveMiniMap()
        {
            // Steps to the next position and wraps, which relies on the enum values running from 0
            // to one less than the name count. With four names, position 3 moves to 0.
            miniMapSettings.Position = (MiniMapSettings.MiniMapPosition)(((int)miniMapSettings.Position + 1) % Enum.GetNames(typeof(MiniMapSettings.MiniMapPosition)).Length);
            eventAggregator.GetEvent<MiniMapSettingsEvent>().Publish(this.miniMapSettings);
        }

        void DoSizeMiniMap()
        {
            // From 0.2, presses give 0.25, 0.3 and so on up to about 0.5, and the next press
            // returns to 0.2. Comparing with 0.49 makes the top step wrap whether the repeated
            // float sums land just under or just over 0.5.
            if (miniMapSettings.MiniMapScale >= 0.49f)
            {
                miniMapSettings.MiniMapScale = 0.2f;
            }
            else
            {
                miniMapSettings.MiniMapScale += 0.05f;
            }
            eventAggregator.GetEvent<MiniMapSettingsEvent>().Publish(this.miniMapSettings);
        }
    }
}
