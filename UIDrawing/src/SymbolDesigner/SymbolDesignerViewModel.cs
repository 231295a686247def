/*
 * Runs an editing session for one product definition's symbol in a private in-memory scratch
 * scene, kept apart from the project data until the session is saved. A product-symbol or
 * configurator event loads the definition from the project. When the view is active, it then
 * builds a fresh scratch store and drawing state, adds the origin marker, the definition and one
 * BlockInsert per luminaire and photometric data item. From then on, canvas edits, tree selection
 * and transform-panel input all become scratch entity changes, and OnScratchEntityChange keeps the
 * insert map, source-property map, tree and panels in step. In configurator mode, preset, arm
 * length, pole height and pole visibility recompose or adjust the scratch definition as undoable
 * changes. Leaving the view writes insert poses and deletions back through ProductSchedule unless
 * Cancel was used, then tears the session down; a trip to product search leaves everything in
 * place.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using DomainLogic.SymbolCommands;
using Infrastructure.Persistance;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using UICore;
using UICore.Events;
using UIDrawing.BaseDesigner;
using UIDrawing.SymbolDesigner.Tree;
using UIToolbars;
using UIToolbars.Photometry;
using UIToolbars.PanelHost;
using UIToolbars.ShapeTransformInput;
using Drawing = System.Drawing;
using ThemeState = UICore.Events.ThemeState;


namespace UIDrawing.SymbolDesigner {
    /// <summary>
    /// View-model of the symbol designer.
    /// </summary>
    public class SymbolDesignerViewModel : BaseDesignerViewModel, IRegionMemberLifetime
    {
        /// <summary>
        /// Project store the definition is read from and, on leaving, written back to; scratch
        /// edits reach it only through SaveBackToProject.
        /// </summary>
        private readonly IProjectData _data;
        private readonly IDialogService _dialogService;
        private bool _showPhotometryDetailPanel = false;
        private bool _showPhotowebs;
        private bool _isConfiguratorMode;
        /// <summary>
        /// While true, the preset and dimension setters store their values without recomposing, so
        /// a batch of assignments does not trigger one recomposition per property.
        /// </summary>
        private bool _suspendConfiguratorAutoApply;
        /// <summary>
        /// While true, PropertyChanged from the configurator properties object is ignored, so
        /// values pushed into it do not echo back into this view-model.
        /// </summary>
        private bool _suspendConfiguratorPropertySync;
        /// <summary>
        /// Set when a configurator edit should reframe the view; OnScratchEntityChange clears it
        /// once a change carrying BlockInsert geometry arrives.
        /// </summary>
        private bool _queueZoomAfterConfiguratorEntityChange;
        /// <summary>
        /// Set before an undo or redo that has a step to replay; the next scratch entity change
        /// re-reads the configurator state from the scene and clears it.
        /// </summary>
        private bool _refreshConfiguratorAfterHistoryChange;
        private LuminairePresetDefinition? _selectedPreset;
        private double _armLength;
        private double _poleHeight;
        private bool _hasHeads;
        /// <summary>
        /// Created lazily by PublishConfiguratorProperties and shared with the configure panel
        /// through ConfiguratorModeEvent; null outside configurator mode.
        /// </summary>
        private ConfigureLuminaireProps? _configureLuminaireProps;
        /// <summary>
        /// The project's definition as it was when the configurator opened; passed to the composer
        /// and used on save to decide which parts were deleted. Null outside configurator mode.
        /// </summary>
        private BaseProductDefinition? _originalProductDefinition;
        /// <summary>
        /// The definition being edited: first read from the project, later replaced by the scratch
        /// scene's copy whenever the session refreshes from the scratch.
        /// </summary>
        private BaseProductDefinition? productDefinition;
        /// <summary>
        /// True while tree-driven code resets the canvas selection, so OnSelectionApplied does not
        /// clear the tree selection it came from.
        /// </summary>
        private bool _isSyncingFromTree;
        /// <summary>
        /// Set by Cancel so OnNavigatedFrom leaves the project untouched.
        /// </summary>
        private bool _skipSaveOnNavigate;
        /// <summary>
        /// True while the user is away in product search; keeps the region member alive and is the
        /// only state in which a cloud IES result is applied.
        /// </summary>
        private bool _suspendedForProductSearch;
        /// <summary>
        /// Only when true (or during a product search round trip) does OnSymbolSelected build a
        /// scratch scene.
        /// </summary>
        private bool _isViewActive;

        /// <summary>
        /// Every ProductShape value, for binding a shape picker.
        /// </summary>
        public static Array ShapeTypes => Enum.GetValues(typeof(ProductShape));

        internal IProjectData ScratchProject => _scratch;

        /// <summary>
        /// Raised with the current definition whenever its photometry or geometry may have changed.
        /// </summary>
        internal event EventHandler<BaseProductDefinition?>? PhotometryChanged;
        internal event EventHandler? SymbolChanged;

        public SymbolTreeViewModel SymbolTreeVM { get; }
        /// <summary>
        /// Prism keeps this view-model in the region only during the product search round trip, so
        /// the session survives it.
        /// </summary>
        public bool KeepAlive => _suspendedForProductSearch;
        public bool IsDebug => false;

        public DelegateCommand ReplaceCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand CancelEditCommand { get; private set; }
        public DelegateCommand ResetSymbolCommand { get; private set; }
        public DelegateCommand ToggleWebsCommand { get; private set; }
        public DelegateCommand MoveCommand { get; private set; }
        public DelegateCommand RotateCommand { get; private set; }
        public DelegateCommand EraseCommand { get; private set; }
        /// <summary>
        /// Id of the definition being edited, or Guid.Empty when none is loaded.
        /// </summary>
        public Guid OriginalDefinitionId => productDefinition?.Id ?? Guid.Empty;

        private string _iesFileName = string.Empty;
        private bool _showPole = true;

        /// <summary>
        /// Luminaires and photometric data of the current definition; each item's Id is also the Id
        /// of its scratch BlockInsert.
        /// </summary>
        List<BasePhotometricData> photoDataList = [];
        List<BaseLuminaire> luminaireList = [];

        /// <summary>
        /// Replaced by a new store on each symbol selection, so OnScratchEntityChange must be
        /// detached from the old one and attached to the new one.
        /// </summary>
        private InMemory _scratch = new();
        /// <summary>
        /// Id-to-property map of the current definition, used to go from an insert Id (which equals
        /// its property's Id) back to the luminaire, photometric data or sub-product it shows.
        /// </summary>
        private readonly Dictionary<Guid, BaseProductProperties> _sourceProperties = [];
        /// <summary>
        /// One BlockInsert per luminaire or photometric data item, keyed by that property's Id;
        /// kept in step with the scratch scene by OnScratchEntityChange.
        /// </summary>
        private readonly Dictionary<Guid, BlockInsert> _scratchInserts = [];
        public ObservableCollection<ShapeTransformInputViewModel> PhotoDataShapeTransformVMs { get; } = [];
        public ObservableCollection<ShapeTransformInputViewModel> LuminaireShapeTransformVMs { get; } = [];

        /// <summary>
        /// The base is given a drawing state over its own empty InMemory, not over _scratch;
        /// OnSymbolSelected swaps in a state built on the session's scratch store once a symbol is
        /// opened.
        /// </summary>
        public SymbolDesignerViewModel(
            IRegionManager regions,
            IEventAggregator eventAggregator,
            UserAppSettings settings,
            IProjectData data,
            IDialogService dialogService,
            ILogger logger,
            SymbolTreeViewModel symbolTreeViewModel,
            IUiDispatcher? uiDispatcher = null)
            : base(regions,
                new DisplayDrawingState(new InMemory(), Guid.NewGuid(), new SymbolDesignerCommandProvider(FeatureFlags.Debug), new[] { typeof(BlockInsert) }),
                eventAggregator, settings, dialogService, logger, uiDispatcher) {
            _data = data;
            _dialogService = dialogService;
            // Hooks the initial scratch store; OnSymbolSelected moves this handler to each new
            // store it allocates.
            _scratch.OnEntityChange += OnScratchEntityChange;
            
            SymbolTreeVM = symbolTreeViewModel;
            SymbolTreeVM.SelectionChanged += OnSymbolTreeSelectionChanged;
            SymbolTreeVM.DeleteSubProductOnlyRequested += OnDeleteSubProductOnlyRequested;
            // Publishes this tree view-model through the static Active slot; OnNavigatedTo sets it
            // again on every entry.
            SymbolTreeViewModel.Active = symbolTreeViewModel;

            // Left panel: the Configure tab stays hidden until configurator properties are
            // published, Components is the default tab, and the command-properties tab appears
            // only on demand.
            LeftPanelVM = new LeftPanelHostViewModel(eventAggregator, "SymbolLeftPanel",
            [
                new PanelTabDefinition {
                    Label = "Configure", 
                    NavigationTarget = "ConfigureLuminairePanel",
                    AutomationId = "SymbolLeftTabs.Configure",
                    IsVisible = false,
                },
                new PanelTabDefinition {
                    Label = "Components",
                    NavigationTarget = "SymbolTreePanel",
                    AutomationId = "SymbolLeftTabs.Tree",
                },
                new PanelTabDefinition {
                    Label = string.Empty,
                    NavigationTarget = "CmdProperties",
                    AutomationId = "SymbolLeftTabs.CmdProperties",
                    IsVisible = false,
                    IsCmdPropsTab = true,
                    IconKey = "Icon_properties",
                    ImageSize = 14,
                },
            ],
            () => ShouldHandleAppEvents,
            "SymbolTreePanel");

            // Right panel with Properties as the default tab and Photometry beside it.
            RightPanelVM = new RightPanelHostViewModel("RightSymbolDesigner",
            [
                new PanelTabDefinition {
                    Label = "Properties",
                    NavigationTarget = "SymbolPropertiesView",
                    AutomationId = "RightTabs.Properties",
                },
                new PanelTabDefinition {
                    Label = "Photometry",
                    NavigationTarget = "Photometry",
                    AutomationId = "RightTabs.Photometry",
                }],
            defaultNavigationTarget: "SymbolPropertiesView");

            CloseCommand = new DelegateCommand(SaveAndClose);
            CancelEditCommand = new DelegateCommand(Cancel);
            ResetSymbolCommand = new DelegateCommand(ResetSymbol);
            ReplaceCommand = new DelegateCommand(ReplaceIesFile);
            ToggleWebsCommand = new DelegateCommand(ToggleWebs);
            // Move, rotate and erase are started by publishing the named command through
            // EventHelper.CommandFactory, not run here.
            MoveCommand = new DelegateCommand(() => EventHelper.CommandFactory(_eventAggregator, "move"));
            RotateCommand = new DelegateCommand(() => EventHelper.CommandFactory(_eventAggregator, "orient"));
            EraseCommand = new DelegateCommand(() => EventHelper.CommandFactory(_eventAggregator, "erase"));
        }

        /// <summary>True while the symbol designer view is an active view of the main region.</summary>
        public override bool ShouldHandleAppEvents =>
            _mainRegion?.ActiveViews.Any(v => v is SymbolDesignerView) == true;

        internal override bool SupportsFocusMode => false;

        /// <summary>
        /// Plain bindable flags; changing ShowPhotoweb alone does not redraw, ToggleWebs does that.
        /// </summary>
        public bool ShowPhotometryDetailPanel { get => _showPhotometryDetailPanel; set => SetProperty(ref _showPhotometryDetailPanel, value); }
        public string IESFileName { get => _iesFileName; set => SetProperty(ref _iesFileName, value); }
        public bool ShowPhotoweb { get => _showPhotowebs; set => SetProperty(ref _showPhotowebs, value); }
        public bool IsConfiguratorMode { get => _isConfiguratorMode; private set => SetProperty(ref _isConfiguratorMode, value); }
        /// <summary>
        /// A changed preset recomposes at once unless auto-apply is suspended; SetProperty returns
        /// false for an equal value, so re-setting the same preset does nothing.
        /// </summary>
        public LuminairePresetDefinition? SelectedPreset { get => _selectedPreset; set { if (SetProperty(ref _selectedPreset, value)) { ApplyConfiguratorPresetIfReady(); } } }
        /// <summary>
        /// Negative input is clamped to zero before comparing, e.g. -3 stores 0; only a real change
        /// triggers the in-place adjustment.
        /// </summary>
        public double ArmLength { get => _armLength; set { if (SetProperty(ref _armLength, Math.Max(0, value))) { ApplyInPlaceDimensionAdjustment(); } } }
        public bool ShowPole { get => _showPole; set { if (SetProperty(ref _showPole, value)) { ApplyInPlaceDimensionAdjustment(); } } }
        /// <summary>
        /// Besides adjusting geometry, a new pole height moves the fixed snap point at the pole
        /// top, e.g. 10 gives a snap at (0, 0, 10).
        /// </summary>
        public double PoleHeight { get => _poleHeight; set { if (SetProperty(ref _poleHeight, Math.Max(0, value))) { ApplyInPlaceDimensionAdjustment(); SyncFixedSnapPoints(); } } }

        /// <inheritdoc />
        public override BoundingBox DrawingExtents
        {
            get {
                // Union of every insert's bounding box plus the origin, so an empty scene still
                // yields a box at the origin and geometry far from it still includes it, e.g.
                // inserts spanning z 5..6 give extents from z 0.
                var extents = new BoundingBox();
                foreach (BlockInsert entity in _scratchInserts.Values) {
                    extents.Add(entity.BoundingBox());
                }
                extents.Add(new XYZ(0, 0, 0));
                return extents;
            }
        }

        /// <summary>
        /// An erase issued while a sub-product is selected in the tree carries the
        /// sub-product's id as a parameter. The command itself is not handled here.
        /// </summary>
        protected override bool TryHandleDrawingCommand(DrawingCommand command)
        {
            // Only adds the selected sub-product's id as a parameter; returning false lets the
            // base pipeline run the erase as usual.
            if (string.Equals(command.Id, "erase", StringComparison.OrdinalIgnoreCase)
                && SymbolTreeVM.SelectedNode?.BackingProperty is SubProduct sub)
            {
                command.Parameters["subProductId"] = sub.Id;
            }

            return false;
        }

        private protected override void SubscribeToAppEvents() {
            // Project-data changes are watched only to refresh length display values in
            // configurator mode.
            base.SubscribeToAppEvents();
            if (_data != null) {
                _data.OnEntityChange += OnProjectDataEntityChange;
            }
            _eventAggregator.GetEvent<ProductSymbolEditEvent>().Subscribe(OnProductSymbolSelected);
            _eventAggregator.GetEvent<ConfigureLuminaireEditEvent>().Subscribe(OnConfigureLuminaireSelected);
            _eventAggregator.GetEvent<SymbolColorChangedEvent>().Subscribe(OnSymbolColorChanged);
            _eventAggregator.GetEvent<CloudIesSelectedEvent>().Subscribe(OnCloudIesSelectedForSymbol);
            _eventAggregator.GetEvent<ShapeTransformUpdateEvent>().Subscribe(OnShapeTransformUpdate);
            _eventAggregator.GetEvent<ThemeChangedEvent>().Subscribe(OnOriginMarkerThemeChanged);
            // The filter drops drawing commands while the designer is not an active view, so undo
            // and redo elsewhere do not set the history-refresh flag.
            _eventAggregator.GetEvent<DrawingCommandEvent>().Subscribe(
                OnDrawingCommandChangedForConfigurator,
                _ => ShouldHandleAppEvents);
        }

        private protected override void UnsubscribeFromAppEvents() {
            // Mirrors SubscribeToAppEvents handler for handler.
            base.UnsubscribeFromAppEvents();
            if (_data != null) {
                _data.OnEntityChange -= OnProjectDataEntityChange;
            }
            _eventAggregator.GetEvent<ProductSymbolEditEvent>().Unsubscribe(OnProductSymbolSelected);
            _eventAggregator.GetEvent<ConfigureLuminaireEditEvent>().Unsubscribe(OnConfigureLuminaireSelected);
            _eventAggregator.GetEvent<SymbolColorChangedEvent>().Unsubscribe(OnSymbolColorChanged);
            _eventAggregator.GetEvent<CloudIesSelectedEvent>().Unsubscribe(OnCloudIesSelectedForSymbol);
            _eventAggregator.GetEvent<ShapeTransformUpdateEvent>().Unsubscribe(OnShapeTransformUpdate);
            _eventAggregator.GetEvent<ThemeChangedEvent>().Unsubscribe(OnOriginMarkerThemeChanged);
            _eventAggregator.GetEvent<DrawingCommandEvent>().Unsubscribe(OnDrawingCommandChangedForConfigurator);
        }

        private void OnProjectDataEntityChange(object? sender, IEntityChange change)
        {
            // Only a project-settings change (e.g. length unit) matters, and only when the
            // configurator panel is showing.
            if (!change.ChangeHas<ProjectSettings>() || _configureLuminaireProps == null || !IsConfiguratorMode)
            {
                return;
            }

            // Suppresses the props' PropertyChanged so refreshed display values do not come back
            // as a dimension edit.
            _suspendConfiguratorPropertySync = true;
            try
            {
                _configureLuminaireProps.RefreshLengthDisplayValues();
            }
            finally
            {
                _suspendConfiguratorPropertySync = false;
            }
        }

        private protected override void LogVMCreation() {
            _logger.LogInformation("Creating Drawing ViewModel for {Id}", productDefinition?.Id);
        }

        /// <summary>The abbreviation of the project's current length unit (e.g. "ft", "m").</summary>
        private static string GetLengthUnitAbbreviation() => Units.GetUnitAbbreviation(Units.UnitKind.Length);

        public override void OnNavigatedFrom(NavigationContext navigationContext) {
            // Going to product search keeps the whole session alive so the IES replace result can
            // be applied on return.
            if (productDefinition != null && IsNavigatingToProductSearch(navigationContext)) {
                _suspendedForProductSearch = true;
                return;
            }

            _isViewActive = false;
            // Saving must happen before TearDownSession, which closes the drawing state and
            // detaches the scratch handler.
            if (!_skipSaveOnNavigate) {
                SaveBackToProject();
            }
            TearDownSession();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext) {
            base.OnNavigatedTo(navigationContext);
            // Marks the view active before any symbol selection arrives, so OnSymbolSelected
            // builds the scratch scene.
            _isViewActive = true;
            SymbolTreeViewModel.Active = SymbolTreeVM;
            _suspendedForProductSearch = false;

            // Re-establish (idempotent) so both first entry and round trip are wired.
            UnsubscribeFromAppEvents();
            SubscribeToAppEvents();
            // Removing before adding leaves exactly one handler, whether or not TearDownSession
            // already detached it.
            SymbolTreeVM.SelectionChanged -= OnSymbolTreeSelectionChanged;
            SymbolTreeVM.SelectionChanged += OnSymbolTreeSelectionChanged;
            SymbolTreeVM.DeleteSubProductOnlyRequested -= OnDeleteSubProductOnlyRequested;
            SymbolTreeVM.DeleteSubProductOnlyRequested += OnDeleteSubProductOnlyRequested;
            // Shows the scratch session's own history in the undo toolbar rather than the
            // project's.
            _eventAggregator.GetEvent<UndoStateEvent>().Publish(new UndoState {
                CanRedo = DrawingState.CanRedo,
                CanUndo = DrawingState.CanUndo,
                RedoItems = DrawingState.RedoList,
                UndoItems = DrawingState.UndoList
            });
        }

        /// <summary>
        /// A null context or URI gives an empty string and so false; the match is case-insensitive.
        /// </summary>
        private static bool IsNavigatingToProductSearch(NavigationContext navigationContext) =>
            (navigationContext?.Uri?.OriginalString ?? string.Empty).Contains("ProductMain", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// NavigateBack leads to OnNavigatedFrom, which performs the save.
        /// </summary>
        private void SaveAndClose() => base.NavigateBack();

        private void Cancel() {
            // Cancel any running command and leave without writing the scratch back.
            DrawingState.CancelCommand();
            // Must be set before NavigateBack, since OnNavigatedFrom reads it.
            _skipSaveOnNavigate = true; // skip SaveBackToProject
            base.NavigateBack();
        }

        private void ResetSymbol() {
            // The id is captured now so the confirmation callback resets the product that was open
            // when the dialog was shown.
            if (productDefinition == null) return;
            Guid productId = productDefinition.Id;
            string message = "Discard all changes to this symbol?";
            string title = "Reset Symbol";
            _dialogService.ShowDialog("Confirmation",
                new DialogParameters($"message={message}&title={title}"),
                (IDialogResult? r) => {
                    // Any result other than OK, including a null result, leaves the scratch
                    // untouched; a running command is cancelled before its entities are cleared.
                    if (r?.Result == ButtonResult.OK) {
                        DrawingState.CancelCommand();
                        ResetScratch(productId);
                    }
                });
        }

        private void AddOriginMarker() {
            // One EntityChange for all three marker lines.
            double length = 0.4;
            // Existing markers are removed first, so calling this again (e.g. after a theme
            // change) never leaves two sets. Marker changes are not undoable and skip change
            // watchers.
            var existingMarkers = _scratch.GetEntityType<OriginAxisLine>().ToList();
            if (existingMarkers.Count > 0) {
                var removeChange = new EntityChange {
                    Label = "Symbol Designer Origin Marker Remove",
                    IsUndoable = false,
                    ApplyChangeWatchers = false
                };
                foreach (OriginAxisLine marker in existingMarkers)
                {
                    removeChange.TrackRemoved(marker);
                }

                _scratch.CommitChange(removeChange);
            }

            var markerChange = new EntityChange {
                Label = "Symbol Designer Origin Marker",
                IsUndoable = false,
                ApplyChangeWatchers = false
            };

            // Each axis line runs from -0.4 to +0.4, a total of 0.8 drawing units, with darker or
            // lighter colours chosen by the current theme.
            var xLine = new OriginAxisLine(
                [new XYZ(-length, 0, 0), new XYZ(length, 0, 0)],
                Guid.NewGuid(),
                AppSettings.ThemeIsDark ? Drawing.Color.CornflowerBlue : Drawing.Color.Blue);
            var yLine = new OriginAxisLine(
                [new XYZ(0, -length, 0), new XYZ(0, length, 0)],
                Guid.NewGuid(),
                AppSettings.ThemeIsDark ? Drawing.Color.Tomato : Drawing.Color.Red);
            var zLine = new OriginAxisLine(
                [new XYZ(0, 0, -length), new XYZ(0, 0, length)],
                Guid.NewGuid(),
                AppSettings.ThemeIsDark ? Drawing.Color.Gold : Drawing.Color.Goldenrod);

            markerChange.TrackAdded(xLine);
            markerChange.TrackAdded(yLine);
            markerChange.TrackAdded(zLine);

            _scratch.CommitChange(markerChange);
            // Re-applies the fixed snap points after the marker is rebuilt.
            SyncFixedSnapPoints();
        }

        private void SyncFixedSnapPoints() {
            // No drawing state yet means no snap points to maintain.
            if (DrawingState == null) {
                return;
            }

            // The origin is always the only fixed snap point outside configurator mode; the
            // configurator adds the pole top.
            DrawingState.FixedSnapPoints.Clear();
            DrawingState.FixedSnapPoints.Add(new XYZ(0, 0, 0));

            if (IsConfiguratorMode) {
                DrawingState.FixedSnapPoints.Add(new XYZ(0, 0, PoleHeight));
            }
        }

        /// <summary>
        /// Rebuilds the marker so its colours match the new theme.
        /// </summary>
        private void OnOriginMarkerThemeChanged(ThemeState state) => AddOriginMarker();

        /// <summary>
        /// Discards all scratch state and re-seeds from the project's current definition,
        /// making Reset a full refresh (not just a sub-product re-seed).
        /// </summary>
        private void ResetScratch(Guid productId)
        {
            // Selection is cleared under the tree-sync flag, so OnSelectionApplied does not
            // publish a canvas selection that refers to inserts about to be removed.
            if (SelectedEntities.Count > 0)
            {
                _isSyncingFromTree = true;
                try
                {
                    SelectedEntities.ResetList(new List<Guid>());
                }
                finally
                {
                    _isSyncingFromTree = false;
                }
            }

            // All inserts and sub-products go in one change that is not recorded in the undo
            // history.
            var clear = new EntityChange {
                Label = "Symbol Designer Reset Clear",
                IsUndoable = false,
                ApplyChangeWatchers = false
            };
            foreach (BlockInsert entity in _scratchInserts.Values)
            {
                clear.TrackRemoved(entity);
            }

            foreach (SubProduct removedSub in _scratch.GetEntityType<SubProduct>())
            {
                clear.TrackRemoved(removedSub);
            }

            // The maps are emptied before committing; the scratch handler's removals are then
            // no-ops for the insert map.
            _scratchInserts.Clear();
            _sourceProperties.Clear();
            // Commits only when there is something to remove, so an empty scene raises no
            // notification.
            if (clear.GetRemoved().Count > 0)
            {
                _scratch.CommitChange(clear);
            }

            // Re-seed from the project: the definition, its luminaires and photometric data
            // are re-read, and their BlockInserts are repopulated by
            // HydrateScratchFromProperties.
            productDefinition = _data.GetEntity<BaseProductDefinition>(productId);
            // A product missing from the project leaves both lists empty and the definition null.
            luminaireList = productDefinition?.GetProperties<BaseLuminaire>().Where(p => p != null).ToList() ?? [];
            photoDataList = productDefinition?.GetProperties<BasePhotometricData>().Where(p => p != null).ToList() ?? [];
            RefreshSourceProperties(productDefinition);

            // Track the re-read definition as changed in the scratch scene.
            if (productDefinition != null)
            {
                // The re-read project definition replaces the scratch copy, discarding changes
                // made to the definition during the session.
                var resetDef = new EntityChange {
                    Label = "Symbol Designer Reset Def",
                    IsUndoable = false,
                    ApplyChangeWatchers = false
                };
                resetDef.TrackChanged(productDefinition);
                _scratch.CommitChange(resetDef);
            }

            // Transform view-models are rebuilt and each item is republished so the panels show
            // the project values again.
            LuminaireShapeTransformVMs.Clear();
            PhotoDataShapeTransformVMs.Clear();
            foreach (var luminaire in luminaireList) {
                LuminaireShapeTransformVMs.Add(new ShapeTransformInputViewModel(luminaire.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(luminaire);
            }

            foreach (var photoData in photoDataList) {
                PhotoDataShapeTransformVMs.Add(new ShapeTransformInputViewModel(photoData.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(photoData);
            }

            // Inserts are created before the tree is rebuilt, because the hidden-id set is
            // computed against what exists in the scratch scene.
            HydrateScratchFromProperties();
            RebuildTreeFromScratch();
            // In configurator mode, values are re-derived from the reset geometry and pushed to
            // the panel.
            if (IsConfiguratorMode) {
                InitializeConfiguratorState();
                PublishConfiguratorProperties();
                SyncFixedSnapPoints();
            }
            // Lets listeners pick up the scratch store of the reset session.
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                ScratchData = _scratch
            });
            PhotometryChanged?.Invoke(this, productDefinition);

            // Centre the view on the rebuilt insert geometry after the next redraw.
            PendingZoomAllAfterRedraw = true;
        }

        private void RefreshSourceProperties(BaseProductDefinition? definition)
        {
            // Duplicate property Ids keep the last one in the list; a null definition leaves the
            // map empty.
            _sourceProperties.Clear();
            if (definition == null)
            {
                return;
            }

            foreach (BaseProductProperties property in definition.Properties)
            {
                _sourceProperties[property.Id] = property;
            }
        }

        /// <summary>
        /// True when <paramref name="property"/>'s backing entity exists in the scratch
        /// scene: sub-products are looked up as <c>SubProduct</c>, all other properties
        /// as <c>BlockInsert</c>.
        /// </summary>
        private bool IsPropertyPresentInScratch(BaseProductProperties property) =>
            property is SubProduct
                ? _scratch.GetEntity<SubProduct>(property.Id) != null
                : _scratch.GetEntity<BlockInsert>(property.Id) != null;

        /// <summary>
        /// Ids hidden in the tree because the scratch scene has no backing entity for their
        /// source property.
        /// </summary>
        private HashSet<Guid> GetScratchHiddenPropertyIds()
        {
            // Without a definition nothing is hidden.
            if (productDefinition == null)
            {
                return [];
            }

            // A property with no backing entity in the scratch (e.g. an erased insert) is hidden
            // from the tree instead of removed from the definition.
            return productDefinition.Properties
                .Where(property => !IsPropertyPresentInScratch(property))
                .Select(property => property.Id)
                .ToHashSet();
        }

        /// <summary>
        /// Rebuilds the tree from the current definition, hiding properties whose scratch entity no
        /// longer exists.
        /// </summary>
        private void RebuildTreeFromScratch() =>
            SymbolTreeVM.Build(productDefinition, hiddenPropertyIds: GetScratchHiddenPropertyIds());

        /// <summary>
        /// Refresh <see cref="productDefinition"/>, <see cref="luminaireList"/>,
        /// <see cref="photoDataList"/>, and <see cref="_sourceProperties"/> from the
        /// current scratch entity.
        /// </summary>
        private void RefreshDefinitionFromScratch() {
            // If the scratch store has no copy of the definition, all four fields keep their
            // current values.
            if (productDefinition == null) return;
            var fresh = _scratch.GetEntity<BaseProductDefinition>(productDefinition.Id);
            if (fresh == null) return;

            productDefinition = fresh;
            luminaireList = fresh.GetProperties<BaseLuminaire>().ToList();
            photoDataList = fresh.GetProperties<BasePhotometricData>().ToList();
            RefreshSourceProperties(fresh);
        }

        /// <summary>
        /// Reconcile sub-product entities between the given definition and the scratch
        /// scene: sub-products missing from the definition are removed, existing ones are
        /// marked changed and new ones are added.
        /// </summary>
        private void ReconcileScratchSubProducts(EntityChange change, BaseProductDefinition definition)
        {
            // Both maps are keyed by Id; ToDictionary throws if either side holds two sub-products
            // with the same Id.
            var projectSubs = definition.GetProperties<SubProduct>()
                .ToDictionary(property => property.Id);
            var scratchSubs = _scratch.GetEntityType<SubProduct>()
                .ToDictionary(property => property.Id);

            // Example: definition {A, B}, scratch {B, C} gives C removed, B changed and A added,
            // all on the caller's change.
            foreach (var (id, scratchSub) in scratchSubs)
            {
                if (!projectSubs.ContainsKey(id))
                {
                    change.TrackRemoved(scratchSub);
                }
            }

            foreach (var (id, projectSub) in projectSubs)
            {
                if (scratchSubs.ContainsKey(id))
                {
                    change.TrackChanged(projectSub);
                }
                else
                {
                    change.TrackAdded(projectSub);
                }
            }
        }

        private void ReplaceIesFile() {
            // Opens product search in replace mode for this definition; the target photometry is
            // the first calculable IES item, or null when there is none.
            _eventAggregator.GetEvent<OpenProductSearchEvent>().Publish(new ProductSearchAction {
                Action = ProductSearchAction.ProductAction.Replace,
                TargetProduct = productDefinition?.Id ?? Guid.Empty,
                // The calculable IES photometry the panel names (IESFileName).
                TargetPhotometryId = photoDataList.OfType<IesPhotometricData>().Where(p => p.CanCalculate).Select(p => (Guid?)p.Id).FirstOrDefault(),
            });
        }

        private void OnCloudIesSelectedForSymbol(CloudIesFile file) {
            // Applies only while this session is waiting on the search round trip, and only for a
            // successful replace aimed at this definition and a specific photometry item.
            if (!_suspendedForProductSearch) return;
            if (productDefinition == null) return;
            if (!file.Success) return;
            if (file.Action != ProductSearchAction.ProductAction.Replace) return;
            if (!file.TargetProduct.HasValue || !file.TargetPhotometryId.HasValue) return;
            if (file.TargetProduct.Value != productDefinition.Id) return;
            // Only IES files replace photometry here; product packages are ignored.
            if (string.Equals(System.IO.Path.GetExtension(file.Filename), ".prodpkg", StringComparison.OrdinalIgnoreCase)) return;

            var files = new ProductFiles { IesFile = file.Filename };
            // The drawing state builds the replaced definition and an EntityChange; if either is
            // null nothing is changed.
            var (replaced, replaceChange) = DrawingState.PreparePhotometryReplace(
                file.TargetProduct.Value, file.TargetPhotometryId.Value, files);
            if (replaced == null || replaceChange == null) return;

            // Rebuild the scratch from the freshly-replaced definition.
            productDefinition = replaced;
            // The lists are built before being assigned, so they always match the replaced
            // definition.
            var freshLuminaires = productDefinition.GetProperties<BaseLuminaire>().Where(p => p != null).ToList();
            var freshPhotos = productDefinition.GetProperties<BasePhotometricData>().Where(p => p != null).ToList();
            RefreshSourceProperties(productDefinition);
            luminaireList = freshLuminaires;
            photoDataList = freshPhotos;

            // Reconcile _scratchInserts to the new Ids: drop the old, add the new. Track every
            // change onto one EntityChange so a single CommitChange publishes one notification.
            var freshInserts = new Dictionary<Guid, BlockInsert>();
            // Fresh inserts are built from each item's coloured block copy and stored transform.
            foreach (var light in luminaireList) {
                freshInserts[light.Id] = new BlockInsert(light.Id, DrawingState.DrawingId) {
                    BlockDefinition = light.LuminaireBlock.ColorCopy(light.LuminaireColor),
                    Basepoint = light.Transform.Basepoint,
                    OrientationMatrix = light.Transform.Rotation,
                };
            }
            foreach (var photo in photoDataList) {
                freshInserts[photo.Id] = new BlockInsert(photo.Id, DrawingState.DrawingId) {
                    BlockDefinition = photo.LuminousBlock?.ColorCopy(SymbolFactory.PhotometryShapeColor),
                    Basepoint = photo.Transform.Basepoint,
                    OrientationMatrix = photo.Transform.Rotation,
                };
            }
            // Inserts whose Id left the definition are removed from the scene.
            foreach (var removed in _scratchInserts.Values.ToList()) {
                if (!freshInserts.ContainsKey(removed.Id)) {
                    replaceChange.TrackRemoved(removed);
                }
            }
            // Inserts that still exist are updated in place, so the objects held in
            // _scratchInserts stay the same instances; new Ids are added, and the scratch handler
            // records them in the map on commit.
            foreach (var fresh in freshInserts.Values) {
                if (_scratchInserts.TryGetValue(fresh.Id, out var current)) {
                    current.BlockDefinition = fresh.BlockDefinition;
                    current.Basepoint = fresh.Basepoint;
                    current.OrientationMatrix = fresh.OrientationMatrix;
                    replaceChange.TrackChanged(current);
                }
                else {
                    replaceChange.TrackAdded(fresh);
                }
            }
            // Sub-products go on the same change, so one commit publishes one notification.
            ReconcileScratchSubProducts(replaceChange, replaced);
            if (replaceChange.HasChanges) {
                _scratch.CommitChange(replaceChange);
            }

            PhotometryChanged?.Invoke(this, productDefinition);
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                ScratchData = _scratch
            });
        }

        private void ToggleWebs() {
            // Flipping the flag alone does not redraw; UpdateInserts re-applies the webs to every
            // insert as one undoable change.
            ShowPhotoweb = !ShowPhotoweb;
            UpdateInserts();
        }

        private void OnProductSymbolSelected(Guid productId) {
            // A plain symbol edit leaves configurator mode, drops the original definition and
            // hides the configure panel before loading.
            IsConfiguratorMode = false;
            _originalProductDefinition = null;
            HideConfiguratorProperties();
            OnSymbolSelected(productId);
        }

        private void OnConfigureLuminaireSelected(SymbolDesignerOpenRequest request) {
            // Configurator mode is set before loading so OnSymbolSelected initialises and
            // publishes the configurator state.
            IsConfiguratorMode = true;
            _originalProductDefinition = _data.GetEntity<BaseProductDefinition>(request.ProductId);
            OnSymbolSelected(request.ProductId);
        }

        private void OnSymbolSelected(Guid guid) {
            // Listeners hear of the switch before any state is replaced.
            SymbolChanged?.Invoke(this, EventArgs.Empty);
            // Detached first because the current scratch store is about to be abandoned for a new
            // one.
            _scratch.OnEntityChange -= OnScratchEntityChange;
            _scratchInserts.Clear();
            _sourceProperties.Clear();
            // Read from the project, not from a scratch copy; a missing product yields a null
            // definition and empty lists.
            productDefinition = _data.GetEntity<BaseProductDefinition>(guid);
            luminaireList = productDefinition?.GetProperties<BaseLuminaire>().Where(p => p != null).ToList() ?? [];
            photoDataList = productDefinition?.GetProperties<BasePhotometricData>().Where(p => p != null).ToList() ?? [];
            RefreshSourceProperties(productDefinition);
            LuminaireShapeTransformVMs.Clear();
            PhotoDataShapeTransformVMs.Clear();
            foreach (var luminaire in luminaireList) {
                LuminaireShapeTransformVMs.Add(new ShapeTransformInputViewModel(luminaire.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(luminaire);
            }

            foreach (var photoData in photoDataList) {
                PhotoDataShapeTransformVMs.Add(new ShapeTransformInputViewModel(photoData.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(photoData);
            }

            // Built without hidden ids, since the scratch scene is not yet populated.
            SymbolTreeVM.Build(productDefinition);

            // Getting IES files
            var ies = photoDataList.Where(ies => ies is IesPhotometricData && ies.CanCalculate).Cast<IesPhotometricData>().ToList();
            // Distinct file names of calculable IES items; exactly one enables the detail panel
            // with that name, while zero or several show "Product Search" instead. Two items
            // sharing one file count as one.
            var iesFiles = ies.Select(pd => pd.IesFile?.Name + pd.IesFile?.Extension).Distinct().ToList();
            if (iesFiles.Count == 1) {
                IESFileName = iesFiles[0]!;
                ShowPhotometryDetailPanel = true;
            }
            else {
                IESFileName = "Product Search";
                ShowPhotometryDetailPanel = false;
            }
            PhotometryChanged?.Invoke(this, productDefinition);

            // Without an active view (and outside a product search round trip) there is
            // no scene to rebuild; OnNavigatedTo picks it up again.
            if (!_isViewActive && !_suspendedForProductSearch) return;

            // Fresh scratch per selection: allocate a new InMemory, give it a new drawing
            // state and seed the origin marker.
            _scratch = new InMemory();
            // A new store needs the handler again and a drawing state built over it, which
            // replaces the base's current one.
            _scratch.OnEntityChange += OnScratchEntityChange;
            var meState = new DisplayDrawingState(_scratch, Guid.NewGuid(), new SymbolDesignerCommandProvider(FeatureFlags.Debug), new[] { typeof(BlockInsert) });
            SwapDrawingState(meState);
            // The origin marker is added before the definition, so the first scene already
            // contains it.
            AddOriginMarker();

            // Seed the scratch with the product definition.
            if (productDefinition != null) {
                // The definition itself becomes a scratch entity, so later lookups by its Id in
                // the scratch store find it.
                var initChange = new EntityChange {
                    Label = "Symbol Designer Session Init",
                    IsUndoable = false,
                    ApplyChangeWatchers = false
                };
                initChange.TrackAdded(productDefinition);
                _scratch.CommitChange(initChange);
            }

            // Inserts and sub-products are added after the definition they belong to.
            HydrateScratchFromProperties();
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                ScratchData = _scratch
            });

            if (IsConfiguratorMode) {
                // Configurator values are derived only after hydration, since they read insert
                // positions from the scratch scene.
                InitializeConfiguratorState();
                PublishConfiguratorProperties();
                SyncFixedSnapPoints();
            }

            // Centre the view on the seeded insert geometry after the next redraw.
            PendingZoomAllAfterRedraw = true;
        }

        private void OnDrawingCommandChangedForConfigurator(DrawingCommand command)
        {
            // Only undo and redo matter, and only in configurator mode.
            if (!IsConfiguratorMode || command.Id is not ("undo" or "redo"))
            {
                return;
            }

            // Refresh the configurator only when the history step has something to replay.
            _refreshConfiguratorAfterHistoryChange = command.Id == "undo"
                ? _scratch.PreviewUndo().Count > 0
                : _scratch.PreviewRedo().Count > 0;
        }

        private void InitializeConfiguratorState()
        {
            // Nothing to derive without a definition; the current values stay as they are.
            if (productDefinition == null)
            {
                return;
            }

            // All setter calls below only store values; nothing is recomposed while this flag is
            // set, including on the early return.
            _suspendConfiguratorAutoApply = true;
            try
            {
                SelectedPreset = null;
                // Heads are sub-products whose name starts with "Head ", ordered by name without
                // regard to case.
                var headSubProducts = _scratch.GetEntityType<SubProduct>()
                    .Where(s => s.Name.StartsWith("Head ", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The reference luminaire is the first VisualLuminaire whose parent is one of the
                // heads.
                var xlumNode = productDefinition.GetProperties<VisualLuminaire>().FirstOrDefault(l =>
                    l.ParentPropertyId.HasValue &&
                    headSubProducts.Any(h => h.Id == l.ParentPropertyId.Value));
                _hasHeads = headSubProducts.Count > 0;

                if (xlumNode != null)
                {
                    // The insert's current position is preferred over the stored transform, so
                    // values follow moves made on the canvas.
                    var currentBasepoint = _scratch.GetEntity<BlockInsert>(xlumNode.Id)?.Basepoint ?? xlumNode.Transform.Basepoint;
                    PoleHeight = currentBasepoint.Z;
                    // Example: basepoint (3, 4, 9) with luminaire length 2 gives a horizontal
                    // distance of 5, arm length 5 - 1 = 4 and pole height 9; a negative result is
                    // clamped to 0.
                    var horizontalDistance = Math.Sqrt((currentBasepoint.X * currentBasepoint.X) + (currentBasepoint.Y * currentBasepoint.Y));
                    ArmLength = Math.Max(0, horizontalDistance - (xlumNode.LuminaireLength / 2.0));

                    // The pole counts as shown only when a sub-product named "Pole" exists and its
                    // luminaire still has an insert in the scratch scene.
                    var poleSub = _scratch.GetEntityType<SubProduct>().FirstOrDefault(s =>
                        string.Equals(s.Name, "Pole", StringComparison.OrdinalIgnoreCase));
                    var poleXlum = poleSub == null
                        ? null
                        : productDefinition.GetProperties<BaseLuminaire>().FirstOrDefault(l => l.ParentPropertyId == poleSub.Id);
                    ShowPole = poleXlum != null && _scratch.GetEntity<BlockInsert>(poleXlum.Id) != null;
                    return;
                }

                // Without a head luminaire, defaults depend on the project length unit; no
                // settings entity counts as meters.
                var settings = _data.GetEntityType<ProjectSettings>().FirstOrDefault();
                var currentLengthUnit = settings?.LengthUnit ?? Units.LengthUnit.Meters;
                if (currentLengthUnit == Units.LengthUnit.Imperial)
                {
                    // Imperial defaults pass 4 and 1 through Units.ReadValue; other units use 10
                    // and 2 as given.
                    PoleHeight = Units.ReadValue(4, Units.UnitKind.Length);
                    ArmLength = Units.ReadValue(1, Units.UnitKind.Length);
                }
                else
                {
                    PoleHeight = 10;
                    ArmLength = 2;
                }

                ShowPole = true;
            }
            finally
            {
                _suspendConfiguratorAutoApply = false;
            }
        }

        private void PublishConfiguratorProperties()
        {
            if (!IsConfiguratorMode)
            {
                return;
            }

            // The properties object is created once and reused for later publications.
            if (_configureLuminaireProps == null)
            {
                _configureLuminaireProps = CreateConfiguratorProperties();
            }

            // Values are copied into the props with sync suspended, so the writes do not come back
            // through OnConfiguratorPropertiesChanged.
            _suspendConfiguratorPropertySync = true;
            try
            {
                _configureLuminaireProps.SelectedPreset = SelectedPreset;
                _configureLuminaireProps.ArmLengthRaw = ArmLength;
                _configureLuminaireProps.ShowPole = ShowPole;
                _configureLuminaireProps.PoleHeightRaw = PoleHeight;
                _configureLuminaireProps.HasHeads = _hasHeads;
            }
            finally
            {
                _suspendConfiguratorPropertySync = false;
            }

            // Show and activate the configure panel before publishing the properties.
            if (LeftPanelVM?.Tabs.FirstOrDefault(t => t.NavigationTarget == "ConfigureLuminairePanel") is { } configureTab)
            {
                // The configure tab is made visible and navigated to before listeners receive the
                // properties.
                configureTab.IsVisible = true;
                LeftPanelVM?.NavigateCommand.Execute(configureTab.NavigationTarget);
            }
            _eventAggregator.GetEvent<ConfiguratorModeEvent>().Publish(_configureLuminaireProps);
        }

        private ConfigureLuminaireProps CreateConfiguratorProperties()
        {
            var props = new ConfigureLuminaireProps();
            // Edits made in the panel flow back through this handler.
            props.PropertyChanged += OnConfiguratorPropertiesChanged;
            return props;
        }

        private void HideConfiguratorProperties(bool publishClearEvent = true)
        {
            // Detaching stops an old properties object from driving this view-model after it is
            // dropped.
            if (_configureLuminaireProps != null)
            {
                _configureLuminaireProps.PropertyChanged -= OnConfiguratorPropertiesChanged;
                _configureLuminaireProps = null;
            }

            // Teardown passes false, so closing the session publishes no clear event.
            if (publishClearEvent)
            {
                _eventAggregator.GetEvent<ConfiguratorModeEvent>().Publish(null);
            }

            // Without a configure tab there is no panel to hide.
            if (LeftPanelVM?.Tabs.FirstOrDefault(t => t.NavigationTarget == "ConfigureLuminairePanel") is not { } configureTab)
            {
                return;
            }

            configureTab.IsVisible = false;
            // Falls back to the first visible tab that is not the command-properties tab, which is
            // Components in this layout.
            if (LeftPanelVM?.Tabs.FirstOrDefault(t => t.IsVisible && !t.IsCmdPropsTab) is { } fallbackTab)
            {
                LeftPanelVM?.NavigateCommand.Execute(fallbackTab.NavigationTarget);
            }
        }

        private void OnConfiguratorPropertiesChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignores echoes of values this view-model pushed, and changes arriving after the
            // props were dropped.
            if (_suspendConfiguratorPropertySync || _configureLuminaireProps == null)
            {
                return;
            }

            // All values are copied back with auto-apply suspended, so the setters do not each
            // recompose; one action is chosen below instead.
            _suspendConfiguratorAutoApply = true;
            try
            {
                SelectedPreset = _configureLuminaireProps.SelectedPreset;
                ArmLength = _configureLuminaireProps.ArmLengthRaw;
                ShowPole = _configureLuminaireProps.ShowPole;
                PoleHeight = _configureLuminaireProps.PoleHeightRaw;
            }
            finally
            {
                _suspendConfiguratorAutoApply = false;
            }

            // An empty or null property name, meaning every property changed, is treated as a
            // preset change.
            var isPresetChange = string.IsNullOrEmpty(e.PropertyName);
            // Zoom is queued for a preset change and for ShowPole or PoleHeight; for example
            // "ArmLength" adjusts geometry without reframing, while "PoleHeight" does both.
            var needsZoomAfterGeometryChange = isPresetChange
                || e.PropertyName is nameof(ConfigureLuminaireProps.ShowPole) or nameof(ConfigureLuminaireProps.PoleHeight);
            _queueZoomAfterConfiguratorEntityChange = needsZoomAfterGeometryChange;
            // Only the listed dimension names trigger the in-place adjustment; any other named
            // property applies nothing here.
            var adjustmentChanged = !isPresetChange && e.PropertyName is
                nameof(ConfigureLuminaireProps.ArmLength) or
                nameof(ConfigureLuminaireProps.ArmLengthRaw) or
                nameof(ConfigureLuminaireProps.PoleHeight) or
                nameof(ConfigureLuminaireProps.PoleHeightRaw) or
                nameof(ConfigureLuminaireProps.ShowPole);

            bool applied = isPresetChange ? ApplyConfiguratorPresetIfReady()
                : adjustmentChanged && ApplyInPlaceDimensionAdjustment();
            // If nothing was applied, the queued zoom is dropped so a later unrelated change does
            // not reframe the view.
            if (!applied)
            {
                _queueZoomAfterConfiguratorEntityChange = false;
            }
        }

        private bool ApplyConfiguratorPresetIfReady()
        {
            // Requires configurator mode, auto-apply not suspended, and a definition.
            if (!IsConfiguratorMode || _suspendConfiguratorAutoApply || productDefinition == null)
            {
                return false;
            }

            // Works on the scratch scene's copy of the definition, never on the project's.
            var targetDefinition = _scratch.GetEntity<BaseProductDefinition>(productDefinition.Id);
            if (targetDefinition == null)
            {
                return false;
            }

            var preset = SelectedPreset;
            if (preset == null)
            {
                return false;
            }

            List<BaseProductProperties> recomposed;
            // The preset strategy picks the composer; any other strategy, or an empty result,
            // returns false without touching the scene.
            if (preset.Strategy == LuminairePresetStrategy.Linear)
            {
                recomposed = LuminaireConfigurationComposer.ComposeLinear(
                    targetDefinition,
                    new LuminaireRecomposeSettings {
                        PresetId = preset.Id,
                        ArmLength = ArmLength,
                        PoleHeight = PoleHeight,
                        ShowPole = ShowPole,
                        LengthUnitAbbreviation = GetLengthUnitAbbreviation(),
                    },
                    _originalProductDefinition).ToList();
            }
            else if (preset.Strategy == LuminairePresetStrategy.PoleBased)
            {
                recomposed = LuminaireConfigurationComposer.ComposePoleBased(
                    targetDefinition,
                    new LuminaireRecomposeSettings {
                        PresetId = preset.Id,
                        ArmLength = ArmLength,
                        PoleHeight = PoleHeight,
                        ShowPole = ShowPole,
                        LengthUnitAbbreviation = GetLengthUnitAbbreviation(),
                    },
                    _originalProductDefinition).ToList();
            }
            else
            {
                return false;
            }

            if (recomposed.Count == 0)
            {
                return false;
            }

            // Properties that are not luminaires, photometric data or sub-products are kept; the
            // recomposed parts replace all of those.
            var preserved = targetDefinition.Properties
                .Where(p => p is not BaseLuminaire && p is not BasePhotometricData && p is not SubProduct)
                .ToList();
            preserved.AddRange(recomposed);
            targetDefinition.Properties = preserved;

            // Undoable, so a preset can be reverted through the session history.
            var change = new EntityChange {
                Label = "Configure Luminaire Preset",
                IsUndoable = true,
                ApplyChangeWatchers = false
            };
            change.TrackChanged(targetDefinition);
            // Commits the change and refreshes inserts, panels and tree from the recomposed
            // definition.
            ReloadScratchEntitiesFromCurrentDefinition(change, targetDefinition);

            PhotometryChanged?.Invoke(this, targetDefinition);
            return true;
        }

        private bool ApplyInPlaceDimensionAdjustment()
        {
            // Applies with no preset selected or with a pole-based preset; linear presets are only
            // recomposed.
            if (!IsConfiguratorMode || _suspendConfiguratorAutoApply || productDefinition == null
                || (SelectedPreset != null && SelectedPreset.Strategy != LuminairePresetStrategy.PoleBased))
            {
                return false;
            }

            var targetDefinition = _scratch.GetEntity<BaseProductDefinition>(productDefinition.Id);
            if (targetDefinition == null)
            {
                return false;
            }

            // Parts erased from the scene (a luminaire or photometric item without an insert, or a
            // sub-product absent from the scratch) are first dropped from the definition, so the
            // adjustment cannot bring them back.
            var staleInserts = targetDefinition.Properties
                .Where(p => ((p is BaseLuminaire || p is BasePhotometricData) && !_scratchInserts.ContainsKey(p.Id)) ||
                            (p is SubProduct && _scratch.GetEntity<SubProduct>(p.Id) == null))
                .ToList();
            if (staleInserts.Count > 0)
            {
                targetDefinition.Properties = targetDefinition.Properties.Except(staleInserts).ToList();
            }

            // At least one VisualLuminaire not named "Pole" is needed; a pole-only definition is
            // left unchanged.
            var hasAnyLuminairePart = targetDefinition.GetProperties<VisualLuminaire>()
                .Any(l => !string.Equals(l.Name, "Pole", StringComparison.OrdinalIgnoreCase));
            if (!hasAnyLuminairePart)
            {
                return false;
            }

            // With no preset the arm length is applied.
            var armLengthEnabled = SelectedPreset?.ArmLengthEnabled ?? true;
            LuminaireConfigurationComposer.AdjustExistingGeometry(
                targetDefinition,
                ArmLength,
                PoleHeight,
                ShowPole,
                GetLengthUnitAbbreviation(),
                armLengthEnabled);

            // Undoable, so each dimension edit is one history step.
            var change = new EntityChange {
                Label = "Configure Luminaire Adjustment",
                IsUndoable = true,
                ApplyChangeWatchers = false
            };
            change.TrackChanged(targetDefinition);
            ReloadScratchEntitiesFromCurrentDefinition(change, targetDefinition);

            PhotometryChanged?.Invoke(this, targetDefinition);
            return true;
        }

        /// <summary>
        /// Replace the scratch entity set with the (possibly recomposed) definition's
        /// properties: rebuilds the BlockInserts, tracks removed, changed and added inserts
        /// and sub-products on <paramref name="defChange"/> and commits it in one step, then
        /// reseeds the transform view-models, rebuilds the tree and republishes the session.
        /// </summary>
        private void ReloadScratchEntitiesFromCurrentDefinition(EntityChange defChange, BaseProductDefinition definition)
        {
            // The given definition becomes current and the lists and source map are rebuilt from
            // it before inserts are compared.
            productDefinition = definition;
            luminaireList = productDefinition.GetProperties<BaseLuminaire>().ToList();
            photoDataList = productDefinition.GetProperties<BasePhotometricData>().ToList();
            RefreshSourceProperties(productDefinition);

            var freshInserts = new Dictionary<Guid, BlockInsert>();
            foreach (var light in luminaireList) {
                var color = light.LuminaireColor;
                var freshInsert = new BlockInsert(light.Id, DrawingState.DrawingId) {
                    BlockDefinition = light.LuminaireBlock.ColorCopy(color),
                    Basepoint = light.Transform.Basepoint,
                    OrientationMatrix = light.Transform.Rotation
                };
                // When webs are shown, a Revit luminaire's light-source block is merged into its
                // insert; for photometric items an IES web is added only when the data can be
                // calculated.
                if (ShowPhotoweb && light is RevitLuminaire revitLight && revitLight.RevitLightSourceBlock != null) {
                    var revitWeb = revitLight.RevitLightSourceBlock.ColorCopy(SymbolFactory.RevitLightSourceColor);
                    freshInsert.BlockDefinition = SymbolFactory.AddBlock(freshInsert.BlockDefinition, revitWeb);
                }
                freshInserts[light.Id] = freshInsert;
            }
            foreach (var photoData in photoDataList) {
                var freshInsert = new BlockInsert(photoData.Id, DrawingState.DrawingId) {
                    BlockDefinition = photoData.LuminousBlock?.ColorCopy(SymbolFactory.PhotometryShapeColor),
                    Basepoint = photoData.Transform.Basepoint,
                    OrientationMatrix = photoData.Transform.Rotation
                };
                if (ShowPhotoweb && photoData is IesPhotometricData ies && ies.CanCalculate) {
                    freshInsert.BlockDefinition = SymbolFactory.AddWeb(freshInsert.BlockDefinition, ies.CandelaData);
                }
                freshInserts[photoData.Id] = freshInsert;
            }

            // Inserts whose Id is no longer in the definition are removed; surviving ones are
            // updated in place and new ones added, all on the caller's change.
            foreach (var removed in _scratchInserts.Values.ToList()) {
                if (!freshInserts.ContainsKey(removed.Id)) {
                    defChange.TrackRemoved(removed);
                }
            }
            foreach (var fresh in freshInserts.Values) {
                if (_scratchInserts.TryGetValue(fresh.Id, out var current)) {
                    current.BlockDefinition = fresh.BlockDefinition;
                    current.Basepoint = fresh.Basepoint;
                    current.OrientationMatrix = fresh.OrientationMatrix;
                    defChange.TrackChanged(current);
                }
                else {
                    defChange.TrackAdded(fresh);
                }
            }
            ReconcileScratchSubProducts(defChange, productDefinition);
            // Committed even when only the definition changed; the scratch handler updates the
            // insert map and tree during this call.
            _scratch.CommitChange(defChange);

            // Transform view-models are rebuilt because the recomposed definition may have new
            // Ids.
            LuminaireShapeTransformVMs.Clear();
            PhotoDataShapeTransformVMs.Clear();
            foreach (var luminaire in luminaireList) {
                LuminaireShapeTransformVMs.Add(new ShapeTransformInputViewModel(luminaire.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(luminaire);
            }
            foreach (var photoData in photoDataList) {
                PhotoDataShapeTransformVMs.Add(new ShapeTransformInputViewModel(photoData.Id, _eventAggregator, _logger));
                _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(photoData);
            }

            // Rebuilt after commit so hidden ids reflect the updated scene.
            RebuildTreeFromScratch();
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                ScratchData = _scratch
            });
        }

        /// <summary>
        /// Adds the definition's sub-products and a BlockInsert for every luminaire and
        /// photometric data item to the scratch scene in one EntityChange.
        /// </summary>
        private void HydrateScratchFromProperties() {
            // Not undoable, so seeding a session never shows up as an undo step.
            var hydrateChange = new EntityChange {
                Label = "Symbol Designer Hydrate",
                IsUndoable = false
            };
            // A null definition adds no sub-products.
            foreach (SubProduct subProduct in productDefinition?.GetProperties<SubProduct>() ?? []) {
                hydrateChange.TrackAdded(subProduct);
            }
            foreach (var light in luminaireList) {
                var color = light.LuminaireColor;
                var insert = new BlockInsert(light.Id, DrawingState.DrawingId) {
                    BlockDefinition = light.LuminaireBlock.ColorCopy(color),
                    Basepoint = light.Transform.Basepoint,
                    OrientationMatrix = light.Transform.Rotation
                };
                if (ShowPhotoweb && light is RevitLuminaire revitLight && revitLight.RevitLightSourceBlock != null) {
                    var revitWeb = revitLight.RevitLightSourceBlock.ColorCopy(SymbolFactory.RevitLightSourceColor);
                    insert.BlockDefinition = SymbolFactory.AddBlock(insert.BlockDefinition, revitWeb);
                }
                // The map is filled here before commit; the scratch handler then stores the same
                // instance again.
                _scratchInserts[light.Id] = insert;
                hydrateChange.TrackAdded(insert);
            }
            foreach (var photometryData in photoDataList) {
                var insert = new BlockInsert(photometryData.Id, DrawingState.DrawingId) {
                    BlockDefinition = photometryData.LuminousBlock?.ColorCopy(SymbolFactory.PhotometryShapeColor),
                    Basepoint = photometryData.Transform.Basepoint,
                    OrientationMatrix = photometryData.Transform.Rotation
                };
                if (ShowPhotoweb && photometryData is IesPhotometricData ies && ies.CanCalculate) {
                    insert.BlockDefinition = SymbolFactory.AddWeb(insert.BlockDefinition, ies.CandelaData);
                }
                _scratchInserts[photometryData.Id] = insert;
                hydrateChange.TrackAdded(insert);
            }
            _scratch.CommitChange(hydrateChange);
        }

        /// <summary>
        /// Re-reads the recolored definition from the scratch scene and refreshes the
        /// insert geometry; basepoints and rotations stay as they are.
        /// </summary>
        private void OnSymbolColorChanged(Guid productId) {
            // Reads the recoloured definition from the scratch store; if it is missing, the lists
            // empty and UpdateInserts returns without a change.
            productDefinition = _scratch.GetEntity<BaseProductDefinition>(productId);
            luminaireList = productDefinition?.GetProperties<BaseLuminaire>().Where(p => p != null).ToList() ?? [];
            photoDataList = productDefinition?.GetProperties<BasePhotometricData>().Where(p => p != null).ToList() ?? [];
            RefreshSourceProperties(productDefinition);

            UpdateInserts();
        }

        private void OnShapeTransformUpdate(ShapeTransformInputViewModel model) {
            // Stays null when no item matches the model's Id, in which case nothing is committed.
            BaseProductProperties? updatedSource = null;

            // The model's mode selects which list is searched; the match is by Id.
            if (model.Mode == ShapeTransformMode.Luminaire) {
                foreach (var luminaire in luminaireList) {
                    if (model.Id == luminaire.Id) {
                        if (luminaire is VisualLuminaire visualLuminaire) {
                            visualLuminaire.Shape = model.SelectedShape;
                            visualLuminaire.Transform.Basepoint = new XYZ(model.BasepointX, model.BasepointY, model.BasepointZ);
                            visualLuminaire.Transform.Tilt = model.Tilt;
                            visualLuminaire.Transform.Orientation = model.Orientation;
                            visualLuminaire.Transform.Roll = model.Roll;

                            // Dimensions are stored even when they are zero or negative.
                            visualLuminaire.LuminaireLength = (float)model.Length;
                            visualLuminaire.LuminaireWidth = (float)model.Width;
                            visualLuminaire.LuminaireHeight = (float)model.Height;

                            // A new block is built only when all three dimensions are positive;
                            // e.g. a width of 0 keeps the previous block.
                            if (model.Length > 0 && model.Width > 0 && model.Height > 0) {
                                visualLuminaire.LuminaireBlock = SymbolFactory.CreateSymbol(
                                    visualLuminaire.Id,
                                    model.SelectedShape,
                                    new XYZ(model.Length, model.Width, model.Height),
                                    productDefinition?.LuminaireColor ?? SymbolFactory.LuminaireColor);
                            }

                            // Keeps a pole's sub-product catalog in line with its shape.
                            UpdatePoleSubProductCatalogIfNeeded(visualLuminaire);
                        }
                        else if (luminaire is RevitLuminaire revitLuminaire) {
                            // Revit luminaires take only the pose; their block is not rebuilt from
                            // the panel.
                            revitLuminaire.Transform.Basepoint = new XYZ(model.BasepointX, model.BasepointY, model.BasepointZ);
                            revitLuminaire.Transform.Tilt = model.Tilt;
                            revitLuminaire.Transform.Orientation = model.Orientation;
                            revitLuminaire.Transform.Roll = model.Roll;
                        }
                        SyncScratchPoseFromSource(luminaire);
                        updatedSource = luminaire;
                    }
                }
            }
            else {
                foreach (var photoData in photoDataList) {
                    if (model.Id == photoData.Id) {
                        photoData.Transform.Basepoint = new XYZ(model.BasepointX, model.BasepointY, model.BasepointZ);
                        photoData.Transform.Tilt = model.Tilt;
                        photoData.Transform.Orientation = model.Orientation;
                        photoData.Transform.Roll = model.Roll;

                        // The photometric block uses the item's equivalent luminaire shape and the
                        // photometry colour, again only for positive dimensions.
                        if (model.Length > 0 && model.Width > 0 && model.Height > 0) {
                            photoData.LuminousBlock = SymbolFactory.CreateSymbol(
                                photoData.Id,
                                photoData.EquivalentLuminaireShape,
                                new XYZ(model.Length, model.Width, model.Height),
                                SymbolFactory.PhotometryShapeColor);
                        }
                        // The insert takes the new pose at once; UpdateInserts then records it in
                        // one undoable change.
                        SyncScratchPoseFromSource(photoData);
                        updatedSource = photoData;
                    }
                }
            }

            if (updatedSource != null) {
                UpdateInserts(updatedSource);
            }
        }

        private void UpdatePoleSubProductCatalogIfNeeded(VisualLuminaire visualLuminaire)
        {
            // Only a luminaire named "Pole" whose parent sub-product is in the definition is
            // affected.
            if (productDefinition == null || !string.Equals(visualLuminaire.Name, "Pole", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var poleSub = productDefinition.GetProperties<SubProduct>()
                .FirstOrDefault(sub => sub.Id == visualLuminaire.ParentPropertyId);
            if (poleSub == null)
            {
                return;
            }

            // A cylinder gives "Round Pole"; any other shape gives "Square Pole".
            var profile = visualLuminaire.Shape == ProductShape.Cylinder ? "Round Pole" : "Square Pole";
            poleSub.Catalog = profile;
        }

        private void SyncScratchPoseFromSource(BaseProductProperties source)
        {
            // Items without an insert are skipped; this only moves the insert and records no
            // change itself.
            if (!_scratchInserts.TryGetValue(source.Id, out var insert))
            {
                return;
            }

            if (source is BaseLuminaire luminaire)
            {
                insert.Basepoint = luminaire.Transform.Basepoint;
                insert.OrientationMatrix = luminaire.Transform.Rotation;
                return;
            }

            if (source is BasePhotometricData photometry)
            {
                insert.Basepoint = photometry.Transform.Basepoint;
                insert.OrientationMatrix = photometry.Transform.Rotation;
            }
        }

        internal PhotometryViewModel EnsurePhotometryViewModel() {
            // Created on first use and reused for the rest of the view-model's life.
            return _photometryVm ??= new PhotometryViewModel(_eventAggregator, _data);
        }

        private PhotometryViewModel? _photometryVm;

        /// <summary>
        /// Refresh scratch insert geometry from the light/web symbols and commit it as one
        /// undoable EntityChange. When <paramref name="updatedSource"/> is given, it
        /// replaces its entry in the definition, the definition is tracked as changed, and
        /// a copy of it is republished afterwards.
        /// </summary>
        private void UpdateInserts(BaseProductProperties? updatedSource = null) {
            var definition = productDefinition;
            // Without a definition nothing is committed.
            if (definition == null) return;

            var change = new EntityChange {
                Label = "Symbol Designer Update",
                IsUndoable = true
            };

            if (updatedSource != null) {
                // The updated item replaces its entry by Id; if absent the list is unchanged, but
                // the definition is still tracked as changed.
                int index = definition.Properties.FindIndex(p => p.Id == updatedSource.Id);
                if (index >= 0) {
                    definition.Properties[index] = updatedSource;
                }
                change.TrackChanged(definition);
                RefreshSourceProperties(definition);
            }

            foreach (var luminaire in luminaireList) {
                if (_scratchInserts.TryGetValue(luminaire.Id, out var insert)) {
                    // Every existing insert gets its block rebuilt, with the web merged in when
                    // webs are shown; items without an insert are skipped.
                    insert.BlockDefinition = luminaire.LuminaireBlock.ColorCopy(luminaire.LuminaireColor);
                    if (ShowPhotoweb && luminaire is RevitLuminaire revitLight && revitLight.RevitLightSourceBlock != null) {
                        var revitWeb = revitLight.RevitLightSourceBlock.ColorCopy(SymbolFactory.RevitLightSourceColor);
                        insert.BlockDefinition = SymbolFactory.AddBlock(insert.BlockDefinition, revitWeb);
                    }
                    change.TrackChanged(insert);
                }
            }
            foreach (var photometryData in photoDataList) {
                if (_scratchInserts.TryGetValue(photometryData.Id, out var insert)) {
                    insert.BlockDefinition = photometryData.LuminousBlock;
                    if (ShowPhotoweb && photometryData is IesPhotometricData ies && ies.CanCalculate) {
                        insert.BlockDefinition = SymbolFactory.AddWeb(insert.BlockDefinition, ies.CandelaData);
                    }
                    change.TrackChanged(insert);
                }
            }

            // Sub-products ride on the same change, so the commit is a single notification and a
            // single undo step.
            ReconcileScratchSubProducts(change, definition);
            _scratch.CommitChange(change);

            // Duplicates are published after commit, so panels receive a separate instance rather
            // than the object stored in the definition.
            if (updatedSource != null) {
                if (updatedSource is BaseLuminaire oldLum) {
                    var freshLum = (BaseLuminaire)oldLum.Duplicate(oldLum.Id);
                    _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(freshLum);
                }
                else if (updatedSource is BasePhotometricData oldPhoto) {
                    var freshPhoto = (BasePhotometricData)oldPhoto.Duplicate(oldPhoto.Id);
                    _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(freshPhoto);
                }
            }
        }

        /// <summary>
        /// Scratch entity-change handler: keeps <see cref="_scratchInserts"/> in step with
        /// the scene, republishes moved luminaires and photometric data with the insert's
        /// pose, and rebuilds the tree when geometry or definition structure changes.
        /// </summary>
        private void OnScratchEntityChange(object? sender, DomainData.Project.IEntityChange e) {
            // Despite its name, this flag marks any structural change that needs the definition
            // and tree rebuilt.
            var addedSubProducts = false;
            var removedSubProducts = false;
            // Remember the tree selection by Id so it can be checked after the rebuild.
            var preservedSelectionId = SymbolTreeVM.SelectedNode?.BackingProperty?.Id;

            // Removed first, then Added, then Changed.
            foreach (var removed in e.GetRemoved()) {
                // A removed insert whose Id belongs to a source property still needs a rebuild, so
                // the tree hides that part.
                if (removed is BlockInsert removedInsert) {
                    _scratchInserts.Remove(removedInsert.Id);
                    if (_sourceProperties.ContainsKey(removedInsert.Id)) {
                        addedSubProducts = true;
                    }
                }
                else if (removed is BaseProductDefinition || removed is BaseProductProperties) {
                    removedSubProducts = true;
                }
            }
            foreach (var added in e.GetAdded()) {
                if (added is BlockInsert addedInsert) {
                    // Added inserts are recorded in the map, so inserts created by canvas commands
                    // become part of the session.
                    _scratchInserts[addedInsert.Id] = addedInsert;
                    addedSubProducts = true;
                }
                else if (added is BaseProductDefinition || added is BaseProductProperties) {
                    addedSubProducts = true;
                }
            }
            foreach (var changed in e.GetChanged()) {
                if (changed is BlockInsert changedInsert) {
                    // Changed inserts replace their map entry, so saving later reads this pose.
                    _scratchInserts[changedInsert.Id] = changedInsert;

                    // Republish the source property with the changed insert's pose.
                    if (_sourceProperties.TryGetValue(changedInsert.Id, out var changedSource)) {
                        // The published duplicate carries the insert's pose, so the transform
                        // panel shows canvas moves without the stored source being mutated.
                        if (changedSource is BaseLuminaire bl) {
                            var libLum = (BaseLuminaire)bl.Duplicate(bl.Id);
                            libLum.Transform.Basepoint = changedInsert.Basepoint;
                            libLum.Transform.Rotation = changedInsert.OrientationMatrix;
                            _eventAggregator.GetEvent<LuminaireInputEvent>().Publish(libLum);
                        }
                        else if (changedSource is BasePhotometricData bpd) {
                            var libPhoto = (BasePhotometricData)bpd.Duplicate(bpd.Id);
                            libPhoto.Transform.Basepoint = changedInsert.Basepoint;
                            libPhoto.Transform.Rotation = changedInsert.OrientationMatrix;
                            _eventAggregator.GetEvent<PhotometryInputEvent>().Publish(libPhoto);
                        }
                    }
                }
                else if (changed is BaseProductDefinition || changed is BaseProductProperties) {
                    addedSubProducts = true;
                }
            }

            // Both flags are evaluated; either one triggers a rebuild from the scratch definition.
            if (addedSubProducts | removedSubProducts) {
                RefreshDefinitionFromScratch();
                RebuildTreeFromScratch();

                // If the previously selected node's property left the definition or the scene, the
                // tree selection is cleared and an empty selection is published.
                if (preservedSelectionId is Guid previousId) {
                    if (!_sourceProperties.TryGetValue(previousId, out var preserved) ||
                        !IsPropertyPresentInScratch(preserved)) {
                        SymbolTreeVM.ClearSelection();
                        PublishTreeSelection(null);
                    }
                }
            }

            if (_refreshConfiguratorAfterHistoryChange)
            {
                // Cleared before refreshing, so the publications below cannot run this block
                // again.
                _refreshConfiguratorAfterHistoryChange = false;
                RefreshDefinitionFromScratch();
                InitializeConfiguratorState();
                PublishConfiguratorProperties();
                SyncFixedSnapPoints();
            }

            if (_queueZoomAfterConfiguratorEntityChange)
            {
                // The zoom stays queued until a change actually carries BlockInsert geometry, so a
                // definition-only notification does not use it up.
                var hasGeometryChange = e.GetAdded().Any(change => change is BlockInsert) ||
                                        e.GetChanged().Any(change => change is BlockInsert);
                if (hasGeometryChange)
                {
                    // Frame the new geometry after the next redraw.
                    PendingZoomAllAfterRedraw = true;
                    _queueZoomAfterConfiguratorEntityChange = false;
                }
            }
        }

        private void SaveBackToProject() {
            // Nothing is written when no definition was loaded.
            if (productDefinition == null)
            {
                return;
            }

            // The scratch copy is the source of truth; without one, the lists loaded earlier are
            // used.
            var updatedDef = _scratch.GetEntity<BaseProductDefinition>(productDefinition.Id);
            if (updatedDef != null)
            {
                luminaireList = updatedDef.GetProperties<BaseLuminaire>()
                    .Where(p => p != null)
                    .ToList();
                photoDataList = updatedDef.GetProperties<BasePhotometricData>()
                    .Where(p => p != null)
                    .ToList();
            }
            var updatedSubProducts = (updatedDef ?? productDefinition)
                .GetProperties<SubProduct>()
                .Where(p => p != null)
                .ToList();

            var updatedProperties = new List<BaseProductProperties>();
            var deletedIds = new List<Guid>();
            // An item with an insert gets the insert's pose and is written; one without an insert
            // was erased and is deleted. Example: inserts for L1 only, lists {L1, L2}: L1 updated,
            // L2 deleted.
            foreach (var luminaire in luminaireList) {
                if (_scratchInserts.TryGetValue(luminaire.Id, out var insert)) {
                    luminaire.Transform.Basepoint = insert.Basepoint;
                    luminaire.Transform.Rotation = insert.OrientationMatrix;
                    updatedProperties.Add(luminaire);
                }
                else {
                    deletedIds.Add(luminaire.Id);
                }
            }

            foreach (var photometryData in photoDataList) {
                if (_scratchInserts.TryGetValue(photometryData.Id, out var insert)) {
                    photometryData.Transform.Basepoint = insert.Basepoint;
                    photometryData.Transform.Rotation = insert.OrientationMatrix;
                    updatedProperties.Add(photometryData);
                }
                else {
                    deletedIds.Add(photometryData.Id);
                }
            }

            foreach (var subProduct in updatedSubProducts)
            {
                // Sub-products missing from the scratch scene are deleted; the rest are written as
                // they are.
                if (_scratch.GetEntity<SubProduct>(subProduct.Id) == null)
                {
                    deletedIds.Add(subProduct.Id);
                    continue;
                }

                updatedProperties.Add(subProduct);
            }

            // Configurator mode: luminaires, photometric data and sub-products of the
            // original definition that no longer exist in the scratch definition are deleted.
            // Otherwise only sub-products missing from the scratch definition are deleted.
            if (IsConfiguratorMode && updatedDef != null)
            {
                // Configurator sessions compare against the definition as it was at opening, so
                // parts removed by recomposition are deleted from the project.
                var originalDef = _originalProductDefinition ?? productDefinition;
                var scratchPropIds = updatedDef.Properties.Select(p => p.Id).ToHashSet();

                deletedIds.AddRange(
                    originalDef.Properties
                        .Where(p => (p is BaseLuminaire || p is BasePhotometricData || p is SubProduct) &&
                                    !scratchPropIds.Contains(p.Id))
                        .Select(p => p.Id));
            }
            else
            {
                // Outside the configurator, only sub-products present on the current definition
                // but absent from the scratch list are added as deletions.
                var scratchSubIds = updatedSubProducts
                    .Select(p => p.Id)
                    .ToHashSet();
                deletedIds.AddRange(
                    productDefinition.GetProperties<SubProduct>()
                        .Select(p => p.Id)
                        .Where(id => !scratchSubIds.Contains(id)));
            }

            // The single write to the project; catalog and description come from the scratch
            // definition and are null when it is missing.
            new ProductSchedule(_data).UpdateProductSymbol(
                productDefinition.Id,
                updatedProperties,
                deletedIds,
                updatedDef?.Catalog,
                updatedDef?.Description);
        }

        private void TearDownSession() {
            // No clear event is published during teardown; the props are only detached and the tab
            // hidden.
            HideConfiguratorProperties(publishClearEvent: false);
            // Detaching before Close keeps scratch notifications raised while closing from
            // reaching this view-model.
            _scratch.OnEntityChange -= OnScratchEntityChange;
            DrawingState.Close();
            _eventAggregator.GetEvent<SymbolDesignerSessionClosedEvent>().Publish();

            // Restores the undo toolbar to the project's own history after the session's history
            // goes away.
            var undoItems = _data.PreviewUndo();
            var redoItems = _data.PreviewRedo();
            _eventAggregator.GetEvent<UndoStateEvent>().Publish(new UndoState {
                CanUndo = undoItems.Count > 0,
                CanRedo = redoItems.Count > 0,
                UndoItems = undoItems,
                RedoItems = redoItems
            });

            SymbolTreeVM.SelectionChanged -= OnSymbolTreeSelectionChanged;
            SymbolTreeVM.DeleteSubProductOnlyRequested -= OnDeleteSubProductOnlyRequested;

            // Leaves the view-model subscribed to nothing; OnNavigatedTo subscribes again on the
            // next entry.
            UnsubscribeFromAppEvents();
        }

        private void OnSymbolTreeSelectionChanged(object? sender, SymbolTreeSelectionRequest request)
        {
            PublishTreeSelection(request.Node, request.Mode);
            // Focus moves to the editor only for an actual node, not when the selection is
            // cleared.
            if (request.Node != null)
            {
                RequestFocusAfterTreeSelection();
            }
        }

        /// <summary>
        /// Transfer focus from the tree to the editor after a tree-driven selection,
        /// queued at input priority when a dispatcher is available.
        /// </summary>
        private void RequestFocusAfterTreeSelection()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without an application dispatcher, focus is requested at once instead of being
            // queued.
            if (dispatcher == null) { RequestFocus(); return; }

            dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => RequestFocus()));
        }

        private void OnDeleteSubProductOnlyRequested(object? sender, SymbolTreeNodeViewModel node)
        {
            // Only sub-product nodes qualify; anything else is ignored.
            if (node?.BackingProperty is not SubProduct)
            {
                return;
            }

            // Reuse the standard Erase pipeline.
            _eventAggregator.GetEvent<DrawingCommandEvent>().Publish(new DrawingCommand { Id = "erase" });
        }

        /// <summary>
        /// Publishes the tree-driven selection: SymbolDesignerSessionEvent and
        /// SymbolTreeSelectionChangedEvent are raised, and the canvas selection is reset
        /// to the node's inserts and those of its descendants.
        /// </summary>
        private void PublishTreeSelection(SymbolTreeNodeViewModel? node, SymbolTreeSelectionMode mode = SymbolTreeSelectionMode.WithSubAssemblies)
        {
            // Without a definition there is no product id to publish against.
            if (productDefinition == null)
            {
                return;
            }

            if (node == null)
            {
                // A cleared node drops any pending canvas scope, publishes an empty tree selection
                // and empties the canvas selection.
                _pendingCanvasScopeIds = null;
                _eventAggregator.GetEvent<SymbolTreeSelectionChangedEvent>().Publish(
                    new SymbolTreeSelection(productDefinition.Id, null, []));
                _isSyncingFromTree = true;
                try
                {
                    SelectedEntities.ResetList(new List<Guid>());
                }
                finally
                {
                    _isSyncingFromTree = false;
                }
                return;
            }

            _pendingCanvasScopeIds = null;
            _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                ScratchData = _scratch
            });
            // PropertyEntityOnly selects the node alone; otherwise its descendants are included.
            var aggregatedIds = mode == SymbolTreeSelectionMode.PropertyEntityOnly
                ? Array.Empty<Guid>()
                : SymbolTreeViewModel.GetDescendantIds(node);
            var nodeBackingId = node.BackingProperty?.Id;
            _eventAggregator.GetEvent<SymbolTreeSelectionChangedEvent>().Publish(
                new SymbolTreeSelection(productDefinition.Id, nodeBackingId, aggregatedIds));
            var scopeIds = new List<Guid>();
            if (nodeBackingId.HasValue)
            {
                scopeIds.Add(nodeBackingId.Value);
            }
            scopeIds.AddRange(aggregatedIds);
            // Only ids with an insert can be selected on the canvas; e.g. a sub-product node with
            // luminaires L1 and L2 gives scope [sub, L1, L2] and canvas selection [L1, L2].
            var insertIds = scopeIds.Where(id => _scratchInserts.ContainsKey(id)).ToList();
            // The tree-sync flag keeps OnSelectionApplied from clearing the tree selection that
            // caused this change.
            _isSyncingFromTree = true;
            try
            {
                SelectedEntities.ResetList(insertIds);
            }
            finally
            {
                _isSyncingFromTree = false;
            }
        }

        /// <summary>
        /// Double-clicking a part selects it together with its sibling inserts (those that
        /// share its parent sub-product) and starts a live orient command on the group.
        /// Parts without an insert fall through to the base default.
        /// </summary>
        internal override bool TryEntityDoubleClick(Guid? clickedEntityId = null)
        {
            // Declines while a command runs, without a clicked id, for ids that are not inserts,
            // or when no group resolves, leaving the base default to act.
            if (DrawingState.ActiveCommandName != null
                || !clickedEntityId.HasValue
                || !_scratchInserts.ContainsKey(clickedEntityId.Value)
                || ResolveSiblingInsertSelection(clickedEntityId.Value) is not { Count: > 0 } group)
            {
                return false;
            }

            // Group selection, sub-entity selection cleared, then the orient session opens.
            SelectedEntities.ResetList(group);
            // Sub-entity selection is cleared before the orient command starts on the whole group.
            SetSubEntitySelection(null, Array.Empty<uint>());
            DrawingState.StartCommand("liveorient", null);
            _eventAggregator.GetEvent<SelectionEvent>().Publish(
                new Selection(Array.Empty<Guid>(), false));
            return true;
        }

        /// <summary>
        /// Cycle order for the symbol designer: when the first hit is a luminaire or
        /// photometric data item, a group of its parent (or the product) and its sibling
        /// inserts comes first, followed by each hit on its own.
        /// </summary>
        internal override IReadOnlyList<IReadOnlyList<Guid>> BuildCanvasClickCycleSelections(
            IReadOnlyList<Guid> hitStackGuids)
        {
            // No hits give no cycle entries.
            if (hitStackGuids.Count == 0)
            {
                return Array.Empty<IReadOnlyList<Guid>>();
            }

            var cycle = new List<IReadOnlyList<Guid>>(hitStackGuids.Count + 1);

            // A group is offered only when the first hit is a luminaire or photometric item; its
            // parent, or else the product id, leads the group.
            if (_sourceProperties.TryGetValue(hitStackGuids[0], out var firstSource)
                && (firstSource is BaseLuminaire || firstSource is BasePhotometricData)
                && (firstSource.ParentPropertyId
                    ?? productDefinition?.Id) is Guid parentId)
            {
                // Siblings share the first hit's parent (or also have no parent) and have an
                // insert. Example: hits [L1, P] with L1 and L2 under S give [[S, L1, L2], [L1],
                // [P]].
                var siblings = _sourceProperties.Values
                    .Where(p => p.ParentPropertyId == firstSource.ParentPropertyId)
                    .Select(p => p.Id)
                    .Where(id => _scratchInserts.ContainsKey(id))
                    .Distinct()
                    .ToList();
                var group = new List<Guid> { parentId };
                group.AddRange(siblings);
                if (group.Count > 0)
                {
                    cycle.Add(group);
                }
            }

            // After the optional group, each hit follows as a single-entry selection in hit order.
            foreach (var guid in hitStackGuids)
            {
                cycle.Add(new List<Guid> { guid });
            }

            return cycle;
        }

        /// <summary>
        /// Window selection scope for the symbol designer: a parent whose every child lies
        /// inside the selection is added to it; a parent with children outside the
        /// selection is removed from it.
        /// </summary>
        internal override IEnumerable<Guid> ProcessWindowSelection(IEnumerable<Guid> selectedIds)
        {
            var selection = selectedIds.ToList();
            if (selection.Count == 0)
            {
                // An empty selection is stored as the pending scope and returned as it is.
                return _pendingCanvasScopeIds = selection;
            }

            var collapsed = new HashSet<Guid>();
            var kept = new HashSet<Guid>();

            // The parents to check are those of selected known properties, plus any selected
            // sub-products themselves.
            var parentEntries = selection
                .Where(id => _sourceProperties.ContainsKey(id))
                .Select(id => _sourceProperties[id].ParentPropertyId)
                .Where(pid => pid.HasValue).Select(pid => pid!.Value)
                .Concat(selection.Where(id => _sourceProperties.ContainsKey(id) && _sourceProperties[id] is SubProduct))
                .Distinct();
            foreach (var parentId in parentEntries)
            {
                var limb = _sourceProperties.Values
                    .Where(p => p.ParentPropertyId == parentId)
                    .Select(p => p.Id)
                    .ToList();
                // A parent all of whose children are selected is added; a parent with no children
                // or with an unselected child is removed. Example: S over L1, L2: {L1, L2} becomes
                // {L1, L2, S}, while {S, L1} becomes {L1}.
                if (limb.Count > 0 && limb.All(id => selection.Contains(id)))
                {
                    collapsed.Add(parentId);
                }
                else
                {
                    kept.Add(parentId);
                }
            }

            if (collapsed.Count > 0 || kept.Count > 0)
            {
                var adjusted = new HashSet<Guid>(selection);
                foreach (var parentId in kept)
                {
                    adjusted.Remove(parentId);
                }
                foreach (var parentId in collapsed)
                {
                    adjusted.Add(parentId);
                }
                var adjustedIds = adjusted.ToList();
                // The adjusted set becomes the pending scope, so the tree later shows exactly
                // these ids.
                _pendingCanvasScopeIds = adjustedIds;
                return adjustedIds;
            }

            // With no parents involved, the selection is kept unchanged as the pending scope.
            _pendingCanvasScopeIds = selection;
            return selection;
        }

        /// <summary>
        /// Keeps the applied click-cycle selection as the scope for the next
        /// <see cref="OnSelectionApplied"/>.
        /// </summary>
        internal override void OnCanvasClickCycleSelectionApplied(IReadOnlyList<Guid> selectionIds)
        {
            // Stored so the tree receives the exact group chosen by the click cycle.
            _pendingCanvasScopeIds = selectionIds.ToList();
        }

        /// <summary>
        /// The inserts sharing the clicked insert's parent sub-product; the clicked insert
        /// alone when it has no known source or no parent.
        /// </summary>
        private List<Guid> ResolveSiblingInsertSelection(Guid clickedInsertId)
        {
            // An unknown insert or one without a parent selects only itself.
            if (!_sourceProperties.TryGetValue(clickedInsertId, out var source) || !source.ParentPropertyId.HasValue)
            {
                return [clickedInsertId];
            }

            // Siblings are properties with the same parent that still have an insert; if none
            // qualify, the clicked insert is used alone.
            var siblings = _sourceProperties.Values
                .Where(p => p.ParentPropertyId == source.ParentPropertyId)
                .Select(p => p.Id)
                .Where(id => _scratchInserts.ContainsKey(id))
                .Distinct()
                .ToList();
            if (siblings.Count == 0)
            {
                siblings.Add(clickedInsertId);
            }

            return siblings;
        }

        /// <summary>
        /// The scope set by <see cref="ProcessWindowSelection"/> or a click cycle, consumed
        /// when the resulting selection lands so the tree shows the same ids as the canvas.
        /// Falls back to the canvas selection.
        /// </summary>
        private IReadOnlyList<Guid>? _pendingCanvasScopeIds;

        protected override void OnSelectionApplied()
        {
            // Only canvas-driven selections are mirrored; tree-driven ones set the sync flag and
            // skip this.
            if (!_isSyncingFromTree)
            {
                // The tree's own selection is cleared before it receives the canvas ids as its
                // highlighted set.
                SymbolTreeVM.ClearSelection();
                if (productDefinition != null)
                {
                    _eventAggregator.GetEvent<SymbolDesignerSessionEvent>().Publish(new SymbolDesignerSessionPayload {
                        ScratchData = _scratch
                    });

                    // Canvas selection drives the tree's selected state in reverse.
                    var canvasSelectionIds = (_pendingCanvasScopeIds ?? SelectedEntities.ToList()).Distinct().ToList();
                    _eventAggregator.GetEvent<SymbolTreeSelectionChangedEvent>().Publish(
                        new SymbolTreeSelection(
                            productDefinition.Id,
                            null,
                            canvasSelectionIds));
                }
                // The pending scope is used for one selection only, and is dropped even when no
                // definition is loaded.
                _pendingCanvasScopeIds = null;
            }
        }
    }
}
