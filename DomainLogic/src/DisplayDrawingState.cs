/*
 * Acts as the per-drawing facade between a viewer and the project data: it forwards picks,
 * selections, hot keys and command starts to a DesignerCommandController and re-raises that
 * controller's events as its own. It also imports Revit, engine and render results through
 * parsers, commits them to the project and reports progress through the same status event. A
 * drawing-bounds box is cached under a lock; it grows as command results add or change entities
 * and is dropped whenever entities are removed or category visibility changes. The selection from
 * EntitiesSelected is stored and reused when a command starts, filtered by the allowed selection
 * types.
 */
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.ChangeCoordinator;
using DomainLogic.DesignCommands;
using DomainLogic.Services;
using Turbolift.WarpClasses;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using SydeRa.Interop;
using Level = DomainData.Entity.RevitProperties.Level;
using Category = DomainData.Entity.RevitProperties.Category;
using Mesh = DomainData.DrawingEntity.Mesh;
using CalcGrid = DomainData.DrawingEntity.CalcGrid;
using Edge = DomainData.DrawingEntity.Edge;
using ThreeD = DomainData.GeometryMath.ThreeD;
using DomainData.Arrangement;
using DomainData.Entity.Products;
using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;

using DomainLogic.Parsers;



namespace DomainLogic;

/// <summary>
/// Holds one drawing's view of a shared project. Commands, imports and visibility edits all change
/// state only by committing EntityChange objects to projectData.
/// </summary>
public class DisplayDrawingState
{

    private readonly IProjectData projectData;
    private readonly DesignerCommandController commandController;
    private readonly ProductCoordinator blockDefinitionCoordinator;
    private readonly ClipVolumeVisibilityController clipVisibilityController;
    /// <summary>
    /// Guards every read and write of the bounds cache. The command-status handler, the
    /// command-ended path, category changes and GetDrawingBounds can run on different threads, and
    /// all of them take this lock.
    /// </summary>
    private readonly object boundsLock = new object();
    /// <summary>
    /// Cached union of visible geometry bounds. Null means stale, and the next GetDrawingBounds
    /// call rebuilds it from the project.
    /// </summary>
    private BoundingBox bounds = null;
    /// <summary>
    /// Set by GetCurrentPreview and cleared when a command ends. GetPreviewBounds reads it, so
    /// preview bounds are empty between commands.
    /// </summary>
    private DesignerCommandPreview lastPreview = null;
    /// <summary>
    /// Ids last passed to EntitiesSelected. It starts as an empty array in the constructor, so
    /// StartCommand and EntityDoubleClicked can read its length before any selection is made.
    /// </summary>
    private Guid[] selectedGuids = null;
    /// <summary>
    /// Optional face selection inside a block insert. GetSubEntities expands it into world-space
    /// meshes.
    /// </summary>
    private SubEntitySelection? subEntitySelection = null;
    private string drawingName;

    /// <summary>
    /// Test-only hook invoked from inside <see cref="GetDrawingBounds"/> after the
    /// cache miss but before publishing the computed union back into the shared
    /// field. Tests use this to force a deterministic interleaving of writers
    /// (e.g. <see cref="UpdateBounds(IEntityChange)"/>) against the publish step
    /// of an in-flight compute. Not set by production code.
    /// </summary>
    internal Action TestOnly_DuringBoundsComputationHook;

    public Guid DrawingId { get; private set; }
    /// <summary>
    /// The event fires only on an actual change. A null name is reported to listeners as an empty
    /// string, while the field itself keeps null.
    /// </summary>
    public string DrawingName
    {
        get => drawingName;
        set
        {
            if (value != drawingName)
            {
                drawingName = value;
                OnDrawingNameChanged?.Invoke(this, value ?? string.Empty);
            }
        }
    }

    public event EventHandler<DesignerCommandResult> OnCommandEnded;
    public event EventHandler<DesignerCommandStatus> OnCommandStatusChanged;
    public event EventHandler<DesignerCommandPreview> OnPreviewStarted;
    public event EventHandler<PickPointData> OnCommandSnappedToPoint;
    public event EventHandler<DisplayState> OnDisplaySettingsChanged;
    public event EventHandler<InputMode> OnCommandFileInput;
    public event EventHandler<BridgeCommand> OnUpdateBridge;
    public event EventHandler<bool> OnCalculationComplete;
    public event EventHandler<IEntityChange> OnProjectEntityChange;
    public event EventHandler<IEntityChange> OnDisplayVisibilityChanged;
    public event EventHandler<EngineErrorEventArgs> OnEngineError;
    public event EventHandler<string> OnDrawingNameChanged;
    public BoundingBox LastCalculateBounds { get; private set; } = null;
    /// <summary>
    /// Clip box last applied through SetDisplayState. Null means no plan clip, which makes
    /// IsRenderingStale check every calc grid.
    /// </summary>
    internal BoundingBox? lastClippingBounds { get; private set; } = null;
    /// <summary>
    /// Exact runtime types that GetSelectedEntities keeps. An empty set means no filtering at all,
    /// so clearing it widens selection to every type.
    /// </summary>
    internal HashSet<Type> AllowedSelectionTypes { get; private set; } = new HashSet<Type>();
    public DisplayMode DisplayMode { get; set; } = DisplayMode.Model;
    public SnapSettings ObjectSnap { get; private set; } = new SnapSettings();

    /// <summary>
    /// Fixed points offered to object snap (project coordinates).
    /// </summary>
    public List<XYZ> FixedSnapPoints { get; } = new();

    /// <summary>
    /// Convenience overload that uses a fresh random drawing id and a non-debug command provider.
    /// </summary>
    public DisplayDrawingState(IProjectData projectData) : this(projectData, Guid.NewGuid(), false) { }
    public DisplayDrawingState(IProjectData projectData, Guid id, bool debug, IReadOnlyList<Type> extraSelectableTypes = null)
        : this(projectData, id, new DesignerCommandProvider(debug), extraSelectableTypes) { }

    /// <summary>
    /// Subscribes to the project's change stream and builds the command controller. The same
    /// ObjectSnap and FixedSnapPoints objects are handed to the controller, so both sides work on
    /// one snap configuration.
    /// </summary>
    public DisplayDrawingState(IProjectData projectData, Guid id, ICommandProvider commandProvider, IReadOnlyList<Type> extraSelectableTypes = null)
    {
        DrawingId = id;
        this.projectData = projectData;

        // Paired with the unsubscribe in Close. Until Close is called, the project keeps this
        // instance reachable through the handler.
        projectData.OnEntityChange += ProjectData_OnEntityChange;

        commandController = new DesignerCommandController(
            projectData,
            DrawingId,
            ObjectSnap,
            commandProvider,
            extraSelectableTypes,
            FixedSnapPoints);
        commandController.CommandEnded += CommandController_CommandEnded;
        commandController.CommandStatusChanged += CommandController_CommandStatusChanged;
        commandController.CommandSnapPointChanged += CommandController_CommandSnapPointChanged;
        commandController.DisplaySettingsChanged += CommandController_DisplaySettingsChanged;
        commandController.CommandFileInput += CommandController_CommandFileInput;
        commandController.UpdateBridge += CommandController_UpdateBridge;

        // The controller's PreviewUpdated event is surfaced here as OnPreviewStarted.
        commandController.PreviewUpdated += CommandController_PreviewStarted;

        blockDefinitionCoordinator = new ProductCoordinator(projectData);
        clipVisibilityController = new ClipVolumeVisibilityController(projectData, DrawingId);


        selectedGuids = [];
    }

