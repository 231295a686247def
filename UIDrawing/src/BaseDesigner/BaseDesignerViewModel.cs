/*
 * Abstract base view model for a designer canvas. It sits between a DisplayDrawingState, which
 * runs commands and holds the entities and undo history, and the display layer and app-wide Prism
 * events. Drawing-state events arrive through subscribed handlers. Entity changes are tagged with
 * a session version and queued on an unbounded channel, and one background loop drains that
 * channel into EntityTracking, then sets IsDirty and re-raises the current preview on the UI
 * dispatcher. Keys, clicks, picks, file dialogs and product-search results become DrawingState
 * calls, and command results come back as status, undo, selection and view events on the
 * aggregator. ShouldHandleAppEvents gates most aggregator subscriptions, and virtual hooks let
 * subclasses change selection, command and product handling.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity;
using static DomainData.Entity.RevitProperties.Category;
using DomainData.Project;
using DomainLogic;
using DomainLogic.DesignCommands;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Parsers.Warp;
using DomainLogic.Services;
using Infrastructure.Services;
using Microsoft.Extensions.Logging;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UIDrawing.Controllers;
using UICore;
using static UIDrawing.Controllers.Converters;

namespace UIDrawing.BaseDesigner
{
    public abstract class BaseDesignerViewModel
        : BindableNaviableBase
    {
        /// <summary>
        /// The shared Prism event bus. Nearly every outward notification from this class (status,
        /// undo state, selection, snap settings, coordinates) is published here instead of being
        /// raised as a .NET event.
        /// </summary>
        private protected readonly IEventAggregator _eventAggregator;
        private protected readonly ILogger _logger;
        private protected readonly IRegion _mainRegion;
        private protected readonly IUiDispatcher _uiDispatcher;
        /// <summary>
        /// Queue between the many threads that report entity changes and the single
        /// ProcessEntityChangesAsync loop, matching SingleReader = true and SingleWriter = false.
        /// Each item carries the _drawingStateVersion read when it was queued, so the reader can
        /// drop changes that belong to a drawing state that has since been swapped out.
        /// </summary>
        private protected readonly Channel<(int Version, IEntityChange Change)> _entityChangeChannel;
        private protected bool _isDisposed;
        /// <summary>
        /// Session counter for the current DrawingState. SwapDrawingState raises it with
        /// Interlocked, and both sides of the channel read it with Volatile. For example, a change
        /// queued at version 3 that is read after a swap to version 4 fails the equality check and
        /// is skipped.
        /// </summary>
        private int _drawingStateVersion;

        /// <summary>
        /// Maps drawing entities to display entities and owns the DisplaySettings that regeneration
        /// uses. SwapDrawingState replaces it with a new instance that shares the same two id maps,
        /// and it copies background colour and gamma into the new settings again.
        /// </summary>
        internal DisplayEntityTracking EntityTracking;
        internal DisplayDrawingState DrawingState;
        /// <summary>
        /// Camera snapshot in model coordinates, rebuilt each time CurrentCamera is set to a
        /// non-null value. Every RawPickData built for previews and point picks carries it, so
        /// drawing commands see the view that was current at the last camera assignment.
        /// </summary>
        internal DisplayState LastDisplayState = new();

        private readonly IDialogService _dialogService;


        private DynamicCamera _currentCamera;

        /// <summary>
        /// Display ids reported under the cursor by the most recent GetPreviewEntities call.
        /// GetGuidsUnderCursor converts them to entity ids for the next preview or point pick, so a
        /// pick uses the hover result from the preview that came before it.
        /// </summary>
        private List<uint> _entityIdsUnderCursor;
        /// <summary>
        /// Display-id maps for committed entities and for preview entities. They are kept apart so
        /// that preview ids can be restarted with ResetSeed at the end of each command without
        /// disturbing the ids of real entities.
        /// </summary>
        private protected readonly IDisplayIdMap _idMap = new DisplayIdMap();
        private protected readonly IDisplayIdMap _previewIdMap = new DisplayIdMap();
        /// <summary>
        /// Null unless the user has drilled into an insert. SetSubEntitySelection sets it, and it
        /// is passed along with the selected ids whenever selection is resolved.
        /// </summary>
        private SubEntitySelection _subEntitySelection;

        private RangeObservableCollection<Guid> _selectedEntities = new();
        private GridLength _rightPanelWidth;
        private GridLength _leftPanelWidth;
        private XYZ _mouseCoords;
        /// <summary>
        /// The next five fields support the hold-to-toggle snapping in OnKeyDown and OnKeyUp. The
        /// two flags record that Shift or Ctrl changed snapping, and the three "before" fields hold
        /// the values to put back on key-up.
        /// </summary>
        private bool _tempShiftSnap;
        private bool _tempCtrlSnap;
        private bool? _beforeOtho;
        private bool? _beforeAllSnap;
        private bool _beforeIncrement;
        /// <summary>
        /// Incremented on each snap publish in UpdateSnapSettings and set back to zero once it
        /// passes 50.
        /// </summary>
        private int _counter;
        private bool _isDirty;
        private bool _pendingZoomAllAfterRedraw;
        /// <summary>
        /// The workplane from the most recent project entity change that added or changed one.
        /// OnViewChange uses it to place the camera focus plane when automatic placement is turned
        /// off.
        /// </summary>
        private Workplane _lastWorkplane;
        /// <summary>
        /// The preview display list from the last PreviewStarted event. The entity-change loop
        /// re-raises it after each processed change, and it is cleared when a command ends, when a
        /// drawing state is swapped, and when a preview event arrives with no entities.
        /// </summary>
        private DisplayList _currentPreview;
        /// <summary>
        /// When false, the Selection event that ApplyCommandSelectionFilter publishes carries false
        /// for its activate flag. OnSelectionChanged clears it for the length of a programmatic
        /// selection and sets it back afterwards.
        /// </summary>
        private bool _activateProperties = true;

        /// <summary>
        /// Events for the hosting view. Being internal, they can only be subscribed from this
        /// assembly. They carry display-level notifications that the view model cannot act on
        /// itself, such as camera and theme changes, preview lists, debug operations and a full
        /// resync request.
        /// </summary>
        internal event EventHandler FocusRequestedEvent;
        internal event EventHandler<DisplayState> ViewChangedEvent;
        internal event EventHandler<byte[]> ThemeChangedEvent;
        internal event EventHandler<DisplayList> PreviewUpdatedEvent;
        internal event EventHandler UpdateSelectionEvent;
        internal event EventHandler<UICore.Events.DisplayDebugOp> DisplayDebugOpEvent;
        internal event EventHandler<UICore.Events.MiniMapSettings> MiniMapChangedEvent;
        internal event EventHandler DrawingResetEvent;

        protected BaseDesignerViewModel(
            IRegionManager regionManager,
            DisplayDrawingState state,
            IEventAggregator eventAggregator,
            UserAppSettings settings,
            IDialogService dialogService,
            ILogger logger,
            IUiDispatcher uiDispatcher = null)
            : base(regionManager)
        {
            _eventAggregator = eventAggregator;
            _logger = logger;
            _mainRegion = regionManager.Regions["Main"];
            AppSettings = settings;
            BackgroundColor = UserAppSettings.GetBackgroundColor(settings.ThemeIsDark);
            _dialogService = dialogService;
            DrawingState = state;
            // Callers may pass their own dispatcher; otherwise the WPF dispatcher wrapper is used.
            // CommandEnded marshalling relies on it.
            _uiDispatcher = uiDispatcher ?? new WpfUiDispatcher();
            LogVMCreation();
            _entityChangeChannel = Channel.CreateUnbounded<(int Version, IEntityChange Change)>(
                new UnboundedChannelOptions
                {
                    SingleReader = true,
                    SingleWriter = false
                });
            // Started without being awaited, so the reader runs for the lifetime of the view
            // model. It ends when OnApplication_Exit cancels the token or completes the writer.
            ProcessEntityChangesAsync(_cancellationTokenSource.Token);
            // The widths are written to the backing fields so the constructor does not call
            // SaveSettings. Star units make the stored numbers relative weights rather than
            // pixels.
            _rightPanelWidth = new GridLength(settings.RightPanelWidth, GridUnitType.Star);
            _leftPanelWidth = new GridLength(settings.LeftPanelWidth, GridUnitType.Star);
            SubscribeToDrawingStateEvents();
            SubscribeToAppEvents();
            // Every add, clear or reset of the selection passes through ResolveSelection and the
            // command filter via this handler, including changes this class makes itself.
            SelectedEntities.CollectionChanged += SelectedEntities_CollectionChanged;
            // Progress<T> posts ProgressChanged to the synchronization context that is current
            // when it is constructed, so progress reports from EntityTracking become status events
            // on that context.
            var progress = new Progress<ProgressData>();
            progress.ProgressChanged += Progress_ProgressChanged;
            EntityTracking = new DisplayEntityTracking(_idMap, _previewIdMap, progress);
            EntityTracking.DisplaySettings.BackgroundColor = BackgroundColor;
            EntityTracking.DisplaySettings.RenderGamma = settings.RenderGamma;
            // Publishes the initial snap state so snap toolbars match DrawingState.ObjectSnap as
            // soon as the view model exists.
            UpdateSnapSettings();
        }

        /// <summary>
        /// Used as the filter for most aggregator subscriptions. While it returns false, this
        /// instance ignores commands, view changes, selection filters and similar shared events.
        /// Theme and window-state events are delivered regardless of it.
        /// </summary>
        public abstract bool ShouldHandleAppEvents { get; }
        private protected abstract void LogVMCreation();

        public virtual BoundingBox DrawingExtents => DrawingState.GetDrawingBounds();

        public InputMode InputMode => DrawingState?.InputMode ?? InputMode.NoCommand;

        /// <summary>
        /// Starts from an empty box and grows it with the drawing bounds and then the preview
        /// bounds, so the result covers both even when no preview exists.
        /// </summary>
        public BoundingBox DrawingAndPreviewExtents
        {
            get
            {
                var extent = new BoundingBox();
                extent.Add(DrawingState.GetDrawingBounds());
                extent.Add(DrawingState.GetPreviewBounds());
                return extent;
            }
        }

        public UserAppSettings AppSettings { get; protected set; }
        public byte[] BackgroundColor { get; protected set; }
        /// <summary>
        /// Setting this true asks the view to redraw. It is set after processed entity changes,
        /// regeneration, selection changes, restore from minimized and navigation.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            set => SetProperty(ref _isDirty, value);
        }
        public bool PendingZoomAllAfterRedraw
        {
            get { return _pendingZoomAllAfterRedraw; }
            set => SetProperty(ref _pendingZoomAllAfterRedraw, value);
        }
        public DisplayMode CurrentDisplayMode { get; protected set; }
        public RangeObservableCollection<Guid> SelectedEntities
        {
            get => _selectedEntities;
            set => SetProperty(ref _selectedEntities, value);
        }
        /// <summary>
        /// Both width setters call SaveSettings, which copies both current widths into AppSettings,
        /// so a splitter drag is stored right away.
        /// </summary>
        public GridLength RightPanelWidth
        {
            get { return _rightPanelWidth; }
            set
            {
                SetProperty(ref _rightPanelWidth, value);
                SaveSettings();
            }
        }
        public GridLength LeftPanelWidth
        {
            get { return _leftPanelWidth; }
            set
            {
                SetProperty(ref _leftPanelWidth, value);
                SaveSettings();
            }
        }
        /// <summary>
        /// Publishes the cursor position with null pick data. DrawingState_CommandSnappedToPoint
        /// publishes through the same event with the full PickPointData, so subscribers can tell a
        /// free cursor from a snapped point.
        /// </summary>
        public XYZ MouseCoordinates
        {
            get => _mouseCoords;
            set
            {
                SetProperty(ref _mouseCoords, value);
                _eventAggregator.GetEvent<UICore.Events.CoordinatesEvent>().Publish(new UICore.Events.CursorCoordinates(_mouseCoords, null));
            }
        }

        /// <summary>
        /// Setting null keeps the previous LastDisplayState instead of clearing it, so picks made
        /// afterwards still carry the last known view.
        /// </summary>
        internal DynamicCamera CurrentCamera
        {
            get { return _currentCamera; }
            set
            {
                _currentCamera = value;
                if (value != null)
                {
                    LastDisplayState = new DomainData.Display.DisplayState
                    {
                        CameraDirection = UIDrawing.Controllers.Converters.DisplayToXYZ(value.Camera.ViewDirection),
                        CameraPosition = UIDrawing.Controllers.Converters.DisplayToXYZ(value.Camera.Origin),
                        CameraUp = UIDrawing.Controllers.Converters.DisplayToXYZ(value.Camera.UpDirection),
                        WorkplanePoint = UIDrawing.Controllers.Converters.DisplayToXYZ(value.FocusPoint),
                        WorkplaneNormal = UIDrawing.Controllers.Converters.DisplayToXYZ(value.FocusPlaneNormal),
                        ViewBounds = value.DrawingBounds,
                        IsPerspective = value.InPerspective,
                        IsRCP = value.InRCP
                    };
                }
            }
        }
        /// <summary>
        /// Declared here but initialised before the constructor body runs, which is why the
        /// constructor can use its Token. OnApplication_Exit cancels and then disposes it.
        /// </summary>
        private protected readonly CancellationTokenSource _cancellationTokenSource = new();
        public UIToolbars.PanelHost.LeftPanelHostViewModel LeftPanelVM { get; protected set; }
        public UIToolbars.PanelHost.RightPanelHostViewModel RightPanelVM { get; protected set; }
        /// <summary>
        /// These track whether a modifier is already held. OnKeyDown applies a temporary snap
        /// override only on the first key-down of a press, so auto-repeat does not toggle it back
        /// and forth.
        /// </summary>
        public bool ShiftIsPressed { get; set; }
        public bool CtrlIsPressed { get; set; }
        public bool AltIsPressed { get; set; }

        internal virtual bool SupportsFocusMode => true;

        private void RaiseViewChanged(DisplayState change)
        {
            ViewChangedEvent?.Invoke(this, change);
        }

        private void RaiseThemeChanged(byte[] backgroundColor)
        {
            ThemeChangedEvent?.Invoke(this, backgroundColor);
        }

        private void RaisePreviewUpdated(DisplayList preview)
        {
            PreviewUpdatedEvent?.Invoke(this, preview);
        }

        protected void RequestFocus()
        {
            FocusRequestedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles a failure raised from the display layer. It publishes an error status, logs the
        /// exception under the active command's name, cancels the command and runs a full
        /// regeneration. The call uses a new DisplaySettings rather than
        /// EntityTracking.DisplaySettings, which selects the overload that rebuilds every entity.
        /// </summary>
        internal async Task HandleDisplayExpception(Exception exception)
        {
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(
                new UICore.Events.DrawingCommandStatus
                {
                    Message = "Display error check logs",
                    Level = UICore.Events.StatusLevel.Error,
                    Complete = true
                });
            _logger.LogError(exception, DrawingState.ActiveCommandName);
            DrawingState.CancelCommand();
            await RegenerateDisplayAsync(new DisplaySettings());
        }

        /// <summary>
        /// The single reader of the entity-change channel. Each item runs in its own try block, so
        /// a failing change is logged and the loop moves on. Cancellation ends the loop through the
        /// outer catch, and completing the writer ends ReadAllAsync normally.
        /// </summary>
        private async Task ProcessEntityChangesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var item in _entityChangeChannel.Reader.ReadAllAsync(cancellationToken))
                {
                    try
                    {
                        // Drops changes queued for a drawing state that has since been swapped.
                        // Applying them would add entities from the old project to the new
                        // EntityTracking.
                        if (item.Version != Volatile.Read(ref _drawingStateVersion))
                        {
                            _logger.LogInformation("Entity Change Skipped (stale session) {Name} v{Version}",
                                item.Change.Label, item.Version);
                            continue;
                        }

                        IEntityChange change = item.Change;
                        // Worker thread: all entity/display-entity math must not touch presentation threads.
                        _logger.LogInformation("Entity Change Processing {Name}: Added {Adds} Removed {Deletes} Updated {Updates}",
                            change.Label,
                            change.GetAdded().Count,
                            change.GetRemoved().Count,
                            change.GetChanged().Count);
                        // The next change is not read until this and the dispatcher call below
                        // finish, so changes reach EntityTracking one at a time and in queue
                        // order.
                        await EntityTracking.AddChanges(change);

                        // Post mutable-field updates to the UI thread.
                        if (Application.Current != null)
                        {
                            // The dispatcher call is awaited so IsDirty and the preview refresh
                            // for one change happen before the next change is applied. Without an
                            // Application, as in a non-WPF host, the change is applied but nothing
                            // is marked for redraw.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                IsDirty = true;
                                if (_currentPreview != null)
                                {
                                    RaisePreviewUpdated(_currentPreview);
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing entity change {Label}", item.Change?.Label);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Entity change processing cancelled");
            }
        }

        /// <summary>
        /// This overload only copies Mode and RenderStyle into the shared DisplaySettings, and only
        /// when the state supplies a value that differs from the current one. A state with both
        /// values null leaves the settings untouched. It does not rebuild display entities itself.
        /// </summary>
        private async Task RegenerateDisplayAsync(DisplayState displayChange)
        {
            DisplaySettings settings = EntityTracking.DisplaySettings;

            if (displayChange.Mode is not null && settings.Mode != displayChange.Mode.Value)
            {
                settings.Mode = displayChange.Mode.Value;
            }
            if (displayChange.RenderStyle is not null && settings.RenderStyle != displayChange.RenderStyle.Value)
            {
                settings.RenderStyle = displayChange.RenderStyle.Value;
            }
        }

        /// <summary>
        /// Full rebuild. The entity list is read on the calling thread, and RegenDisplayEntities
        /// runs on the thread pool so the UI stays responsive. IsDirty is set after the await, back
        /// on the caller's context, and the elapsed time is logged at debug level.
        /// </summary>
        private async Task RegenerateDisplayAsync(DisplaySettings settings)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            var allEnts = DrawingState.GetDrawingEntities();
            _logger.LogDebug("Drawing Entity Count {Count}", allEnts.Count());
            await Task.Run(() => EntityTracking.RegenDisplayEntities(settings, allEnts));
            IsDirty = true;
            stopWatch.Stop();
            _logger.LogDebug("Entity regen time {Ms}", stopWatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Virtual so subclasses can add handlers. The list must stay in step with
        /// UnsubscribeFromDrawingStateEvents, or a swapped-out state would keep calling into this
        /// view model.
        /// </summary>
        private protected virtual void SubscribeToDrawingStateEvents()
        {
            DrawingState.OnCommandEnded += DrawingState_CommandEnded;
            DrawingState.OnCommandStatusChanged += DrawingState_CommandStatusChanged;
            DrawingState.OnProjectEntityChange += DrawingState_ProjectEntityChange;
            DrawingState.OnDisplayVisibilityChanged += DrawingState_EntityChange;
            DrawingState.OnCommandSnappedToPoint += DrawingState_CommandSnappedToPoint;
            DrawingState.OnDisplaySettingsChanged += DrawingState_DisplaySettingsChanged;
            DrawingState.OnCommandFileInput += DrawingState_CommandFileInput;
            DrawingState.OnPreviewStarted += DrawingState_PreviewStarted;
            DrawingState.OnProjectReset += DrawingState_ProjectReset;
        }

        /// <summary>
        /// The null check makes this callable before any state has been assigned.
        /// </summary>
        private protected virtual void UnsubscribeFromDrawingStateEvents()
        {
            if (DrawingState is null)
            {
                return;
            }

            DrawingState.OnCommandEnded -= DrawingState_CommandEnded;
            DrawingState.OnCommandStatusChanged -= DrawingState_CommandStatusChanged;
            DrawingState.OnProjectEntityChange -= DrawingState_ProjectEntityChange;
            DrawingState.OnDisplayVisibilityChanged -= DrawingState_EntityChange;
            DrawingState.OnCommandSnappedToPoint -= DrawingState_CommandSnappedToPoint;
            DrawingState.OnDisplaySettingsChanged -= DrawingState_DisplaySettingsChanged;
            DrawingState.OnCommandFileInput -= DrawingState_CommandFileInput;
            DrawingState.OnPreviewStarted -= DrawingState_PreviewStarted;
            DrawingState.OnProjectReset -= DrawingState_ProjectReset;
        }

        /// <summary>
        /// Replaces the drawing state in a set order. The old command is cancelled in a try because
        /// failure there must not stop the swap. Handlers are removed before Close, so events
        /// raised while closing do not reach this view model. The version is raised before the new
        /// state is subscribed, so only its changes pass the reader's check.
        /// </summary>
        internal void SwapDrawingState(DisplayDrawingState newState)
        {
            if (DrawingState is not null)
            {
                try { DrawingState.CancelCommand(); }
                catch { /* best effort */ }
                UnsubscribeFromDrawingStateEvents();
                DrawingState.Close();
            }

            Interlocked.Increment(ref _drawingStateVersion);

            DrawingState = newState;
            SubscribeToDrawingStateEvents();
            // The new tracking reuses the existing id maps but is created without a progress
            // reporter, unlike the one made in the constructor.
            EntityTracking = new DisplayEntityTracking(_idMap, _previewIdMap);
            EntityTracking.DisplaySettings.BackgroundColor = BackgroundColor;
            EntityTracking.DisplaySettings.RenderGamma = AppSettings.RenderGamma;
            _currentPreview = null;
        }

        /// <summary>
        /// DrawingState can end a command on a worker thread. Off the UI thread the handler is
        /// posted with BeginInvoke and this method returns at once; on the UI thread it runs
        /// inline.
        /// </summary>
        private void DrawingState_CommandEnded(object sender, DesignerCommandResult e)
        {
            // Marshal to the UI thread before handling the end of the command,
            // so the handler does not race with the display layer.
            if (!_uiDispatcher.CheckAccess())
            {
                _uiDispatcher.BeginInvoke(() => FireAndForgetHandleCommandEnded(sender, e));
                return;
            }

            FireAndForgetHandleCommandEnded(sender, e);
        }

        /// <summary>
        /// async void so it can be posted as a plain action. An exception from
        /// HandleCommandEndedAsync is rethrown on the dispatcher's context rather than returned to
        /// the caller.
        /// </summary>
        private async void FireAndForgetHandleCommandEnded(object sender, DesignerCommandResult e)
        {
            await HandleCommandEndedAsync(sender, e);
        }

        /// <summary>
        /// Runs once per finished command, in this order: log the result (with import details),
        /// mark for redraw on failure, publish undo state, apply the returned selection, apply any
        /// returned view and hidden categories, publish the final status, clear the command line
        /// and reset preview ids.
        /// </summary>
        private async Task HandleCommandEndedAsync(object sender, DesignerCommandResult e)
        {
            _currentPreview = null;
            if (DrawingState is null)
            {
                return;
            }
            if (e.Exception != null)
            {
                _logger.LogError(e.Exception, "Command Ended {Status} {Success}", e.Status, e.Success);
                if (e.Exception is WarpImportException importEx)
                {
                    // One counter is used for all warning keys, and it is set back to zero before
                    // the errors are logged. When it reaches 50, a marker line is written and the
                    // loop over the current key's messages stops.
                    var count = 0;
                    foreach (var warning in importEx.Warnings)
                    {
                        foreach (var msg in warning.Value)
                        {
                            _logger.LogWarning("Import Warning: {Key} {Warning}", warning, msg);
                            count++;
                            if (count >= 50)
                            {
                                _logger.LogWarning("Import Warning: ... more warnings not shown");
                                break;
                            }
                        }
                    }
                    count = 0;
                    foreach (var error in importEx.Errors)
                    {
                        foreach (var msg in error.Value)
                        {
                            _logger.LogError("Import Error: {Key} {Warning}", error, msg);
                            count++;
                            if (count >= 50)
                            {
                                _logger.LogError("Import Error: ... more errors not shown");
                                break;
                            }
                        }
                    }

                    // Only errors raise the dialog; warnings on their own are just logged. The
                    // counts in the dialog add up every message across all keys without the limit
                    // of 50. For example, errors under two keys with 2 and 3 messages show as "5
                    // errors".
                    if (importEx is not null && importEx.Errors.Count > 0)
                    {
                        // Request must be on UI for dialog
                        ThreadHelper.InvokeIfNecessary(() =>
                        {
                            var msg = new System.Text.StringBuilder();
                            msg.AppendLine("Some information may be missing!");
                            msg.AppendLine();
                            if (importEx.Errors.Any())
                            {
                                msg.AppendLine($"   {importEx.Errors.Sum(x => x.Value.Length)} errors");
                            }
                            if (importEx.Warnings.Any())
                            {
                                msg.AppendLine($"   {importEx.Warnings.Sum(x => x.Value.Length)} warnings");
                            }
                            msg.AppendLine();
                            msg.AppendLine("This may be caused by _model edits in Revit.");
                            msg.AppendLine();
                            msg.AppendLine("If you need help please send your file to support.");
                            WarningMsgBox("Import incomplete", msg.ToString());
                        });
                    }

                }
            }
            else
            {
                if (e.Success)
                {
                    _logger.LogInformation("Command Ended {Status} {Success}", e.Status, e.Success);
                }
                else
                {
                    _logger.LogWarning("Command Ended {Status} {Success}", e.Status, e.Success);
                }
            }
            // A failed command, or one that returned no entities, has nothing coming through the
            // entity-change loop that would set IsDirty. It is set here so the canvas still
            // redraws, for example to remove a preview.
            if (!e.Success || e.Entities == null)
            {
                IsDirty = true;
            }

            // Undo availability can change with any command, so it is published after every
            // command ends, whatever the outcome.
            _eventAggregator.GetEvent<UICore.Events.UndoStateEvent>().Publish(new UICore.Events.UndoState
            {
                CanRedo = DrawingState.CanRedo,
                CanUndo = DrawingState.CanUndo,
                RedoItems = DrawingState.RedoList,
                UndoItems = DrawingState.UndoList
            });

            // Both branches change SelectedEntities and so run SelectedEntities_CollectionChanged.
            // A failed command, or one with no selection, ends with an empty selection.
            if (e.Success && e.Selection != null)
            {
                SelectedEntities.ResetList(e.Selection, suppressEventOnDuplicate: true);
            }
            else
            {
                SelectedEntities.Clear();
            }

            // A view returned by the command goes out on the aggregator. Each hidden category id
            // becomes a visibility change with IsVisible false, applied as one undoable batch
            // through OnVisibilityChangedAsync.
            if (e.Success && e.Display != null)
            {
                _eventAggregator.GetEvent<UICore.Events.ViewChangedEvent>().Publish(e.Display);

                var categoryChanges = e.Display.HiddenCategoryIds.Select(category => new UICore.Events.CategoryVisiblityChanged
                {
                    CategoryId = category,
                    IsVisible = false
                });

                if (categoryChanges.Any())
                {
                    await OnVisibilityChangedAsync(categoryChanges.ToArray());
                }
            }

            // Exactly one final status is published. An exception gives an error, a failure with a
            // status text gives a warning, and any other outcome gives a bare Complete with no
            // message. The bare Complete still tells the status bar that the command is finished.
            if (e.Exception != null)
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
                {
                    Message = "Error: " + e.Exception.Message,
                    Level = UICore.Events.StatusLevel.Error,
                    Complete = true,
                    Exception = e.Exception
                });
            }
            else if (!e.Success && !string.IsNullOrEmpty(e.Status))
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
                {
                    Message = e.Status,
                    Level = UICore.Events.StatusLevel.Warning,
                    Complete = true,
                });
            }
            else
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
                {
                    Complete = true,
                });
            }

            _eventAggregator.GetEvent<UICore.Events.DrawingCommandLineEvent>().Publish(new UICore.Events.DrawingCommandLine
            {
                Line = string.Empty
            });

            // Preview display ids restart for the next command. This is safe because
            // _currentPreview was cleared when this method began.
            _previewIdMap.ResetSeed();
        }

        private void DrawingState_CommandFileInput(object sender, InputMode e)
        {
            GetFileInput(e);
        }

        /// <summary>
        /// Passes the full pick data, unlike the MouseCoordinates setter, so listeners can show
        /// what the point snapped to.
        /// </summary>
        private void DrawingState_CommandSnappedToPoint(object sender, PickPointData e)
        {
            _eventAggregator.GetEvent<UICore.Events.CoordinatesEvent>().Publish(
                new UICore.Events.CursorCoordinates(e.Point, e));
        }

        /// <summary>
        /// Routes a command status by its kind. General text goes to the status bar, InCommand text
        /// to the command line, and MeasureResult text to the measure display. ProgressContinue and
        /// MessageBox open dialogs and return early. Every kind that does not return early then
        /// publishes in-command undo state, properties and any entities.
        /// </summary>
        private void DrawingState_CommandStatusChanged(object sender, DesignerCommandStatus e)
        {
            if (e.Kind == DesignerCommandStatus.StatusType.General)
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
                {
                    Message = e.Status
                });
            }
            else if (e.Kind == DesignerCommandStatus.StatusType.InCommand)
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandLineEvent>().Publish(new UICore.Events.DrawingCommandLine
                {
                    Line = e.Status
                });
            }
            else if (e.Kind == DesignerCommandStatus.StatusType.MeasureResult)
            {
                _eventAggregator.GetEvent<UICore.Events.DrawingMeasureResultEvent>().Publish(new UICore.Events.DrawingMeasureResult
                {
                    Distance = e.Status
                });
            }
            else if (e.Kind == DesignerCommandStatus.StatusType.ProgressContinue)
            {
                var dialogParams = new DialogParameters
                {
                    { "title", e.Status }
                };
                // Cancelling the progress dialog stops the engine operation only, not the command
                // itself.
                _dialogService.ShowDialog("ProgressView", dialogParams, result =>
                {
                    if (result.Result == ButtonResult.Cancel)
                    {
                        DrawingState.CancelEngineOperation();
                    }
                });
                return;
            }
            else if (e.Kind == DesignerCommandStatus.StatusType.MessageBox)
            {
                var dialogParams = new DialogParameters
                {
                    { "title", DrawingState.ActiveCommandDisplayName},
                    { "message", e.Status }
                };
                // Closing the message dialog needs no action, so the callback is empty.
                _dialogService.ShowDialog("MessageView", dialogParams, result =>
                {
                });
                return;
            }

            // During a command, undo offers at most the single in-command step: UndoItems holds
            // one entry, UndoLabel, and redo is always empty.
            _eventAggregator.GetEvent<UICore.Events.UndoStateEvent>().Publish(new UICore.Events.UndoState
            {
                CanRedo = false,
                CanUndo = e.HasInCommandUndo,
                RedoItems = new List<string>(),
                UndoItems = [e.UndoLabel]
            });

            if (DrawingState.ActiveCommandProperties != null)
            {
                _eventAggregator.GetEvent<UICore.Events.CommandPropertiesEvent>().Publish(DrawingState.ActiveCommandProperties);
            }

            // Entities carried by a status go through the same versioned queue as project changes.
            // Bounds are read from DrawingState right away, so they can be published before the
            // display catches up.
            if (e.Entities != null)
            {
                DrawingState_EntityChange(null, e.Entities);
                _eventAggregator.GetEvent<UICore.Events.DrawingBoundsEvent>().Publish(DrawingExtents);
            }
        }

        private void DrawingState_DisplaySettingsChanged(object sender, DisplayState e)
        {
            _logger.LogInformation("Changed display from command {Cmd}", DrawingState.ActiveCommandName);
            OnViewChange(e);
        }

        /// <summary>
        /// A reset that bypasses the entity-change queue cannot be applied change by change, so the
        /// view is asked to rebuild everything from the drawing state.
        /// </summary>
        private void DrawingState_ProjectReset(object sender, EventArgs e)
        {
            _logger.LogInformation("Project data reset outside entity-change flow; forcing full display resync");
            DrawingResetEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// May run on a worker thread. The version is read at queue time, so a change raised just
        /// before a swap carries the old number and is skipped by the reader. The channel is
        /// unbounded, so the write does not wait for the reader.
        /// </summary>
        private protected async void DrawingState_EntityChange(object sender, IEntityChange e)
        {
            // Worker thread calls this, but it is logging only, needs no thread affinities
            _logger.LogInformation("Entity Change Queued {Name}: Added {Adds} Removed {Deletes} Updated {Updates}",
                e.Label,
                e.GetAdded().Count,
                e.GetRemoved().Count,
                e.GetChanged().Count);

            int version = Volatile.Read(ref _drawingStateVersion);
            await _entityChangeChannel.Writer.WriteAsync((version, e));
        }

        /// <summary>
        /// Maps the command's preview entities to preview display ids, stores the result for
        /// re-raising after entity changes and passes it to the view. A failure is logged and
        /// cancels the command through ErrorInCommand.
        /// </summary>
        private void DrawingState_PreviewStarted(object sender, DesignerCommandPreview e)
        {
            try
            {
                if (e is null || e.Entities is null)
                {
                    _currentPreview = null;
                    return;
                }
                var preview = EntityTracking.GetPreviewEntities(e.Entities);
                _currentPreview = preview;
                RaisePreviewUpdated(preview);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in preview started {Cmd}", DrawingState.ActiveCommandName);
                ErrorInCommand(ex);
            }
        }

        /// <summary>
        /// Undo state is published even when e is null. A non-null change is also queued, followed
        /// by new drawing bounds and a re-check of the automatic focus plane.
        /// </summary>
        private void DrawingState_ProjectEntityChange(object sender, IEntityChange e)
        {
            if (e != null)
            {
                DrawingState_EntityChange(null, e);
                _eventAggregator.GetEvent<UICore.Events.DrawingBoundsEvent>().Publish(DrawingExtents);
                SetAutoWorkplane(e);
            }

            _eventAggregator.GetEvent<UICore.Events.UndoStateEvent>().Publish(new UICore.Events.UndoState
            {
                CanRedo = DrawingState.CanRedo,
                CanUndo = DrawingState.CanUndo,
                RedoItems = DrawingState.RedoList,
                UndoItems = DrawingState.UndoList
            });
        }

        /// <summary>
        /// Theme and window-state handlers have no filter, so every designer follows them. The
        /// other handlers use ShouldHandleAppEvents. Product picks get a filter of their own: an
        /// Add is taken while this designer waits in ProductSearch or adds picks itself, and any
        /// other action only when AddsPickedProducts is true and the action is not Replace.
        /// </summary>
        private protected virtual void SubscribeToAppEvents()
        {
            _eventAggregator.GetEvent<UICore.Events.ThemeChangedEvent>().Subscribe(OnThemeChanged);
            _eventAggregator.GetEvent<UICore.Events.WindowStateEvent>().Subscribe(OnWindowStateChanged);
            _eventAggregator.GetEvent<UICore.Events.DisplayDebugEvent>().Subscribe(OnDisplayDebugOperation, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandEvent>().Subscribe(OnDrawingCommandChanged, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.MiniMapSettingsEvent>().Subscribe(OnMiniMapChanged, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.ViewChangedEvent>().Subscribe(OnExternalViewChange, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.EntityChangedEvent>().Subscribe(OnEntityPropertyChange, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.DisplayEntityChangedEvent>().Subscribe(OnDisplayEntityChanged, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.CommandPropertiesEditedEvent>().Subscribe(OnCommandPropertyEdit, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.CommandPropertiesUpdatedEvent>().Subscribe(OnCommandPropertyUpdate, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.SelectionFilterEvent>().Subscribe(OnSelectionFilterChanged, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.SnapSettingsChangedEvent>().Subscribe(OnSnapChanged, _ => ShouldHandleAppEvents);
            _eventAggregator.GetEvent<UICore.Events.CreatePlaceholderEvent>().Subscribe(OnCreatePlaceholder, _ => ShouldHandleAppEvents);
            // The search is the active view while it is open, so a pick is taken by the designer
            // whose command waits for it, or else by the one that adds picked products; that one
            // also takes the replacements asked by the schedule and audit (the symbol designer's
            // top row and right panel ask theirs under Replace, which the symbol designer takes).
            _eventAggregator.GetEvent<UICore.Events.CloudIesSelectedEvent>().Subscribe(OnProductPicked,
                f => f.Action == UICore.Events.ProductSearchAction.ProductAction.Add ? InputMode == InputMode.ProductSearch || AddsPickedProducts
                    : AddsPickedProducts && f.Action != UICore.Events.ProductSearchAction.ProductAction.Replace);

            // Application.Exit is how the reader loop is stopped and the drawing state closed at
            // shutdown. In a host without a WPF Application, nothing is hooked.
            if (Application.Current != null)
            {
                Application.Current.Exit += OnApplication_Exit;
            }
        }

        /// <summary>
        /// Each handler is removed by the same delegate it was added with. Prism matches on the
        /// delegate, so the filters need not be passed again.
        /// </summary>
        private protected virtual void UnsubscribeFromAppEvents()
        {
            _eventAggregator.GetEvent<UICore.Events.ThemeChangedEvent>().Unsubscribe(OnThemeChanged);
            _eventAggregator.GetEvent<UICore.Events.WindowStateEvent>().Unsubscribe(OnWindowStateChanged);
            _eventAggregator.GetEvent<UICore.Events.DisplayDebugEvent>().Unsubscribe(OnDisplayDebugOperation);
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandEvent>().Unsubscribe(OnDrawingCommandChanged);
            _eventAggregator.GetEvent<UICore.Events.MiniMapSettingsEvent>().Unsubscribe(OnMiniMapChanged);
            _eventAggregator.GetEvent<UICore.Events.ViewChangedEvent>().Unsubscribe(OnExternalViewChange);
            _eventAggregator.GetEvent<UICore.Events.EntityChangedEvent>().Unsubscribe(OnEntityPropertyChange);
            _eventAggregator.GetEvent<UICore.Events.DisplayEntityChangedEvent>().Unsubscribe(OnDisplayEntityChanged);
            _eventAggregator.GetEvent<UICore.Events.CommandPropertiesEditedEvent>().Unsubscribe(OnCommandPropertyEdit);
            _eventAggregator.GetEvent<UICore.Events.CommandPropertiesUpdatedEvent>().Unsubscribe(OnCommandPropertyUpdate);
            _eventAggregator.GetEvent<UICore.Events.SelectionFilterEvent>().Unsubscribe(OnSelectionFilterChanged);
            _eventAggregator.GetEvent<UICore.Events.SnapSettingsChangedEvent>().Unsubscribe(OnSnapChanged);
            _eventAggregator.GetEvent<UICore.Events.CreatePlaceholderEvent>().Unsubscribe(OnCreatePlaceholder);
            _eventAggregator.GetEvent<UICore.Events.CloudIesSelectedEvent>().Unsubscribe(OnProductPicked);
        }

        private void OnCreatePlaceholder(UICore.Events.PlaceholderData data) =>
            DrawingState.AddPlaceholder(data.Description, data.LuminaireShape, data.LuminaireLength, data.LuminaireWidth, data.LuminaireHeight);

        /// <summary>
        /// A product picked in the search answers the command's request for a photometric file, as
        /// the file dialog does; a search closed without a pick cancels the command. With no command
        /// waiting, the pick is added to the project. A pick under ReplaceIes replaces the target
        /// product; under PhotometryChange it replaces the named photometry, or the product where
        /// none is named.
        /// </summary>
        private void OnProductPicked(UICore.Events.CloudIesFile file)
        {
            // Replace-style picks ignore a search closed without a pick. A PhotometryChange
            // without a target photometry id is handled as a whole-product replacement.
            if (file.Action != UICore.Events.ProductSearchAction.ProductAction.Add)
            {
                if (!file.Success) return;
                if (file.Action == UICore.Events.ProductSearchAction.ProductAction.PhotometryChange && file.TargetPhotometryId.HasValue)
                    DrawingState.ReplacePhotometryInstance(file.TargetProduct.GetValueOrDefault(), file.TargetPhotometryId.Value, PickedFiles(file));
                else
                    DrawingState.ReplaceProduct(file.TargetProduct.GetValueOrDefault(), PickedFiles(file));
                return;
            }
            // No command is waiting for a file, so a successful pick is added to the project and a
            // failed one is ignored.
            if (InputMode != InputMode.ProductSearch)
            {
                if (file.Success) DrawingState.AddProduct(PickedFiles(file));
                return;
            }
            if (!file.Success)
            {
                CancelCommand();
                return;
            }
            // Goes through FileSelected like a dialog result, so the product path is also
            // remembered as this command's last path.
            FileSelected(file.Filename, PickedFiles(file));
        }

        /// <summary>True where a product picked while no command waits enters the project as a luminaire type (or replaces its target).</summary>
        private protected virtual bool AddsPickedProducts => false;

        /// <summary>The files of a product picked in the search: a .prodpkg is a package.</summary>
        private static ProductFiles PickedFiles(UICore.Events.CloudIesFile file)
        {
            // The extension check ignores case, so "Lamp.PRODPKG" counts as a package and sets
            // ProdPkgFile. A name with no extension gives an empty string and is treated as a
            // plain file.
            bool package = string.Equals(Path.GetExtension(file.Filename), ".prodpkg", StringComparison.OrdinalIgnoreCase);
            return new ProductFiles(file.Filename) { ProdPkgFile = package ? file.Filename : null, Website = file.SeriesUrl };
        }

        /// <summary>
        /// Last holds the previous window state. Leaving Minimized means the window was restored,
        /// and the canvas may need repainting, so a redraw is requested.
        /// </summary>
        private protected virtual void OnWindowStateChanged(UICore.Events.AppWindowState state)
        {
            if (state.Last == WindowState.Minimized)  //restored
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// The view is told first. Only the BestFit, BestFitScaled and CenterModel camera actions
        /// touch the focus plane. With a visible workplane inside the new clipping bounds, focus
        /// goes to that workplane. Otherwise it goes to the bounds' Center in X and Y at the
        /// bounds' Min Z, the lowest point of the box.
        /// </summary>
        protected async void OnViewChange(DisplayState change)
        {
            RaiseViewChanged(change);
            if (change.CameraAction != null && CurrentCamera != null)
            {
                var cameraModes = new CameraAction[]
                {
                   CameraAction.BestFit,
                   CameraAction.BestFitScaled,
                   CameraAction.CenterModel,
                };
                if (change.CameraAction is not null && cameraModes.Contains((CameraAction)change.CameraAction))
                {
                    CurrentCamera.ClippingBounds = change.ClippingBounds;
                    CurrentCamera.AutoSetFocusPlane = SetAutoWorkplane(_lastWorkplane, CurrentCamera.ClippingBounds);
                    if (!CurrentCamera.AutoSetFocusPlane
                        && _lastWorkplane is not null)
                    {
                        CurrentCamera.FocusPoint = new(
                        _lastWorkplane.Location.X,
                        _lastWorkplane.Location.Y,
                        _lastWorkplane.Location.Z);
                        CurrentCamera.FocusPlaneNormal = new(
                        _lastWorkplane.Direction.X,
                        _lastWorkplane.Direction.Y,
                        _lastWorkplane.Direction.Z);
                    }
                    if (change.ClippingBounds is not null
                        && CurrentCamera.AutoSetFocusPlane)
                    {
                        CurrentCamera.FocusPoint = new(
                            change.ClippingBounds.Center.X,
                            change.ClippingBounds.Center.Y,
                            change.ClippingBounds.Min.Z);
                    }
                }
            }
            // The mode is recorded for CurrentDisplayMode, then the awaited overload copies Mode
            // and RenderStyle into the shared DisplaySettings.
            if (change is not null)
            {
                if (change.Mode.HasValue)
                {
                    CurrentDisplayMode = change.Mode.Value;
                }
            }
            if (change is not null)
            {
                await RegenerateDisplayAsync(change);
            }
        }

        /// <summary>
        /// Colour is recomputed from the dark flag, sent to the view and stored in the display
        /// settings before a full rebuild. The rebuild task is discarded, so any exception it
        /// throws goes unobserved.
        /// </summary>
        private void OnThemeChanged(UICore.Events.ThemeState state)
        {
            BackgroundColor = UserAppSettings.GetBackgroundColor(state.Dark);
            RaiseThemeChanged(BackgroundColor);
            if (EntityTracking != null)
            {
                EntityTracking.DisplaySettings.BackgroundColor = BackgroundColor;
                // Fire and forget the regeneration since this might be called by
                // Prism event aggregator / UI thread.
                _ = RegenerateDisplayAsync(EntityTracking.DisplaySettings);
            }
        }

        /// <summary>
        /// Programmatic selection. _activateProperties stays false while Clear and Add raise
        /// CollectionChanged, so the Selection events they publish do not activate the properties
        /// panel. It is set back to true afterwards.
        /// </summary>
        private protected void OnSelectionChanged(Guid selectedId)
        {
            _activateProperties = false;
            SelectedEntities.Clear();
            SelectedEntities.Add(selectedId);
            IsDirty = true;
            _activateProperties = true;
        }
        private protected void OnSelectionChanged(Guid[] selectedIds)
        {
            _activateProperties = false;
            SelectedEntities.Clear();
            SelectedEntities.AddRange(selectedIds);
            IsDirty = true;
            _activateProperties = true;
        }

        /// <summary>
        /// Builds the ordered cycle stops for a canvas click hit stack.
        /// Each returned element is a complete selection state for one click cycle step.
        /// </summary>
        internal virtual IReadOnlyList<IReadOnlyList<Guid>> BuildCanvasClickCycleSelections(
            IReadOnlyList<Guid> hitStackGuids)
        {
            var result = new List<IReadOnlyList<Guid>>(hitStackGuids.Count);
            foreach (var guid in hitStackGuids)
            {
                result.Add(new List<Guid> { guid });
            }
            return result;
        }

        /// <summary>
        /// The base passes window selections through unchanged. Subclasses can add to or remove ids
        /// from the list.
        /// </summary>
        internal virtual IEnumerable<Guid> ProcessWindowSelection(IEnumerable<Guid> selectedIds)
        {
            return selectedIds;
        }

        /// <summary>
        /// No-op hook, run after a click-cycle stop has been applied.
        /// </summary>
        internal virtual void OnCanvasClickCycleSelectionApplied(IReadOnlyList<Guid> selectionIds)
        {
        }

        #region Toolbar Button Events
        /// <summary>
        /// Copies seven snap switches from the toolbar into DrawingState. DontSnapToIncrement is
        /// not among them; only the Ctrl override changes it. The new state is then published back
        /// out.
        /// </summary>
        private void OnSnapChanged(SnapSettings settings)
        {
            DrawingState.ObjectSnap.Enabled = settings.Enabled;
            DrawingState.ObjectSnap.EndPoint = settings.EndPoint;
            DrawingState.ObjectSnap.MidPoint = settings.MidPoint;
            DrawingState.ObjectSnap.Center = settings.Center;
            DrawingState.ObjectSnap.Intersection = settings.Intersection;
            DrawingState.ObjectSnap.Orthogonal = settings.Orthogonal;
            DrawingState.ObjectSnap.OnEdge = settings.OnEdge;
            UpdateSnapSettings();
        }

        /// <summary>
        /// Queues the change first; that call does not touch DrawingState, so it runs before the
        /// null check. If any selected entity is among the changed ones, a Reset is simulated,
        /// which re-runs selection and the properties view with the new values.
        /// </summary>
        private void OnEntityPropertyChange(IEntityChange change)
        {
            DrawingState_EntityChange("properties", change);
            if (DrawingState is null)
            {
                return;
            }

            _eventAggregator.GetEvent<UICore.Events.UndoStateEvent>().Publish(new UICore.Events.UndoState
            {
                CanRedo = DrawingState.CanRedo,
                CanUndo = DrawingState.CanUndo,
                RedoItems = DrawingState.RedoList,
                UndoItems = DrawingState.UndoList
            });
            if (SelectedEntities.Any(e => change.GetChanged().Select(x => x.Id).Contains(e)))
            {
                SelectedEntities_CollectionChanged(null,
                    new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private void OnDisplayEntityChanged(IEntityChange change)
        {
            DrawingState_EntityChange("display only", change);
        }

        /// <summary>
        /// Filters are cleared and then rebuilt from each enabled switch. With all switches off, no
        /// allowed types are set after the clear. A non-empty selection is then re-run through
        /// ResolveSelection so entities outside the new types can drop out.
        /// </summary>
        private void OnSelectionFilterChanged(UICore.Events.FilterState state)
        {
            DrawingState.ClearSelectionFilters();
            if (state.Luminaires)
            {
                DrawingState.SetAllowedSelectionTypes(new Type[] { typeof(ProductInsert), typeof(DomainData.Arrangement.Arrangement) });
            }
            if (state.Grids)
            {
                DrawingState.SetAllowedSelectionTypes(new Type[] { typeof(CalcGrid), typeof(CalcPath) });
            }
            if (state.Rooms)
            {
                DrawingState.SetAllowedSelectionTypes(new Type[] { typeof(DomainData.DrawingEntity.Region), typeof(EngineRegion), typeof(UserRegion) });
            }
            if (SelectedEntities.Any())
            {
                SelectedEntities_CollectionChanged(null,
                    new System.Collections.Specialized.NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Property edits are handed straight back to the running command.
        /// </summary>
        private void OnCommandPropertyEdit(BaseCmdProperties properties)
        {
            DrawingState.ActiveCommandProperties = properties;
        }

        private void OnCommandPropertyUpdate(BaseCmdProperties properties)
        {
        }

        /// <summary>
        /// Updates the local camera and settings first, then awaits DrawingState. async void
        /// because it is an aggregator callback.
        /// </summary>
        private async void OnExternalViewChange(DisplayState change)
        {
            OnViewChange(change);
            await DrawingState.SetDisplayState(change);
        }

        #endregion

        #region Input Events
        /// <summary>
        /// Key handling goes by priority. Escape cancels. Enter steps the running command. A
        /// command properties key handler comes next, then the character keys an active command
        /// consumes. A handled key stops there. Otherwise the hotkey is looked up, a temporary snap
        /// override is applied on the first press of Shift or Ctrl, and any matching command is
        /// published.
        /// </summary>
        internal void OnKeyDown(System.Windows.Forms.KeyEventArgs keyArgs, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            var key = keyArgs.KeyCode.ToString();
            if (key == "Escape") //Not a KeyPress, handled here
            {
                _logger.LogInformation("Escape key pressed, canceling cmd");
                OnEscapeKeyPressed();
                return;
            }
            else if ((keyArgs.KeyCode == System.Windows.Forms.Keys.Enter
               || keyArgs.KeyCode == System.Windows.Forms.Keys.Return) && !string.IsNullOrEmpty(DrawingState.ActiveCommandName))
            {
                //Cannot do in hot key as it also triggers internally managed enters
                //Enter command would always run the command before any props get a chance to consume Enter as handled
                OnEnterKeyPressed();
                keyArgs.Handled = true;
            }
            else if (DrawingState.ActiveCommandProperties is ICommandKeyHandler cmdKeyHandler)
            {
                keyArgs.Handled = cmdKeyHandler.HandleKeyPress(key, keyArgs.Shift, keyArgs.Control, keyArgs.Alt);
            }
            else if (!string.IsNullOrEmpty(DrawingState.ActiveCommandName))
            {
                //valid hotkey? If so this command is proper and we need to consume the key
                keyArgs.Handled = DomainLogic.Services.CommandKeyPressHelper.IsHandledSymbolOrCharKey(
                    key, keyArgs.Shift, keyArgs.Control, keyArgs.Alt);
            }
            if (keyArgs.Handled)
            {
                return; //key consumed, no more processing
            }

            //Get the commands for the hotkey
            var cmdID = DrawingState.GetCommandIdForHotKey(key, shiftPressed, ctrlPressed, altPressed);

            //Do any temp display overrides
            if (key == "ShiftKey" && shiftPressed && !ShiftIsPressed)
            {
                // Holding Shift while picking a point flips orthogonal snapping, for example on to
                // off, until OnKeyUp restores the stored value.
                ShiftIsPressed = shiftPressed;
                if (DrawingState.InputMode == InputMode.Point)
                {
                    _tempShiftSnap = true;
                    _beforeOtho = DrawingState.ObjectSnap.Orthogonal;
                    DrawingState.ObjectSnap.Orthogonal = !_beforeOtho.Value;
                    UpdateSnapSettings();
                }
            }
            if (key == "ControlKey" && ctrlPressed && !CtrlIsPressed)
            {
                CtrlIsPressed = ctrlPressed;
                if (DrawingState.InputMode == InputMode.Point)
                {
                    // Holding Ctrl while picking a point inverts both object snapping and
                    // increment snapping. Both earlier values are stored so key-up can put them
                    // back.
                    _tempCtrlSnap = true;
                    _beforeAllSnap = DrawingState.ObjectSnap.Enabled;
                    _beforeIncrement = DrawingState.ObjectSnap.DontSnapToIncrement;
                    DrawingState.ObjectSnap.DontSnapToIncrement = !_beforeIncrement;
                    DrawingState.ObjectSnap.Enabled = !_beforeAllSnap.Value;
                    UpdateSnapSettings();
                }
            }
            if ((key == "Menu" || key == "Alt") && altPressed && !AltIsPressed)
            {
                AltIsPressed = altPressed;
            }
            //Start the cmmand
            if (cmdID != null)
            {
                _logger.LogInformation("Hot key started cmd {CmdId} {Key}", cmdID, key);
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandEvent>().Publish(new UICore.Events.DrawingCommand { Id = cmdID });
            }
        }

        /// <summary>
        /// Restores the snap state on release. It also runs when the input mode has left Point
        /// since the press, because _tempShiftSnap or _tempCtrlSnap is still set then. The HasValue
        /// checks skip the restore when nothing was ever stored.
        /// </summary>
        internal void OnKeyUp(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            if (keyValue == "ShiftKey" && !shiftPressed) //user lets go of shift
            {
                ShiftIsPressed = shiftPressed;
                if (DrawingState.InputMode == InputMode.Point
                    || _tempShiftSnap)
                {
                    if (_beforeOtho.HasValue)
                    {
                        DrawingState.ObjectSnap.Orthogonal = _beforeOtho.Value;
                        UpdateSnapSettings();
                        _tempShiftSnap = false;
                    }
                }
            }
            if (keyValue == "ControlKey" && !ctrlPressed) //user lets go of ctrl
            {
                CtrlIsPressed = ctrlPressed;
                if (DrawingState.InputMode == InputMode.Point
                    || _tempCtrlSnap
                    )
                {
                    if (_beforeAllSnap.HasValue)
                    {
                        DrawingState.ObjectSnap.DontSnapToIncrement = _beforeIncrement;
                        DrawingState.ObjectSnap.Enabled = _beforeAllSnap.Value;
                        UpdateSnapSettings();
                        _tempCtrlSnap = false;
                    }
                }
            }
            if (keyValue == "Menu" || keyValue == "Alt")
            {
                if (!altPressed)
                {
                    AltIsPressed = altPressed;
                }
            }
        }

        /// <summary>
        /// The minimap settings are kept in AppSettings and passed to the view to redraw.
        /// </summary>
        private void OnMiniMapChanged(UICore.Events.MiniMapSettings map)
        {
            AppSettings.MiniMap = map;
            MiniMapChangedEvent?.Invoke(this, map);
        }

        private void OnDisplayDebugOperation(UICore.Events.DisplayDebugOp op)
        {
            DisplayDebugOpEvent?.Invoke(this, op);
        }
        /// <summary>
        /// After cancelling, an empty DesignerCommandResult runs the normal command-end path. That
        /// path updates the selection, undo state, status and command line, and resets preview ids,
        /// as a real command end would.
        /// </summary>
        private void OnEscapeKeyPressed()
        {
            DrawingState.CancelCommand();
            DrawingState_CommandEnded(this, new DesignerCommandResult());
        }

        /// <summary>
        /// Enter advances the command the same way a right-click does.
        /// </summary>
        private void OnEnterKeyPressed()
        {
            _logger.LogInformation("User Press Enter: {Cmd}", DrawingState.ActiveCommandName);
            StepComplete();
        }
        /// <summary>
        /// Applies category visibility changes to the drawing.
        /// </summary>
        internal async Task OnVisibilityChangedAsync(UICore.Events.CategoryVisiblityChanged[] change)
        {
            if (change.Length == 0)
            {
                return;
            }
            var changes = new Dictionary<Guid, (bool Visible, CalculationSetting? CalcSetting)>();
            foreach (var c in change)
            {
                changes[c.CategoryId] = (c.IsVisible, c.CalcSetting);
            }
            var progress = new Progress<ProgressData>();
            progress.ProgressChanged += Progress_ProgressChanged;
            try
            {
                await DrawingState.ChangeCategoryVisibility(changes, undoable: true, progress);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in CommandEnded handler");
                _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
                {
                    Message = "Error: " + ex.Message,
                    Level = UICore.Events.StatusLevel.Error,
                    Complete = true,
                    Exception = ex
                });
            }
            finally
            {
                progress.ProgressChanged -= Progress_ProgressChanged;
            }
        }
        #endregion
        #region Navigation Override

        /// <summary>
        /// Runs once; the _isDisposed flag stops a second exit from disposing twice. Cancelling the
        /// token ends the reader loop, completing the writer closes the channel, and then the
        /// drawing state is closed.
        /// </summary>
        private void OnApplication_Exit(object sender, ExitEventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _entityChangeChannel.Writer.Complete();
            DrawingState.Close();
        }

        /// <summary>
        /// The aggregator is shared by all designers. On arrival, this designer reloads its panel
        /// widths from settings through the backing fields, so SaveSettings does not run. It raises
        /// the width changes by hand and republishes its snap and undo state so the toolbars show
        /// this designer's state.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            IsDirty = true;
            _leftPanelWidth = new GridLength(AppSettings.LeftPanelWidth, GridUnitType.Star);
            RaisePropertyChanged(nameof(LeftPanelWidth));
            _rightPanelWidth = new GridLength(AppSettings.RightPanelWidth, GridUnitType.Star);
            RaisePropertyChanged(nameof(RightPanelWidth));
            UpdateSnapSettings();

            _eventAggregator.GetEvent<UICore.Events.UndoStateEvent>().Publish(new UICore.Events.UndoState
            {
                CanRedo = DrawingState.CanRedo,
                CanUndo = DrawingState.CanUndo,
                RedoItems = DrawingState.RedoList,
                UndoItems = DrawingState.UndoList
            });
        }

        #endregion

        /// <summary>
        /// TryHandleDrawingCommand runs after AllowOrbit is added, so overrides see the parameter.
        /// A StartCommand failure is reported but does not stop the steps after it. The command's
        /// selection filter and properties are applied afterwards because StartCommand is what sets
        /// them.
        /// </summary>
        private void OnDrawingCommandChanged(UICore.Events.DrawingCommand command)
        {
            _logger.LogInformation("Command Started {Id}", command.Id);
            //Do any special cmd properties
            AddParametersToCommand(command);

            // Let the subclass handle commands it owns end-to-end.
            if (TryHandleDrawingCommand(command))
            {
                return;
            }

            RequestFocus();
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus());
            try
            {
                DrawingState.StartCommand(command.Id, command.Parameters);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting command {Id}", command.Id);
                ErrorInCommand(ex);
            }
            var allowedGuids = DrawingState.GetSelectedEntitiesFromCommand();
            if (allowedGuids != null)
            {
                ApplyCommandSelectionFilter(allowedGuids);
            }
            // New command started so any previously autosaved property needs to be re-asked
            // has to happen after startcommand, props are set during
            if (DrawingState.ActiveCommandProperties != null)
            {
                _eventAggregator.GetEvent<UICore.Events.CommandPropertiesEvent>().Publish(DrawingState.ActiveCommandProperties);
            }
        }

        /// <summary>
        /// Each progress report becomes an information-level status message.
        /// </summary>
        private void Progress_ProgressChanged(object sender, ProgressData e)
        {
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
            {
                Message = e.Status,
                Level = UICore.Events.StatusLevel.Information
            });
        }

        /// <summary>
        /// Runs for every change to SelectedEntities. The raw ids and any sub-entity selection are
        /// resolved through the overridable ResolveSelection, and the result replaces the
        /// collection through ApplyCommandSelectionFilter before the post-selection hook runs.
        /// </summary>
        private void SelectedEntities_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _logger.LogInformation("Selection Changed {Count} {Cmd}", SelectedEntities.Count(), DrawingState.ActiveCommandName);
            var allowedGuids = ResolveSelection(SelectedEntities.ToArray(), _subEntitySelection);
            // Some code paths may have added additional guids through event mechanisms
            ApplyCommandSelectionFilter(allowedGuids);
            OnSelectionApplied();
        }

        /// <summary>Validate and resolve a new canvas pick. Override to add external augmentation or reject logic.</summary>
        protected virtual List<Guid> ResolveSelection(Guid[] selectedIds, SubEntitySelection subEntitySelection)
            => DrawingState.EntitiesSelected(selectedIds, subEntitySelection);

        /// <summary>Called after selection changes are applied. Override to run post-selection workflows.</summary>
        protected virtual void OnSelectionApplied() { }

        /// <summary>
        /// A right-click advances the running command one step, as Enter does.
        /// </summary>
        internal void RightClick()
        {
            _logger.LogInformation("User Right Clicked {Cmd}", DrawingState.ActiveCommandName);
            StepComplete();
        }

        /// <summary>
        /// A double-click is handled only with no command running and exactly one entity selected,
        /// and only when the drawing state accepts it. It then publishes an empty, non-activating
        /// selection. The base ignores clickedEntityId.
        /// </summary>
        internal virtual bool TryEntityDoubleClick(Guid? clickedEntityId = null)
        {
            if (DrawingState.ActiveCommandName is null && SelectedEntities.Count == 1 && DrawingState.EntityDoubleClicked())
            {
                _eventAggregator.GetEvent<UICore.Events.SelectionEvent>().Publish(new UICore.Events.Selection(Array.Empty<Guid>(), false));
                return true;
            }
            return false;
        }

        internal uint? GetDisplayID(Guid entityId)
        {
            return _idMap.GetDisplayID(entityId);
        }

        /// <summary>
        /// Only the first display id is tested, and an empty list or an unmapped id gives null. The
        /// ray origin fills both the point and the origin slots of the pick data, with 1.0 as the
        /// final argument.
        /// </summary>
        internal XYZ? GetModelHitPoint(Display.Math.Vector3 pickOrigin, Display.Math.Vector3 pickDirection, List<uint> entityIds)
        {
            if (entityIds.Count == 0) return null;
            var objectId = GetObjectID(entityIds[0]);
            if (objectId is null) return null;
            return DrawingState.ModelHitTest(new RawPickData(
                DisplayToXYZ(pickOrigin),
                DisplayToXYZ(pickOrigin),
                DisplayToXYZ(pickDirection),
                [objectId.Value],
                1.0));
        }

        internal Guid? GetObjectID(uint? displayID)
        {
            return _idMap.GetObjectID(displayID);
        }

        /// <summary>
        /// With no command running, every hit stays selectable. During a command, ids with no
        /// entity mapping are dropped, along with entities whose type the command does not allow.
        /// </summary>
        internal List<uint> FilterSelectableDisplayIds(List<uint> rawIds)
        {
            if (DrawingState is null || DrawingState.InputMode == InputMode.NoCommand)
            {
                return rawIds;
            }

            var filtered = new List<uint>(rawIds.Count);
            foreach (var id in rawIds)
            {
                var objectId = _idMap.GetObjectID(id);
                if (objectId is not null && DrawingState.IsGuidTypeSelectable(objectId.Value))
                {
                    filtered.Add(id);
                }
            }
            return filtered;
        }

        /// <summary>
        /// Records the hovered ids for later picks, then asks the command for its preview at this
        /// point. Missing state or camera, no preview, or an exception all give an empty
        /// DisplayList; an exception also cancels the command.
        /// </summary>
        internal DisplayList GetPreviewEntities(Display.Math.Vector3 pt, Display.Math.Vector3 pickOrigin,
            Display.Math.Vector3 pickDirection, List<uint> ids, Display.Math.Vector2 screenPt)
        {
            if (DrawingState is null || CurrentCamera is null)
            {
                return new DisplayList();
            }
            _entityIdsUnderCursor = ids;
            try
            {
                var preview = DrawingState.GetCurrentPreview(new RawPickData(
                    DisplayToXYZ(pt),
                    DisplayToXYZ(pickOrigin),
                    DisplayToXYZ(pickDirection),
                    GetGuidsUnderCursor(),
                    CurrentCamera.Camera.Extents_X,
                    LastDisplayState,
                    DisplayToXY(screenPt)));
                if (preview is null || preview.Entities is null)
                {
                    return new DisplayList();
                }
                else
                {
                    //map to ids
                    return EntityTracking.GetPreviewEntities(preview.Entities);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in preview {Pt} {Cmd}", pt, DrawingState.ActiveCommandName);
                ErrorInCommand(ex);
                return new DisplayList();
            }
        }

        /// <summary>
        /// Converts the selection to committed display ids, skipping entities that have no mapping.
        /// </summary>
        internal List<uint> GetSelectedDisplayIDs()
        {
            var ids = new List<uint>();
            foreach (var id in SelectedEntities)
            {
                var displayID = _idMap.GetDisplayID(id);
                if (displayID != null)//delete while selected
                {
                    ids.Add(displayID.Value);
                }
            }
            return ids;
        }

        /// <summary>
        /// True only for a block insert that is not a ProductInsert. Null ids and ids that are not
        /// inserts give false.
        /// </summary>
        internal bool IsBlockInsert(Guid? guid)
        {
            if (guid == null)
            {
                return false;
            }
            var insert = DrawingState.TryGetBlockInsert(guid.Value);
            if (insert == null)
            {
                return false;
            }
            if (insert is DomainData.DrawingEntity.ProductInsert)
            {   //product inserts are different, they need a custom support object
                //and are dragged with different state
                return false;
            }
            return true;
        }

        internal bool IsDragMovable(Guid? id)
        {
            if (id == null)
            {
                return false;
            }
            return DrawingState.IsDragMovable(id.Value);
        }

        /// <summary>
        /// The HashSet drops the hit entity if it is already selected. For example, selected [A, B]
        /// with hit B drags {A, B}, while hit C drags {A, B, C}.
        /// </summary>
        internal void StartDragMove(Guid hitEntityId, XYZ basepoint)
        {
            HashSet<Guid> draggedGuids = [.. SelectedEntities, hitEntityId];
            DrawingState.StartDragMove(draggedGuids.ToArray(), basepoint);
        }

        /// <summary>
        /// A null insert clears the sub-selection and returns without re-running selection. An
        /// insert id with no mapping keeps the previous sub-selection but still passes it with the
        /// current selection to DrawingState.
        /// </summary>
        internal void SetSubEntitySelection(uint? insertId, uint[] subEntId)
        {
            if (insertId is null)
            {
                _subEntitySelection = null;
                return;
            }
            var id = GetObjectID(insertId);
            if (id is not null)
            {
                _subEntitySelection = new SubEntitySelection
                {
                    Id = id.Value,
                    SubEntities = subEntId.ToList()
                };
                _eventAggregator.GetEvent<UICore.Events.SelectionEvent>().Publish(
                    new UICore.Events.Selection(Array.Empty<Guid>(), true)
                    {
                        SubEntitySelection = _subEntitySelection
                    });
            }
            DrawingState.EntitiesSelected(SelectedEntities.ToArray(), _subEntitySelection);
        }

        /// <summary>
        /// One pick record is built from the same inputs in both cases. Mouse-down becomes a point
        /// pick; mouse-up only informs the command's preview. Without a camera, the pick is
        /// ignored.
        /// </summary>
        internal void PointSelected(Display.Math.Vector3 pt, Display.Math.Vector3 pickOrigin,
            Display.Math.Vector3 pickDirection, Display.Math.Vector2 screenCoord, bool mouseIsDown = true)
        {
            if (CurrentCamera is null)
            {
                return;
            }
            _logger.LogInformation("Selected point {Pt} {Cmd}", DisplayToXYZ(pt), DrawingState.ActiveCommandName);
            try
            {
                if (mouseIsDown)
                {
                    DrawingState.PointSelected(new RawPickData(
                        DisplayToXYZ(pt),
                        DisplayToXYZ(pickOrigin),
                        DisplayToXYZ(pickDirection),
                        GetGuidsUnderCursor(),
                        CurrentCamera.Camera.Extents_X,
                        LastDisplayState,
                        DisplayToXY(screenCoord)));
                }
                else
                {
                    DrawingState.PreviewMouseUp(new RawPickData(
                        DisplayToXYZ(pt),
                        DisplayToXYZ(pickOrigin),
                        DisplayToXYZ(pickDirection),
                        GetGuidsUnderCursor(),
                        CurrentCamera.Camera.Extents_X,
                        LastDisplayState,
                        DisplayToXY(screenCoord)));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error selecting point {Pt} {Cmd}", DisplayToXYZ(pt), DrawingState.ActiveCommandName);
                ErrorInCommand(ex);
            }
        }

        /// <summary>
        /// Return true to claim a command completely; the base then skips focus, status,
        /// StartCommand and the selection and properties steps.
        /// </summary>
        protected virtual bool TryHandleDrawingCommand(UICore.Events.DrawingCommand command)
        {
            return false;
        }

        /// <summary>
        /// Display ids with no mapped entity give null, and OfType&lt;Guid&gt; drops them, so the
        /// result holds only known entities.
        /// </summary>
        private List<Guid> GetGuidsUnderCursor()
        {
            var guidsUnderCursor = new List<Guid>();
            if (_entityIdsUnderCursor != null && _entityIdsUnderCursor.Any())
            {
                guidsUnderCursor = _entityIdsUnderCursor.Select(x => GetObjectID(x)).ToList().OfType<Guid>().ToList();
            }
            return guidsUnderCursor;
        }

        /// <summary>
        /// A null list becomes an empty selection. The app-wide Selection event goes out only when
        /// no command is running. UpdateSelectionEvent is raised in both cases so the view can
        /// redraw highlights.
        /// </summary>
        private void ApplyCommandSelectionFilter(List<Guid> allowed)
        {
            if (allowed == null)
            {
                SelectedEntities.ResetList(Array.Empty<Guid>(), suppressEventOnDuplicate: false);
            }
            else
            {
                SelectedEntities.ResetList(allowed, suppressEventOnDuplicate: false);
            }
            if (InputMode == InputMode.NoCommand || DrawingState.ActiveCommandName == null)
            {
                _eventAggregator.GetEvent<UICore.Events.SelectionEvent>().Publish(
                    new UICore.Events.Selection(SelectedEntities.ToArray(), _activateProperties));
            }
            UpdateSelectionEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Publishes the ObjectSnap object itself rather than a copy, so subscribers read its
        /// current values.
        /// </summary>
        private void UpdateSnapSettings()
        {
            _counter++;
            _eventAggregator.GetEvent<UICore.Events.SnapSettingsEvent>().Publish(DrawingState.ObjectSnap);
            if (_counter > 50)
            {
                _counter = 0;
            }
        }

        /// <summary>
        /// The running command can check this parameter to know whether the camera allows orbiting.
        /// It writes into command.Parameters, so that dictionary must exist.
        /// </summary>
        private void AddParametersToCommand(UICore.Events.DrawingCommand command)
        {
            if (CurrentCamera != null)
            {
                command.Parameters["AllowOrbit"] = CurrentCamera.AllowOrbit;
            }
        }
        /// <summary>
        /// Returns the folder of the last file used by this command, but only if that folder still
        /// exists. For example, a stored "C:\a\b.bin" gives "C:\a". Otherwise it returns an empty
        /// string.
        /// </summary>
        private string GetCommandFilePath(string cmdName)
        {
            if (!string.IsNullOrEmpty(cmdName)
                && AppSettings.CmdFilePaths.ContainsKey(cmdName)
                && Directory.Exists(Path.GetDirectoryName(AppSettings.CmdFilePaths[cmdName])))
            {
                return Path.GetDirectoryName(AppSettings.CmdFilePaths[cmdName]) ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Cancels the command and publishes a Complete status so the status bar leaves its
        /// in-command state.
        /// </summary>
        private protected void CancelCommand()
        {
            DrawingState.CancelCommand();
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus { Complete = true });
        }

        /// <summary>
        /// With no exception, the message reads "Error - command ended". The error status is
        /// published before the command is cancelled.
        /// </summary>
        private void ErrorInCommand(Exception? ex = null)
        {
            _eventAggregator.GetEvent<UICore.Events.DrawingCommandStatusEvent>().Publish(new UICore.Events.DrawingCommandStatus
            {
                Message = $"Error - {ex?.Message ?? "command ended"}",
                Level = UICore.Events.StatusLevel.Error,
                Complete = true,
                Exception = ex
            });
            DrawingState.CancelCommand();
        }

        private void StepComplete()
        {
            try
            {
                DrawingState.StepCompleted();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on step complete {Cmd}", DrawingState.ActiveCommandName);
                ErrorInCommand(ex);
            }
        }

        /// <summary>
        /// Stores each GridLength's Value, which is a star weight, so the constructor and
        /// OnNavigatedTo can rebuild star widths from it.
        /// </summary>
        private void SaveSettings()
        {
            AppSettings.RightPanelWidth = RightPanelWidth.Value;
            AppSettings.LeftPanelWidth = LeftPanelWidth.Value;
        }

        /// <summary>
        /// The path is remembered under the active command's name before the command runs, so it is
        /// kept even if the command then throws. An error is logged and cancels the command.
        /// </summary>
        internal void FileSelected(string path, ProductFiles files = null)
        {
            _logger.LogInformation("Selected file {File} {Cmd}", path, DrawingState.ActiveCommandName);
            if (!string.IsNullOrEmpty(DrawingState.ActiveCommandName))
            {
                AppSettings.CmdFilePaths[DrawingState.ActiveCommandName] = path;
            }
            try
            {
                DrawingState.FileSelected(path, files);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error selecting file {File} {Cmd}", path, DrawingState.ActiveCommandName);
                ErrorInCommand(ex);
            }
        }

        /// <summary>
        /// Opens the file or folder dialog that matches the command's request, starting in that
        /// command's last folder. OK passes the chosen path to FileSelected and cancel cancels the
        /// command. ProductSearch opens the search instead, and its result comes back through
        /// OnProductPicked. Modes not listed here do nothing.
        /// </summary>
        private void GetFileInput(InputMode mode)
        {
            if (mode == InputMode.ExistingFolder)
            {
                using var fileBrowser = new System.Windows.Forms.FolderBrowserDialog
                {
                    InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName)
                };
                var result = fileBrowser.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.SelectedPath);
                }
                else
                {
                    CancelCommand();
                }
            }
            else if (mode == InputMode.ProductSearch)
            {
                _eventAggregator.GetEvent<UICore.Events.OpenProductSearchEvent>().Publish(new UICore.Events.ProductSearchAction());
            }
            else if (mode == InputMode.ExistingProjectFile)
            {
                using var fileBrowser = new System.Windows.Forms.OpenFileDialog
                {
                    Filter = $"Revit Export (*.bin)|*.bin|Warp Revit Geometry (*.rwarp)|*.rwarp",
                    FilterIndex = 2,
                    InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName)
                };
                // FilterIndex is one-based in WinForms, so the value 2 above preselects the second
                // filter, *.rwarp.
                var result = fileBrowser.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.FileName);
                }
                else
                {
                    CancelCommand();
                }
            }
            else if (mode == InputMode.ExistingWarpFile)
            {
                using var fileBrowser = new System.Windows.Forms.OpenFileDialog
                {
                    Filter = $"Warp Designer Data (*.dwarp)|*.dwarp",
                    FilterIndex = 2,
                    InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName)
                };
                var result = fileBrowser.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.FileName);
                }
                else
                {
                    CancelCommand();
                }
            }
            else if (mode == InputMode.VisualFile)
            {
                using var fileBrowser = new System.Windows.Forms.OpenFileDialog
                {
                    Filter = $"Legacy Visual Files (*.vsl)|*.vsl",
                    FilterIndex = 2,
                    InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName)
                };
                var result = fileBrowser.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.FileName);
                }
                else
                {
                    CancelCommand();
                }
            }
            else if (mode == InputMode.ExistingFile)
            {
                using var fileBrowser = new System.Windows.Forms.OpenFileDialog
                {
                    InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName)
                };
                var result = fileBrowser.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.FileName);
                }
                else
                {
                    CancelCommand();
                }
            }
            else if (mode == InputMode.NewFile)
            {
                using var fileBrowser = new System.Windows.Forms.SaveFileDialog();
                fileBrowser.InitialDirectory = GetCommandFilePath(DrawingState.ActiveCommandName);
                if (fileBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FileSelected(fileBrowser.FileName);
                }
                else
                {
                    CancelCommand();
                }
            }
        }
        /// <summary>
        /// Shows the "WarningView" dialog with the given title and message. Closing it needs no
        /// action.
        /// </summary>
        private protected void WarningMsgBox(string title, string message)
        {
            var dialogParams = new DialogParameters
            {
                { "title", title },
                { "message", message }
            };
            _dialogService.ShowDialog("WarningView", dialogParams, result =>
            {
                //do nothing
            });
        }

        /// <summary>
        /// Takes the first added workplane, or else the first changed one. A change that only
        /// removes workplanes sets _lastWorkplane to null, so focus placement goes back to
        /// automatic.
        /// </summary>
        private void SetAutoWorkplane(IEntityChange change)
        {
            if (!change.ChangeHas<Workplane>() || CurrentCamera is null)
            {
                return;
            }

            _lastWorkplane = change.GetAdded().OfType<Workplane>().FirstOrDefault()
                ?? change.GetChanged().OfType<Workplane>().FirstOrDefault();

            CurrentCamera.AutoSetFocusPlane = SetAutoWorkplane(_lastWorkplane, CurrentCamera.ClippingBounds);
        }

        /// <summary>
        /// Returns true, meaning the camera picks its own focus plane, when there is no workplane,
        /// when it is hidden, or when it lies outside the camera's clipping bounds. Null clipping
        /// bounds leave a visible workplane in control.
        /// </summary>
        private static bool SetAutoWorkplane(Workplane workplane, BoundingBox cameraClippingBound)
        {
            if (workplane is null)
            {
                return true;
            }
            if (!workplane.IsVisible)
            {
                return true;
            }
            if (cameraClippingBound is not null
                && !cameraClippingBound.Overlaps(workplane.BoundingBox()))
            {
                return true;
            }
            return false;
        }
    }
}