    /// <summary>
    /// Relays every project entity change, including changes made by other drawings, without
    /// filtering by DrawingId.
    /// </summary>
    private void ProjectData_OnEntityChange(object sender, IEntityChange e)
    {
        OnProjectEntityChange?.Invoke(this, e);
    }

    /// <summary>
    /// Also used internally as the status channel for imports and progress. Status updates without
    /// entities just pass through to listeners.
    /// </summary>
    private void CommandController_CommandStatusChanged(object sender, DesignerCommandStatus e)
    {
        // Reuse the entity change already attached to the status update so bounds
        // stay synchronized without another project-wide entity traversal.
        if (e.Entities is not null)
        {
            lock (boundsLock)
            {
                // Any removal drops the cache, because a union box cannot shrink. Adds and changes
                // only widen an existing box, and if the cache is already null it stays null until
                // it is rebuilt.
                if (e.Entities.GetRemoved().Count > 0)
                {
                    bounds = null;
                }
                else if (bounds is not null)
                {
                    bounds = UpdateBounds(bounds, e.Entities.GetAdded());
                    bounds = UpdateBounds(bounds, e.Entities.GetChanged());
                }
            }
        }

        OnCommandStatusChanged?.Invoke(sender, e);
    }

    private void CommandController_CommandSnapPointChanged(object sender, PickPointData e)
    {
        OnCommandSnappedToPoint?.Invoke(sender, e);
    }

    private void CommandController_DisplaySettingsChanged(object sender, DisplayState e)
    {
        OnDisplaySettingsChanged?.Invoke(sender, e);
    }

    private void CommandController_CommandFileInput(object sender, InputMode e)
    {
        OnCommandFileInput?.Invoke(this, e);
    }

    /// <summary>
    /// The central completion path for commands and for the import and parse methods here. It
    /// updates the bounds cache before listeners see the result, so a handler that asks for bounds
    /// sees the new geometry.
    /// </summary>
    private void CommandController_CommandEnded(object sender, DesignerCommandResult e)
    {

        if (e.Entities is not null)
        {
            UpdateBounds(e.Entities);
        }
        lastPreview = null;

        OnCommandEnded?.Invoke(this, e);

    }

    private void CommandController_UpdateBridge(object sender, BridgeCommand e)
    {
        OnUpdateBridge?.Invoke(this, e);
    }

    private void CommandController_PreviewStarted(object sender, DesignerCommandPreview e)
    {
        OnPreviewStarted?.Invoke(this, e);
    }


    /// <summary>
    /// Injects the current DisplayMode into caller-supplied parameters. When the parameters are
    /// null, the command gets none. The stored selection is resolved and filtered at start time.
    /// </summary>
    public void StartCommand(String commandId, Dictionary<String, Object> parameters = null)
    {
        if (parameters is not null)
        {
            parameters["DisplayMode"] = DisplayMode;
        }
        commandController.StartCommand(commandId, GetSelectedEntities(selectedGuids, subEntitySelection), parameters);
    }

    public void CancelCommand()
    {
        commandController.CancelCommand();
    }
    public string GetCommandIdForHotKey(string key, bool shiftPressed, bool ctrlPress, bool altPressed)
    {
        return commandController.GetCMDByShortCut(key, shiftPressed, ctrlPress, altPressed);
    }
    /// <summary>
    /// Adds to the filter rather than replacing it. Call ClearSelectionFilters first to narrow the
    /// set to a single type.
    /// </summary>
    public void SetAllowedSelectionTypes(Type type)
    {
        AllowedSelectionTypes.Add(type);
    }
    public void SetAllowedSelectionTypes(Type[] type)
    {
        foreach (var t in type)
        {
            AllowedSelectionTypes.Add(t);
        }
    }
    public void ClearSelectionFilters()
    {
        AllowedSelectionTypes.Clear();
    }

    /// <summary>
    /// Parses a live Revit document on a worker thread, commits the result and then starts the
    /// ceiling-grid detection command. The caller sees status messages followed by a single
    /// CommandEnded for either success or save failure.
    /// </summary>
    public async Task ParseRevit(WarpRevitDocument doc)
    {
        CommandController_CommandStatusChanged(this, new DesignerCommandStatus("Reading Revit data..."));

        var progress = new Progress<ProgressData>();
        progress.ProgressChanged += Progress_ProgressChanged;

        var parser = new WarpParser(progress, projectData);

        var output = new EntityChange();
        // On a parse exception, the handler reports the failure itself and output stays the empty
        // EntityChange. Because of that, the added-count check below skips the commit and the
        // follow-up command.
        await Task.Run(() =>
        {
            try
            {
                output = parser.ReadWarpDocument(doc, DrawingId);
            }
            catch (Exception ex)
            {
                progress.ProgressChanged -= Progress_ProgressChanged;
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Import failed", Success = false, Exception = ex });
                return;
            }
        });

        if (output.GetAdded().Count > 0)
        {
            // When the document carried no ProjectExtents entity, one is synthesized from the
            // union of the added geometry and appended to the same change, so the extents land in
            // the same commit.
            var extents = output.GetAdded().OfType<ProjectExtents>().FirstOrDefault();
            if (extents is null)
            {
                extents = new ProjectExtents(DrawingId);
                var drawingBounds = new BoundingBoxCentriod();
                // Only visible meshes, block inserts, calc grids, arrangements and exact Polyline3
                // entities contribute. An import with none of those gives an extents box built
                // from an empty builder.
                drawingBounds = (BoundingBoxCentriod)UpdateBounds(drawingBounds, output.GetAdded());
                extents.Extents = new BoundingBox(drawingBounds.GetBoxCorners());
                output.TrackAdded([extents]);
            }

            CommandController_CommandStatusChanged(this, new DesignerCommandStatus($"Loading..."));
            try
            {
                var savedChanges = await projectData.CommitChangeAsync(output, progress);
                // Falls back to zoom-to-fit with no hidden categories. An empty HiddenCategoryIds
                // list means SetDisplayState will not touch category visibility.
                var display = new DisplayState()
                {
                    CameraAction = CameraAction.ZoomToFit
                };
                if (parser.SelectedView is not null)
                {
                    display = parser.SelectedView.ViewDisplayState;
                }
                else
                {
                    display.HiddenCategoryIds = [];
                }

                // Auto-derive the drawing tab title from Revit project metadata.
                var metadata = projectData.GetEntityType<Metadata>().FirstOrDefault();
                if (metadata is not null)
                {
                    DrawingName = metadata.ProjectName;
                }

                // Produce the import warning envelope when issues were recorded
                // during parsing.
                Exception importException = null;
                // The three branches cover every non-empty combination. For example, 2 warnings
                // and 0 errors gives the warnings-only message, and 0 warnings with 0 errors
                // leaves importException null, so the result carries no exception.
                if (parser.Warnings.Count == 0 && parser.Errors.Count > 0)
                {
                    importException = new Parsers.Warp.WarpImportException(
                        "Import completed with errors",
                        parser.Warnings,
                        parser.Errors);
                }
                else if (parser.Warnings.Count > 0 && parser.Errors.Count == 0)
                {
                    importException = new Parsers.Warp.WarpImportException(
                        "Import completed with warnings",
                        parser.Warnings,
                        parser.Errors);
                }
                else if (parser.Warnings.Count > 0 && parser.Errors.Count > 0)
                {
                    importException = new Parsers.Warp.WarpImportException(
                        "Import completed with warnings and errors",
                        parser.Warnings,
                        parser.Errors);
                }

                // Success is true even when importException is set. Warnings and errors travel as
                // an attached exception rather than as a failed result.
                CommandController_CommandEnded(this, new DesignerCommandResult()
                {
                    Entities = savedChanges,
                    Status = "Import complete",
                    Success = true,
                    Display = display,
                    Exception = importException
                });
            }
            catch (Exception ex)
            {
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Import save failed", Success = false, Exception = ex });
            }
            // This runs after both a successful save and a failed one, as long as the parse added
            // entities. It uses the currently stored selection.
            StartCommand("detectceilinggrids");
        }

        progress.ProgressChanged -= Progress_ProgressChanged;
    }

    /// <summary>
    /// Replaces the set of entities attached to a Revit view with freshly parsed ones in a single
    /// commit. It returns false when the view is unknown or when there is nothing to add or remove.
    /// </summary>
    public async Task<bool> LoadViewElementsAsync(RevitViewDataResponse viewData)
    {
        var progress = new Progress<ProgressData>();
        progress.ProgressChanged += Progress_ProgressChanged;

        var viewEntity = projectData.GetEntityType<View>().FirstOrDefault(v => v.RevitId == viewData.ViewId);

        // Parsing happens before the existence check, so an unknown view id still costs one parse
        // before the method returns false.
        var change = await Task.Run(() =>
            WarpParser.ParseViewElements(viewData, projectData, DrawingId, progress));

        if (viewEntity is null)
        {
            progress.ProgressChanged -= Progress_ProgressChanged;
            return false;
        }

        // Previously loaded elements are queued for removal in the same change. Old and new
        // elements therefore swap in a single commit instead of briefly existing side by side.
        foreach (Guid oldId in viewEntity.VisibleElementIds)
        {
            var oldEntity = projectData.GetEntity(oldId);
            if (oldEntity is not null)
                change.TrackRemoved(oldEntity);
        }

        // Nothing was parsed and nothing was loaded before, so the method skips an empty commit.
        if (change.HasChanges == false && viewEntity.VisibleElementIds.Count == 0)
        {
            progress.ProgressChanged -= Progress_ProgressChanged;
            return false;
        }

        // Only associate the view with elements that were actually parsed into entities
        List<Guid> parsedIds = change.GetAdded().Select(e => e.Id).ToList();
        viewEntity.VisibleElementIds.Clear();
        viewEntity.VisibleElementIds.AddRange(parsedIds);
        change.TrackChanged([viewEntity]);

        await projectData.CommitChangeAsync(change, progress);
        progress.ProgressChanged -= Progress_ProgressChanged;
        return true;
    }

    /// <summary>
    /// Removes the view's loaded elements and empties its id list in one non-undoable change. Ids
    /// whose entity no longer exists are skipped, and the list is still cleared.
    /// </summary>
    public async Task UnloadViewElementsAsync(View view)
    {
        var viewEntity = projectData.GetEntityType<View>().FirstOrDefault(v => v.Id == view.Id);
        if (viewEntity is null || viewEntity.VisibleElementIds.Count == 0)
            return;

        var change = new EntityChange("Unload View Elements") { IsUndoable = false };
        foreach (Guid id in viewEntity.VisibleElementIds)
        {
            var entity = projectData.GetEntity(id);
            if (entity is not null)
                change.TrackRemoved(entity);
        }

        viewEntity.VisibleElementIds.Clear();
        change.TrackChanged([viewEntity]);
        await projectData.CommitChangeAsync(change);
    }

    /// <summary>
    /// Synchronous, project-wide version of UnloadViewElementsAsync that covers every view with
    /// loaded elements.
    /// </summary>
    public void UnloadAllViewElements()
    {
        var viewsWithElements = projectData.GetEntityType<View>()
            .Where(view => view.VisibleElementIds.Count > 0)
            .ToArray();

        if (viewsWithElements.Length == 0)
            return;

        var change = new EntityChange("Unload View Elements") { IsUndoable = false };
        var removedIds = new HashSet<Guid>();

        foreach (var viewEntity in viewsWithElements)
        {
            foreach (Guid id in viewEntity.VisibleElementIds)
            {
                // Views can share element ids. The set makes sure each entity is queued for
                // removal once, even when three views list it.
                if (removedIds.Add(id))
                {
                    var entity = projectData.GetEntity(id);
                    if (entity is not null)
                        change.TrackRemoved(entity);
                }
            }
            viewEntity.VisibleElementIds.Clear();
            change.TrackChanged(viewEntity);
        }

        if (change.HasChanges)
            projectData.CommitChange(change);
    }

    /// <summary>
    /// Updates the clip boundary on the command controller and raises a
    /// visibility change when the clip affects displayed entities.
    /// </summary>
    private void SetCurrentClipBoundary(BoundingBox clipBounds)
    {
        var previousClip = lastClippingBounds;
        lastClippingBounds = clipBounds;
        commandController.SetClipBoundary(clipBounds);
        var visibilityChange = clipVisibilityController.OnClipBoundaryChanged(previousClip, clipBounds);
        if (visibilityChange is not null)
        {
            OnDisplayVisibilityChanged?.Invoke(this, visibilityChange);
        }
    }

    /// <summary>
    /// Reports whether rendered output lags behind the calc grids in this drawing. It only applies
    /// in Rendering mode, and when a clip is active only grids overlapping the clip count. For
    /// example, a grid needing rendering that lies fully outside the clip box gives false.
    /// </summary>
    public bool IsRenderingStale()
    {
        if (DisplayMode != DisplayMode.Rendering)
            return false;
        var calcGrids = projectData.GetDrawingEntityType<CalcGrid>(DrawingId);
        if (lastClippingBounds == null)
            return calcGrids.Any(g => g.State == CalcGrid.CalculationState.NeedRendering);

        foreach (var grid in calcGrids)
        {
            var bounds = grid.BoundingBox();
            if (bounds.IsValid && bounds.Overlaps(lastClippingBounds)
                && grid.State == CalcGrid.CalculationState.NeedRendering)
                return true;
        }
        return false;
    }

    private void SetActiveLevel(Level level)
    {
        commandController.SetActiveLevel(level);
    }

    /// <summary>
    /// Level and clip are applied only for the three camera actions that open or change a plan
    /// view. A Mode value overrides DisplayMode, and any hidden categories are applied last,
    /// through the bulk visibility path.
    /// </summary>
    public async Task SetDisplayState(DisplayState state)
    {

        if (state.CameraAction == CameraAction.OpenView || state.CameraAction == CameraAction.ApplyPlanClip ||
            state.CameraAction == CameraAction.ClearPlanClip)
        {
            SetActiveLevel(state.SelectedLevel);
            SetCurrentClipBoundary(state.ClippingBounds);
        }

        if (state.Mode is not null)
        {
            DisplayMode = state.Mode.Value;
        }

        // Only hidden ids are passed in, each as off with no calc-setting change. The bulk method
        // treats every category missing from its dictionary as on, so entities of all other
        // categories are made visible too.
        if (state.HiddenCategoryIds is not null && state.HiddenCategoryIds.Count > 0)
        {
            Dictionary<Guid, (bool, Category.CalculationSetting?)> categories = [];
            foreach (var id in state.HiddenCategoryIds)
            {
                categories[id] = (false, null);
            }
            await ChangeCategoryVisibility(categories);
        }
    }

    /// <summary>
    /// Stores the clip bounds used for this calculation in LastCalculateBounds, parses engine
    /// output on a worker thread and commits it when it has changed entities. OnCalculationComplete
    /// is raised at the end whatever the outcome.
    /// </summary>
    public async Task ParseEngineResults(WarpDesignerDocument doc)
    {
        LastCalculateBounds = lastClippingBounds;
        CommandController_CommandStatusChanged(this, new DesignerCommandStatus("Reading Engine data..."));

        var progress = new Progress<ProgressData>();
        progress.ProgressChanged += Progress_ProgressChanged;

        var parser = new WarpParser(progress, projectData);

        var output = new EntityChange();
        await Task.Run(() =>
        {
            try
            {
                output = parser.ParseEngineResults(doc, projectData, DrawingId);
            }
            catch (Exception ex)
            {
                progress.ProgressChanged -= Progress_ProgressChanged;
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Engine results failed", Success = false, Exception = ex });
                // EngineError raises OnCalculationComplete itself. After a parse failure,
                // listeners therefore receive that event here and again at the end of the method.
                EngineError("Calculation output included invalid results.\r\nYou can continue working. Contact support for help.", "Calculation Output", ex);
                return;
            }
        });

        // Engine results update existing entities, so this path checks the changed list, while the
        // import and render paths check the added list.
        if (output.GetChanged().Count > 0)
        {
            CommandController_CommandStatusChanged(this, new DesignerCommandStatus($"Loading..."));
            try
            {
                var savedChanges = await projectData.CommitChangeAsync(output, progress);
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = savedChanges, Status = "Engine results received", Success = true });
            }
            catch (Exception ex)
            {
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Engine results save failed", Success = false, Exception = ex });
            }
        }

        progress.ProgressChanged -= Progress_ProgressChanged;

        OnCalculationComplete?.Invoke(this, true);

    }

    /// <summary>
    /// Parses render meshes on the calling thread without Task.Run. It commits them, switches the
    /// camera to the render view and then asks the controller to move the display from Model to
    /// Rendering with edges and phantom display turned off.
    /// </summary>
    public async Task ParseRenderOutput(RenderingOutput doc)
    {
        CommandController_CommandStatusChanged(this, new DesignerCommandStatus("Reading Render data..."));

        var progress = new Progress<ProgressData>();
        progress.ProgressChanged += Progress_ProgressChanged;
        var output = new EntityChange();
        try
        {
            output = RenderDataParser.ParseData(DrawingId, doc.Meshes, projectData, progress);
        }
        catch (Exception ex)
        {
            progress.ProgressChanged -= Progress_ProgressChanged;
            CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Error reading render data", Success = false, Exception = ex });
            EngineError("Rendering output included invalid results.\r\nYou can continue working. Contact support for help.", "Render Output", ex);
            return;
        }

        if (output.GetAdded().Count > 0)
        {
            try
            {
                var savedChanges = await projectData.CommitChangeAsync(output, progress);
                CommandController_DisplaySettingsChanged(this, new DisplayState() { CameraAction = CameraAction.ShowRender, ShowEdges = false });
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = savedChanges, Status = "Render output complete", Success = true });
            }
            catch (Exception ex)
            {
                CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Render output failed to save", Success = false, Exception = ex });
            }


            // This is started directly on the controller with a null selection, so the stored
            // selection and DisplayMode injection in StartCommand are bypassed. It runs whenever
            // meshes were parsed, even if the save above failed.
            commandController.StartCommand("changedisplaymode", null, new Dictionary<String, Object>() {
                {"current", DisplayMode.Model},
                {"requested",DisplayMode.Rendering},
                {"edges",false},
                {"phantom",false}
            });
        }

        progress.ProgressChanged -= Progress_ProgressChanged;

        OnCalculationComplete?.Invoke(this, true);
    }

    /// <summary>
    /// Signals completion before reporting the error, so listeners waiting for the calculation are
    /// released first.
    /// </summary>
    public void EngineError(String msg, String source, Exception ex = null)
    {
        OnCalculationComplete?.Invoke(this, true);
        OnEngineError?.Invoke(this, new EngineErrorEventArgs(msg, source, ex));
    }


    /// <summary>
    /// Synchronous, file-based import used inside the assembly. A parse exception leaves output
    /// empty, so nothing is committed after the failure has been reported. Progress is unsubscribed
    /// in finally on every path.
    /// </summary>
    internal void ParseRevit(String filepath)
    {
        CommandController_CommandStatusChanged(this, new DesignerCommandStatus("Reading Revit data..."));


        var progress = new Progress<ProgressData>();
        progress.ProgressChanged += Progress_ProgressChanged;

        var parser = new WarpParser(progress, projectData);

        var output = new EntityChange();
        try
        {
            output = parser.ParseFile("revit", filepath, DrawingId);
        }
        catch (Exception ex)
        {
            CommandController_CommandEnded(this, new DesignerCommandResult() { Entities = null, Status = "Import failed", Success = false, Exception = ex });
        }
        finally
        {
            progress.ProgressChanged -= Progress_ProgressChanged;
        }

        if (output.GetAdded().Count > 0)
        {
            // Committed synchronously, without progress reporting or extents synthesis, unlike the
            // live-document import.
            var savedChanges = projectData.CommitChange(output);
            CommandController_CommandEnded(this, new DesignerCommandResult()
            {
                Entities = savedChanges,
                Status = "Import complete",
                Success = true,
                Display = new DisplayState()
                {
                    CameraAction = CameraAction.ZoomToFit
                }
            });
        }
    }

    /// <summary>
    /// Turns parser progress into a status line. ProgressData carries a fraction, so 0.2 is shown
    /// with the P2 format as 20.00 % (the exact spacing depends on culture).
    /// </summary>
    private void Progress_ProgressChanged(object sender, ProgressData e)
    {
        CommandController_CommandStatusChanged(this, new DesignerCommandStatus($"{e.Status} {e.Progress:P2}"));
    }
    /// <summary>
    /// Resolves ids to drawing entities in this drawing, appends any sub-entity meshes and then
    /// keeps only exact type matches against AllowedSelectionTypes. Subclasses of an allowed type
    /// are dropped, and results come out grouped by filter type.
    /// </summary>
    internal IDrawingEntity[] GetSelectedEntities(Guid[] selected, SubEntitySelection? subEntity)
    {
        var identitiesDrawingEntities = projectData.GetDrawingEntities(DrawingId, selected).ToList();
        var subentities = GetSubEntities(subEntity);
        identitiesDrawingEntities.AddRange(subentities);
        if (AllowedSelectionTypes.Count == 0)
        {
            return identitiesDrawingEntities.ToArray();
        }
        var typedDrawingEntities = new List<IDrawingEntity>();
        foreach (var type in AllowedSelectionTypes)
        {
            foreach (var ide in identitiesDrawingEntities)
            {
                if (ide.GetType() == type)
                {
                    typedDrawingEntities.Add(ide);
                }
            }
        }
        return typedDrawingEntities.ToArray();
    }

    public BlockInsert TryGetBlockInsert(Guid id)
    {
        if (projectData.GetEntity(id) is BlockInsert bi)
        {
            return bi;
        }
        return null;
    }

    /// <summary>
    /// Drag-move is limited to product inserts and to arrangements not bound to a room. If a
    /// selection filter is active and excludes ProductInsert, the method returns false for any id,
    /// including arrangements.
    /// </summary>
    public bool IsDragMovable(Guid id)
    {
        if (AllowedSelectionTypes.Any() && AllowedSelectionTypes.Contains(typeof(ProductInsert)) == false)
        {
            return false;
        }

        var entity = projectData.GetEntity(id);
        if (entity is ProductInsert)
        {
            return true;
        }

        if (entity is Arrangement arrangement)
        {
            return arrangement.Settings.RoomId is null;
        }

        return false;
    }

    /// <summary>
    /// Ids that do not resolve to drawing entities are dropped silently. The move command receives
    /// these entities directly, not the stored selection or the type filter.
    /// </summary>
    public void StartDragMove(Guid[] entityIds, XYZ basepoint)
    {
        var identities = entityIds.Select(id => projectData.GetEntity(id) as IDrawingEntity).OfType<IDrawingEntity>().ToArray();
        if (identities.Length == 0)
        {
            return;
        }

        commandController.StartCommand("move",
            identities,
            new Dictionary<string, object> { { "basepoint", basepoint } });
    }

    /// <summary>
    /// Bulk path: each dictionary value is (visible, optional calc setting). Entity visibility
    /// follows one rule: hidden if the entity's category is marked off here, otherwise shown. For
    /// example, with {A:(false,null)}, a hidden mesh in category B becomes visible. It commits only
    /// when something changed.
    /// </summary>
    public async Task ChangeCategoryVisibility(Dictionary<Guid, (bool, Category.CalculationSetting?)> categories, bool undoable = false, IProgress<ProgressData> progress = null)
    {
        if (categories.Any() == false)
        {
            return;
        }
        // Visibility decides which entities contribute to bounds, so the cache is dropped before
        // any flags change.
        lock (boundsLock)
        {
            bounds = null;
        }
        var result = new EntityChange() { Label = "Category Settings Change", IsUndoable = undoable };

        var offIds = categories.Where(x => x.Value.Item1 == false).Select(x => x.Key).ToList();

        progress?.Report(new ProgressData("Finding category entities", .2f));

        await Task.Run(() =>
        {
            //potentially modified entities
            var meshes = projectData.GetDrawingEntityType<Mesh>(DrawingId);

            var renderLines = projectData.GetDrawingEntityType<RevitPolyline3>(DrawingId);

            var texts = projectData.GetDrawingEntityType<RevitText>(DrawingId);

            var blockInst = projectData.GetDrawingEntityType<BlockInsert>(DrawingId);

            var blockDeff = projectData.GetDrawingEntityType<BlockDefinition>(DrawingId);

            List<BaseDrawingEntity> drawingEntities = [];

            drawingEntities.AddRange(meshes);
            drawingEntities.AddRange(blockInst);
            drawingEntities.AddRange(renderLines);
            drawingEntities.AddRange(texts);

            foreach (var drawingEntity in drawingEntities)
            {
                // Product inserts keep their own visibility and are never toggled by category.
                if (drawingEntity is not IRevitCategory element
                    || drawingEntity is ProductInsert)
                {
                    continue;
                }
                if (drawingEntity.IsVisible && offIds.Contains(element.RevitCategoryId))
                {
                    drawingEntity.IsVisible = false;
                    result.TrackChanged([drawingEntity]);
                }
                else if (drawingEntity.IsVisible == false && offIds.Contains(element.RevitCategoryId) == false)
                {
                    drawingEntity.IsVisible = true;
                    result.TrackChanged([drawingEntity]);
                }
            }

            //need to check for display mode and mesh type
            if (DisplayMode == DisplayMode.Rendering)
            {
                var renderMeshes = projectData.GetDrawingEntityType<RenderMesh>(DrawingId).ToArray();
                if (renderMeshes.Length > 0)
                {
                    //We need to remove the rendering meshes that belong to a disabled category.
                    //Need to convert Block Instance prop attachment categories back to definition ids. 
                    var renderMeshIds = new Dictionary<Guid, Guid>();
                    foreach (var block in blockDeff)
                    {
                        foreach (var ent in block.Symbol)
                        {
                            renderMeshIds[ent.Id] = block.RevitCategoryId;
                        }
                    }
                    foreach (var mesh in meshes)
                    {
                        renderMeshIds[mesh.Id] = mesh.RevitCategoryId;
                    }
                    foreach (var render in renderMeshes)
                    {
                        if (renderMeshIds.ContainsKey(render.ParentSurface))
                        {
                            if (render.IsVisible && offIds.Contains(renderMeshIds[render.ParentSurface]))
                            {
                                render.IsVisible = false;
                                result.TrackChanged([render]);
                            }
                            else if (render.IsVisible == false && offIds.Contains(renderMeshIds[render.ParentSurface]) == false)
                            {
                                render.IsVisible = true;
                                result.TrackChanged([render]);
                            }
                        }
                    }
                }
            }
            // Apply calc setting and display state for all requested categories
            var existing = projectData.GetEntityType<Category>();
            // Category ids with no matching Category entity are skipped. Each found category is
            // tracked once, whether its display flag changed, its calc setting was given, or both.
            foreach (var categoryId in categories.Keys)
            {
                var cat = existing.FirstOrDefault(x => x.Id == categoryId);
                if (cat is null)
                {
                    continue;
                }
                var (visible, calcSetting) = categories[categoryId];
                bool entityChanged = false;

                // Apply calc setting if provided
                if (calcSetting.HasValue)
                {
                    cat.CalcSetting = calcSetting.Value;
                    entityChanged = true;
                }

                // Apply display state change
                if (cat.IsDisplayed != visible)
                {
                    cat.IsDisplayed = visible;
                    result.TrackChanged(cat);
                }
                else if (entityChanged)
                {
                    result.TrackChanged(cat);
                }
            }
        });

        if (result.GetChanged().Any())
        {
            await projectData.CommitChangeAsync(result, progress);
        }
    }

    /// <summary>
    /// Single-category toggle, committed synchronously. It touches only meshes and block inserts of
    /// that category in this drawing and returns early when the category is missing or already in
    /// the requested state.
    /// </summary>
    public void ChangeCategoryVisibility(Guid id, bool visible)
    {
        var category = projectData.GetEntity<Category>(id);
        if (category is null)
        {
            return;
        }
        if (category.IsDisplayed != visible)
        {
            var result = new EntityChange() { Label = "Category Visibility Change" };

            //potentially modified entities
            var renderMeshes = projectData.GetDrawingEntityType<Mesh>(x => x is Mesh m && m.RevitCategoryId == id && m.DrawingId == DrawingId).ToArray();

            var blockInserts = projectData.GetDrawingEntityType<BlockInsert>(x => x is BlockInsert m && m.RevitCategoryId == id && m.DrawingId == DrawingId).ToArray();

            List<BaseDrawingEntity> drawingEntities = [];

            drawingEntities.AddRange(renderMeshes);
            drawingEntities.AddRange(blockInserts);

            foreach (var drawingEntity in drawingEntities)
            {
                if (drawingEntity is IRevitCategory element)
                {
                    drawingEntity.IsVisible = visible;
                    result.TrackChanged([drawingEntity]);
                }
            }
            category.IsDisplayed = visible;
            result.TrackChanged(category);

            if (result.GetChanged().Any())
            {
                projectData.CommitChange(result);
            }
        }
    }

    /// <summary>
    /// Product blocks are synced first so inserts reflect their current definitions before the
    /// entities are handed out.
    /// </summary>
    public IDrawingEntity[] GetDrawingEntities()
    {
        blockDefinitionCoordinator.SyncBlocks();
        return projectData.GetDrawingEntities(DrawingId).ToList().ToArray();
    }

    /// <summary>
    /// Returns the cached box or rebuilds it under the lock. Concurrent callers wait for one
    /// rebuild instead of each traversing the project. Gathered entities still pass the visibility
    /// and type filter in the static UpdateBounds.
    /// </summary>
    public BoundingBox GetDrawingBounds()
    {
        lock (boundsLock)
        {
            if (bounds is not null)
            {
                return bounds;
            }

            var boundsBuilder = new BoundingBoxCentriod();

            var shapes = new List<BaseDrawingEntity>();

            // Add renderable targets - expensive to get 
            shapes.AddRange(projectData.GetDrawingEntityType<Mesh>(DrawingId).ToArray());

            shapes.AddRange(projectData.GetDrawingEntityType<CalcGrid>(DrawingId).ToArray());

            shapes.AddRange(projectData.GetDrawingEntityType<ProductInsert>(DrawingId).ToArray());

            shapes.AddRange(projectData.GetDrawingEntityType<Arrangement>(DrawingId).ToArray());

            shapes.AddRange(projectData.GetDrawingEntityType<Polyline3>(DrawingId).ToArray());

            // Test-only seam: hold the compute window open so a concurrent writer
            // (e.g. UpdateBounds) can race the publish step below.
            TestOnly_DuringBoundsComputationHook?.Invoke();

            bounds = UpdateBounds(boundsBuilder, [.. shapes]);

            return bounds;
        }
    }

    /// <summary>
    /// Test-only accessor for InternalsVisible-gated tests that need to clear
    /// the cache without going through a project entity change.
    /// </summary>
    internal void TestOnly_InvalidateBoundsCache()
    {
        lock (boundsLock)
        {
            bounds = null;
        }
    }

    /// <summary>
    /// Folds the boxes of qualifying visible entities into the given box and returns that same
    /// instance. Mesh, BlockInsert, CalcGrid and Arrangement match subclasses too, while Polyline3
    /// is matched by exact type only.
    /// </summary>
    internal static BoundingBox UpdateBounds(BoundingBox bounds, IList<IEntity> entities)
    {
        foreach (var entity in entities)
        {
            if (entity is BaseDrawingEntity drawing && drawing.IsVisible)
            {
                if (entity is Mesh
                    || entity is BlockInsert
                    || entity is CalcGrid
                    || entity is Arrangement
                    || entity.GetType() == typeof(Polyline3))
                {
                    bounds.Add(drawing.BoundingBox());
                }
            }
        }
        return bounds;
    }

    /// <summary>
    /// Adapts a committed change into the cache: any removal invalidates it, otherwise changed and
    /// then added entities are merged into an existing cache. A null cache stays null, so the next
    /// read rebuilds it.
    /// </summary>
    private void UpdateBounds(IEntityChange e)
    {
        lock (boundsLock)
        {
            if (e.GetRemoved().Any())
            {
                bounds = null;
                return;
            }
            if (bounds is not null)
            {
                bounds = UpdateBounds(bounds, e.GetChanged());
                if (bounds is not null) { bounds = UpdateBounds(bounds, e.GetAdded()); }
            }
        }
    }

    /// <summary>
    /// Returns a fresh box each time. With no preview, or an empty preview, it returns an empty
    /// BoundingBox rather than null.
    /// </summary>
    public BoundingBox GetPreviewBounds()
    {
        if (lastPreview == null || lastPreview.Entities == null || lastPreview.Entities.Length == 0)
        {
            return new BoundingBox();
        }

        var bounds = new BoundingBox();

        foreach (var entity in lastPreview.Entities)
        {
            bounds.Add(entity.BoundingBox());
        }

        return bounds;
    }

    /// <summary>
    /// The preview is stored so GetPreviewBounds can measure it later without another controller
    /// call.
    /// </summary>
    public DesignerCommandPreview GetCurrentPreview(RawPickData pt)
    {
        lastPreview = commandController.GetPreview(pt);

        return lastPreview;
    }

    public bool PointSelected(RawPickData pt)
    {
        return commandController.PointSelected(pt);
    }

    public bool PreviewMouseUp(RawPickData pt)
    {
        return commandController.PreviewMouseUp(pt);
    }

    /// <summary>
    /// Double-clicking a single selected product insert with no command running starts live
    /// orientation. Any other case reports the click as unhandled.
    /// </summary>
    public bool EntityDoubleClicked()
    {
        if (ActiveCommandName == null && selectedGuids.Length == 1 && projectData.GetEntity(selectedGuids[0]) is ProductInsert)
        {
            StartCommand("liveorient");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hit-tests only the first picked id, choosing a geometric method by entity type. It returns
    /// null when nothing was picked, the type is unsupported or the ray misses.
    /// </summary>
    public XYZ? ModelHitTest(RawPickData pt)
    {
        if (pt.PickIds.Count == 0)
        {
            return null;
        }

        var picked = projectData.GetEntity(pt.PickIds[0]);

        // Plane through the first vertex using the polygon's stored normal.
        if (picked is Polygon polygon)
        {
            if (ThreeD.ProjectRayOntoPlane(pt.PickOrigin, pt.PickDirection, polygon.Vertices[0], polygon.Normal, out var hit))
            {
                return hit;
            }
        }
        else if (picked is Mesh mesh)
        {
            if (ThreeD.RayIntersectsMesh(pt.PickOrigin, pt.PickDirection, mesh, out var hit))
            {
                return hit;
            }
        }
        else if (picked is BlockInsert block)
        {
            var bbox = block.BoundingBox();
            if (bbox is not null)
            {
                if (bbox.TryHitBox(pt.PickOrigin, pt.PickDirection, out var hit))
                {
                    return hit;
                }
                // If the ray misses the box itself, the box's planes are tried as a fallback.
                if (bbox.TryHitBoxPlanes(pt.PickOrigin, pt.PickDirection, out hit))
                {
                    return hit;
                }
            }
        }
        else if (picked is Arrangement arrangement)
        {
            if (arrangement.Perimeter is not null && arrangement.Perimeter.Length != 0)
            {
                // Arrangements store no normal, so one is computed from the perimeter, and the
                // plane is anchored at its first point.
                var normal = ThreeD.ComputeNormal(arrangement.Perimeter);
                if (ThreeD.ProjectRayOntoPlane(pt.PickOrigin, pt.PickDirection, arrangement.Perimeter[0], normal, out var hit))
                {
                    return hit;
                }
            }
        }
        else if (picked is CalcGrid grid)
        {
            if (ThreeD.ProjectRayOntoPlane(pt.PickOrigin, pt.PickDirection, grid.Basepoint, grid.Normal, out var hit))
            {
                return hit;
            }
        }
        else if (picked is RenderMesh render)
        {
            if (ThreeD.RayIntersectsRenderMesh(pt.PickOrigin, pt.PickDirection, render, out var hit))
            {
                return hit;
            }
        }
        return null;
    }

    /// <summary>
    /// Stores the selection for later StartCommand calls. While a command is collecting a
    /// selection, the controller decides which ids are returned; otherwise the filtered entity ids
    /// are returned.
    /// </summary>
    public List<Guid> EntitiesSelected(Guid[] selected, SubEntitySelection? subEntity)
    {
        selectedGuids = selected;
        subEntitySelection = subEntity;
        var ented = GetSelectedEntities(selected, subEntity).ToList();
        if (commandController.InputMode == InputMode.Selection)
        {
            return commandController.EntitiesSelected(ented);
        }

        return ented.Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Expands a face selection on a block insert into new world-space meshes. Each vertex and edge
    /// point is transformed by the insert's orientation about its base point, and the other mesh
    /// properties are copied from the symbol mesh.
    /// </summary>
    private List<IDrawingEntity> GetSubEntities(SubEntitySelection? subEntity)
    {
        if (subEntity is null)
        {
            return [];
        }
        var subEnts = new List<IDrawingEntity>();

        var insert = projectData.GetEntity<BlockInsert>(subEntity.Id);
        if (insert is null || insert.BlockDefinition is null)
        {
            return subEnts;
        }
        foreach (var sub in subEntity.SubEntities)
        {
            // SubEntities are 1-based symbol indices into BlockDefinition.Symbol.
            // Look the face up by index (not FirstOrDefault type filter): Symbol
            // can include BlockInsert entries (nested blocks), and a type-filtered
            // lookup against a mesh-only selection ID silently misses.
            if (insert.BlockDefinition.Symbol[(int)sub - 1] is not Mesh entity)
            {
                continue;
            }
            var dp = entity.Vertices.Select(x => insert.OrientationMatrix.TransformLocalLocationToWorld(x, insert.Basepoint)).ToArray();

            // These are new, uncommitted meshes built for selection only. They get fresh ids
            // rather than the symbol mesh's id.
            var newMesh = new Mesh(entity.DrawingId)
            {
                Vertices = dp,
                Indices = entity.Indices,
                Color = entity.Color,
                Normals = entity.Normals,
                RevitCategoryId = entity.RevitCategoryId,
                IsVisible = entity.IsVisible,
                IsTwoSided = entity.IsTwoSided
            };

            foreach (var edge in entity.EdgeSegments)
            {
                var eds = edge.Vertices.Select(x => insert.OrientationMatrix.TransformLocalLocationToWorld(x, insert.Basepoint)).ToArray();
                newMesh.EdgeSegments.Add(new Edge(eds));
            }

            subEnts.Add(newMesh);
        }
        return subEnts;
    }
    /// <summary>
    /// Prefers a non-null selection-mode result, then falls back to any active command's selection.
    /// It returns null when no command is active.
    /// </summary>
    public List<Guid> GetSelectedEntitiesFromCommand()
    {
        if (commandController.InputMode == InputMode.Selection)
        {
            var selected = commandController.GetCommandSelection();
            if (selected is not null)
            {
                return selected;
            }
        }
        if (commandController.GetActiveCmdName() is not null)
        {
            return commandController.GetCommandSelection();
        }
        return null;
    }

    public Task<bool> FileSelected(string path, ProductFiles productFiles = null)
    {
        return commandController.FileSelected(path, productFiles);
    }

    public bool StepCompleted()
    {
        return commandController.StepCompleted();
    }


    /// <summary>
    /// The live state of the controller; it is not cached here.
    /// </summary>
    public InputMode InputMode => commandController.InputMode;

    public bool CanUndo
    {
        // Derived from the undo labels list, so each read builds that list again.
        get => projectData.PreviewUndo().Count > 0;
    }

    public bool CanRedo
    {
        get => projectData.PreviewRedo().Count > 0;
    }


    public List<String> UndoList => projectData.PreviewUndo();
    public List<String> RedoList => projectData.PreviewRedo();

    public String ActiveCommandName => commandController.GetActiveCmdName();

    /// <summary>
    /// Returns whether the given entity can be selected under the current command's selection filter.
    /// Always returns true when no command is active.
    /// </summary>
    public bool IsEntityTypeSelectable(IDrawingEntity entity)
    {
        // With no command running, every entity counts as selectable, and the command's filter is
        // consulted only while one is active.
        if (InputMode == InputMode.Inactive)
        {
            return true;
        }
        return commandController.IsEntityTypeSelectable(entity);
    }

    /// <summary>
    /// Guid-based overload: looks up the entity by id from the project data and delegates to
    /// the entity-based <see cref="IsEntityTypeSelectable(IDrawingEntity)"/>.
    /// </summary>
    public bool IsGuidTypeSelectable(Guid id)
    {
        if (InputMode == InputMode.Inactive)
        {
            return true;
        }
        // Unknown ids, and entities that are not drawing entities, are never selectable during a
        // command.
        if (projectData.GetEntity(id) is not IDrawingEntity entity)
        {
            return false;
        }
        return commandController.IsEntityTypeSelectable(entity);
    }

    public String ActiveCommandDisplayName => commandController.GetActiveCmdDisplayName();

    /// <summary>
    /// Metadata for the currently active command (if any).
    /// </summary>
    public CommandInfo ActiveCommandInfo => commandController.ActiveCmdInfo;

    public CommandInfo[] GetCommandInfos()
    {
        return commandController.CommandInfos;
    }
    public List<HotKey> GetDefaultHotKeys()
    {
        return commandController.GetDefaultHotKeys();
    }

    public void ApplyHotKeys(List<HotKey> hotkeys)
    {
        commandController.UpdateHotKeys(hotkeys);
    }

    public DesignCommands.Properties.BaseCmdProperties ActiveCommandProperties
    {
        get => commandController.ActiveCmdProperties;
        set => commandController.ActiveCmdProperties = value;
    }

    /// <summary>
    /// Does not stop anything locally. It only asks the bridge listener to send a stop request to
    /// the external engine.
    /// </summary>
    public void CancelEngineOperation()
    {
        OnUpdateBridge?.Invoke(this, new()
        {
            Label = "Cancel Calc/Render",
            Command = Turbolift.WarpCommand.StopRequested,
            Target = Turbolift.WarpComponent.WarpBridge,
        });
    }

    public BaseProductDefinition AddProduct(ProductFiles files)
    {
        var factory = new ProductDefinitionFactory(projectData);
        return factory.CreateLuminaire(files, true);
    }

    public BaseProductDefinition AddPlaceholder(string description, ProductShape shape,
        float length, float width, float height)
    {
        var factory = new ProductDefinitionFactory(projectData);
        return factory.CreatePlaceholder(description, "Placeholder", shape, length, width, height);
    }

    /// <summary>
    /// Edits the given definition in place and returns that same object.
    /// </summary>
    public BaseProductDefinition ReplaceProduct(BaseProductDefinition productDefinition, ProductFiles files)
    {
        var factory = new ProductDefinitionFactory(projectData);
        factory.ReplaceLuminaire(productDefinition, files);
        return productDefinition;
    }

    /// <summary>
    /// Look up a product definition by id and replace it with the product
    /// represented by <paramref name="files"/>.
    /// </summary>
    public BaseProductDefinition ReplaceProduct(Guid productId, ProductFiles files)
    {
        var productDefinition = projectData.GetEntity<BaseProductDefinition>(productId);
        if (productDefinition == null)
        {
            return null;
        }
        return ReplaceProduct(productDefinition, files);
    }

    /// <summary>
    /// Replace a specific photometric instance on a product definition using parsed
    /// photometry files.
    /// </summary>
    public BaseProductDefinition ReplacePhotometryInstance(Guid productId, Guid photometryId, ProductFiles files)
    {
        // Returns null for an unknown product id. Otherwise the photometry replacement is done in
        // place on the found definition.
        var productDefinition = projectData.GetEntity<BaseProductDefinition>(productId);
        if (productDefinition == null)
        {
            return null;
        }
        var factory = new ProductDefinitionFactory(projectData);
        factory.ReplacePhotometryInstance(productDefinition, photometryId, files);
        return productDefinition;
    }

    /// <summary>
    /// Build the <see cref="EntityChange"/> that <see cref="ReplacePhotometryInstance"/> would
    /// submit, without committing it. Returns the product alongside the change.
    /// </summary>
    public (BaseProductDefinition product, EntityChange change) PreparePhotometryReplace(
        Guid productId,
        Guid photometryId,
        ProductFiles files)
    {
        var productDefinition = projectData.GetEntity<BaseProductDefinition>(productId);
        if (productDefinition == null)
        {
            return (null, null);
        }
        var factory = new ProductDefinitionFactory(projectData);
        var change = factory.BuildPhotometryReplaceChange(productDefinition, photometryId, files);
        return (productDefinition, change);
    }

    /// <summary>
    /// Append a new alternate IES entry to the specified product definition.
    /// </summary>
    /// <param name="productDefinition">Target definition.</param>
    /// <param name="files">Product files to create the instance from.</param>
    /// <returns>The updated definition (same instance that was passed in).</returns>
    public BaseProductDefinition AddAlternateIes(BaseProductDefinition productDefinition, ProductFiles files)
    {
        var schedule = new ProductSchedule(projectData);
        schedule.AddAlternateIES(productDefinition, files);
        return productDefinition;
    }

    /// <summary>
    /// Look up a product definition by id and append a new alternate IES produced from
    /// <paramref name="files"/>.
    /// </summary>
    public BaseProductDefinition AddAlternateIes(Guid definitionId, ProductFiles files)
    {
        var productDefinition = projectData.GetEntity<BaseProductDefinition>(definitionId);
        if (productDefinition == null)
        {
            return null;
        }
        return AddAlternateIes(productDefinition, files);
    }

    /// <summary>
    /// Commits four closed 3 by 3 by 3 square loops (bottom at z 0, top at z 3, and the y 0 and y 3
    /// sides) plus gray meshes on the faces of an inner box from 0.5 to 2.5. Undo is off unless
    /// requested.
    /// </summary>
    public void DemoCube(bool allowUndo = false)
    {
        var change = new EntityChange() { Label = "Demo cube", IsUndoable = allowUndo };

        var l1 = new List<XYZ>
        {
            new (0, 0, 0),
            new (3, 0, 0),
            new (3, 3, 0),
            new (0, 3, 0),
            new (0, 0, 0),
        };

        change.TrackAdded(new Polyline3(l1, DrawingId, Color.Red));
        var l2 = new List<XYZ>
        {
            new (0, 0, 3),
            new (3, 0, 3),
            new (3, 3, 3),
            new (0, 3, 3),
            new (0, 0, 3),
        };
        change.TrackAdded(new Polyline3(l2, DrawingId, Color.Yellow));
        var l3 = new List<XYZ>
        {
            new (0, 0, 0),
            new (0, 0, 3),
            new (3, 0, 3),
            new (3, 0, 0),
            new (0, 0, 0),
        };
        change.TrackAdded(new Polyline3(l3, DrawingId, Color.Green));
        var l4 = new List<XYZ>
        {
            new (0, 3, 0),
            new (0, 3, 3),
            new (3, 3, 3),
            new (3, 3, 0),
            new (0, 3, 0),
        };
        change.TrackAdded(new Polyline3(l4, DrawingId, Color.Blue));
        var drawingBounds = new BoundingBox();
        drawingBounds.Add(new XYZ(0.5, 0.5, 0.5));
        drawingBounds.Add(new XYZ(2.5, 2.5, 2.5));
        var polys = drawingBounds.GetPolygons();
        foreach (var polygon in polys)
        {
            var m = Mesh.CreateTestMesh(DrawingId, [.. polygon]);
            m.Color = Color.Gray;
            change.TrackAdded(m);
        }
        projectData.CommitChange(change);
    }

    /// <summary>
    /// Only the project subscription is removed. The controller handlers stay attached, and the
    /// controller is not disposed here.
    /// </summary>
    public void Close()
    {
        projectData.OnEntityChange -= ProjectData_OnEntityChange;
    }

    /// <summary>
    /// Raised after the project data has been reset.
    /// </summary>
    public event EventHandler OnProjectReset;

    /// <summary>
    /// Signals that the underlying project has been reset.
    /// </summary>
    public void NotifyProjectReset()
    {
        OnProjectReset?.Invoke(this, EventArgs.Empty);
    }
}
